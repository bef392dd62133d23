/*
 * Registers the integration context on PostgreSQL with default repositories for its entities, and
 * fixes the clock to UTC. It creates the database schema in pre-initialization, which runs before
 * every module's ordinary initialization, so anything started there finds the tables present.
 */
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp;
using Volo.Abp.EntityFrameworkCore;
using Volo.Abp.EntityFrameworkCore.PostgreSql;
using Volo.Abp.Modularity;
using Volo.Abp.SettingManagement.EntityFrameworkCore;
using Volo.Abp.Timing;
using Volo.Abp.Uow;

namespace Melteria.Integration.EntityFrameworkCore;

[DependsOn(
    typeof(IntegrationDomainModule),
    typeof(AbpEntityFrameworkCorePostgreSqlModule),
    typeof(AbpSettingManagementEntityFrameworkCoreModule))]
public class IntegrationEntityFrameworkCoreModule : AbpModule
{
    public override void ConfigureServices(ServiceConfigurationContext context)
    {
        context.Services.AddAbpDbContext<IntegrationDbContext>(options => options.AddDefaultRepositories());
        Configure<AbpDbContextOptions>(options => options.UseNpgsql());
        // Npgsql refuses DateTime values that are not UTC.
        Configure<AbpClockOptions>(options => options.Kind = DateTimeKind.Utc);
    }

    public override async Task OnPreApplicationInitializationAsync(ApplicationInitializationContext context)
    {
        using var scope = context.ServiceProvider.CreateScope();
        // Resolving a context through IDbContextProvider needs an active unit of work, and the
        // separate scope keeps this context out of the root provider.
        using var uow = scope.ServiceProvider.GetRequiredService<IUnitOfWorkManager>().Begin();
        var dbContext = await scope.ServiceProvider.GetRequiredService<IDbContextProvider<IntegrationDbContext>>().GetDbContextAsync();
        await dbContext.Database.EnsureCreatedAsync();
        await uow.CompleteAsync();
    }
}
