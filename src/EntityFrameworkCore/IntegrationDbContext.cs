using Melteria.Integration.Inbound;
using Melteria.Integration.Outbox;
using Microsoft.EntityFrameworkCore;
using Volo.Abp.Data;
using Volo.Abp.EntityFrameworkCore;
using Volo.Abp.EntityFrameworkCore.Modeling;

namespace Melteria.Integration.EntityFrameworkCore;

[ConnectionStringName("Default")]
public class IntegrationDbContext : AbpDbContext<IntegrationDbContext>
{
    public DbSet<IncomingMessageEntity> IncomingMessages { get; set; }
    public DbSet<OutgoingMessageEntity> OutgoingMessages { get; set; }

    public IntegrationDbContext(DbContextOptions<IntegrationDbContext> options)
        : base(options)
    {
    }

    protected override void OnModelCreating(ModelBuilder builder)
    {
        base.OnModelCreating(builder);
        builder.Entity<IncomingMessageEntity>(b => b.ConfigureByConvention());
        builder.Entity<OutgoingMessageEntity>(b => b.ConfigureByConvention());
    }
}
