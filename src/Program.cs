/*
 * Builds and runs the host application on Autofac with console logging, then waits for SIGINT or
 * SIGTERM before shutting down. CreateApplicationAsync takes the startup module as a type
 * argument, so tests can start the same setup with their own module.
 */
using System.Runtime.InteropServices;
using Melteria.Integration.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Volo.Abp;
using Volo.Abp.Autofac;
using Volo.Abp.Modularity;

namespace Melteria.Integration;

[DependsOn(
    typeof(IntegrationApplicationModule),
    typeof(IntegrationEntityFrameworkCoreModule),
    typeof(AbpAutofacModule))]
public class IntegrationHostModule : AbpModule
{
}

public static class Program
{
    public static Task<IAbpApplicationWithInternalServiceProvider> CreateApplicationAsync<TStartupModule>()
        where TStartupModule : IAbpModule =>
        AbpApplicationFactory.CreateAsync<TStartupModule>(options =>
        {
            options.UseAutofac();
            // Configuration files are looked up beside the built binaries, not in the working
            // directory.
            options.Configuration.BasePath = AppContext.BaseDirectory;
            options.Services.AddLogging(logging => logging.AddSimpleConsole());
        });

    public static async Task Main()
    {
        using var application = await CreateApplicationAsync<IntegrationHostModule>();
        await application.InitializeAsync();

        var stopped = new TaskCompletionSource();
        using var onInterrupt = PosixSignalRegistration.Create(PosixSignal.SIGINT, Stop);
        using var onTerminate = PosixSignalRegistration.Create(PosixSignal.SIGTERM, Stop);
        await stopped.Task;
        await application.ShutdownAsync();

        void Stop(PosixSignalContext signal)
        {
            // Cancelling the default handling keeps the process alive so Main can run
            // ShutdownAsync; TrySetResult ignores a second signal.
            signal.Cancel = true;
            stopped.TrySetResult();
        }
    }
}
