/*
 * Maps the inbound and outbound message tables and the setting management tables into one Entity
 * Framework Core context on the "Default" connection. Message rows and tenant settings therefore
 * share one database and can be saved in the same unit of work.
 */
using Melteria.Integration.Inbound;
using Melteria.Integration.Outbox;
using Microsoft.EntityFrameworkCore;
using Volo.Abp.Data;
using Volo.Abp.DependencyInjection;
using Volo.Abp.EntityFrameworkCore;
using Volo.Abp.EntityFrameworkCore.Modeling;
using Volo.Abp.SettingManagement;
using Volo.Abp.SettingManagement.EntityFrameworkCore;

namespace Melteria.Integration.EntityFrameworkCore;

/// <summary>
/// ReplaceDbContext makes setting management's repositories use this context, which is why the two
/// setting DbSets below must exist.
/// </summary>
[ConnectionStringName("Default")]
[ReplaceDbContext(typeof(ISettingManagementDbContext))]
public class IntegrationDbContext : AbpDbContext<IntegrationDbContext>, ISettingManagementDbContext
{
    /// <summary>
    /// Table names follow the DbSet property names, which gives the "IncomingMessages" and
    /// "OutgoingMessages" tables the tests truncate.
    /// </summary>
    public DbSet<IncomingMessageEntity> IncomingMessages { get; set; }
    public DbSet<OutgoingMessageEntity> OutgoingMessages { get; set; }
    public DbSet<Setting> Settings { get; set; }
    public DbSet<SettingDefinitionRecord> SettingDefinitionRecords { get; set; }

    public IntegrationDbContext(DbContextOptions<IntegrationDbContext> options)
        : base(options)
    {
    }

    protected override void OnModelCreating(ModelBuilder builder)
    {
        base.OnModelCreating(builder);
        builder.ConfigureSettingManagement();
        builder.Entity<IncomingMessageEntity>(b => b.ConfigureByConvention());
        builder.Entity<OutgoingMessageEntity>(b => b.ConfigureByConvention());
    }
}
