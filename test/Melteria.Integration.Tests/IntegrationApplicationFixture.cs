using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Melteria.Integration.EntityFrameworkCore;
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
}

/// <summary>
/// Starts the application as Program does, on PostgreSQL, with empty tables.
/// </summary>
public abstract class IntegrationApplicationTests : IAsyncLifetime
{
    private IAbpApplicationWithInternalServiceProvider _application = null!;

    public async Task InitializeAsync()
    {
        _application = await Program.CreateApplicationAsync<IntegrationTestModule>();
        await _application.InitializeAsync();
        await InUnitOfWorkAsync(async sp =>
        {
            var dbContext = await sp.GetRequiredService<IDbContextProvider<IntegrationDbContext>>().GetDbContextAsync();
            await dbContext.Database.ExecuteSqlRawAsync("""TRUNCATE "IncomingMessages", "OutgoingMessages" """);
        });
    }

    public async Task DisposeAsync()
    {
        await _application.ShutdownAsync();
        _application.Dispose();
    }

    /// <summary>
    /// Runs the action in a new unit of work with the IMultiTenant filter off, as the workers do.
    /// </summary>
    protected async Task<T> InUnitOfWorkAsync<T>(Func<IServiceProvider, Task<T>> action)
    {
        using var scope = _application.ServiceProvider.CreateScope();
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
