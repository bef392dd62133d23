/*
 * Base class for tests that start the full host against its real database, with a test handler
 * added. Test parallelization is off for the assembly because every test shares one database. Each
 * test truncates the message and settings tables on start, so a setting or row from one test never
 * reaches the next. InUnitOfWorkAsync gives each step its own scope and unit of work.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Melteria.Integration.EntityFrameworkCore;
using Melteria.Integration.Inbound;
using Volo.Abp;
using Volo.Abp.Data;
using Volo.Abp.EntityFrameworkCore;
using Volo.Abp.Modularity;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Uow;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Melteria.Integration.Tests;

[DependsOn(typeof(IntegrationHostModule))]
public class IntegrationTestModule : AbpModule
{
    public override void ConfigureServices(ServiceConfigurationContext context)
    {
        // TestHandler accepts every message, so the worker always finds a handler.
        context.Services.AddTransient<IIntegrationInboundHandler, TestHandler>();
    }
}

public abstract class IntegrationApplicationTests : IAsyncLifetime
{
    private IAbpApplicationWithInternalServiceProvider _application = null!;

    public async Task InitializeAsync()
    {
        _application = await Program.CreateApplicationAsync<IntegrationTestModule>();
        await _application.InitializeAsync();
        await InUnitOfWorkAsync(async sp => await (await sp.GetRequiredService<IDbContextProvider<IntegrationDbContext>>()
            .GetDbContextAsync()).Database.ExecuteSqlRawAsync("""TRUNCATE "IncomingMessages", "OutgoingMessages", "AbpSettings" """));
    }

    public async Task DisposeAsync()
    {
        await _application.ShutdownAsync();
        _application.Dispose();
    }

    // A new unit of work with the IMultiTenant filter off, as the workers use.
    protected async Task<T> InUnitOfWorkAsync<T>(Func<IServiceProvider, Task<T>> action)
    {
        using var scope = _application.ServiceProvider.CreateScope();
        // requiresNew keeps each call's changes apart from any surrounding unit of work;
        // CompleteAsync is reached only when action returns without throwing.
        using var uow = scope.ServiceProvider.GetRequiredService<IUnitOfWorkManager>().Begin(requiresNew: true);
        using (scope.ServiceProvider.GetRequiredService<IDataFilter>().Disable<IMultiTenant>())
        {
            var result = await action(scope.ServiceProvider);
            await uow.CompleteAsync();
            return result;
        }
    }

    protected Task InUnitOfWorkAsync(Func<IServiceProvider, Task> action) =>
        InUnitOfWorkAsync(async sp => { await action(sp); return true; });
}
