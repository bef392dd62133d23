using Microsoft.Extensions.DependencyInjection;
using Volo.Abp;
using Volo.Abp.EntityFrameworkCore;
using Volo.Abp.EntityFrameworkCore.PostgreSql;
using Volo.Abp.Modularity;
using Volo.Abp.Timing;
using Volo.Abp.Uow;

namespace Melteria.Integration.EntityFrameworkCore;

/// <summary>
/// Stores the module's messages in PostgreSQL and creates the schema at start, before the workers
/// first run.
/// </summary>
[DependsOn(
    typeof(IntegrationDomainModule),
    typeof(AbpEntityFrameworkCorePostgreSqlModule))]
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
        using var uow = scope.ServiceProvider.GetRequiredService<IUnitOfWorkManager>().Begin();
        var dbContext = await scope.ServiceProvider.GetRequiredService<IDbContextProvider<IntegrationDbContext>>().GetDbContextAsync();
        await dbContext.Database.EnsureCreatedAsync();
        await uow.CompleteAsync();
    }
}
