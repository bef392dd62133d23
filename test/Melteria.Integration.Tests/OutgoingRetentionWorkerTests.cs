/*
 * Checks OutgoingRetentionWorker.PurgeAsync against the database. It must delete rows older than
 * the cutoff whose status is in DeletableStatuses, for the host and both tenants, and keep
 * everything else. Each status gets rows aged 181 and 179 days, so the cutoff lies between those
 * ages.
 */
using Melteria.Integration.Outbox;
using Melteria.Integration.Workers;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Timing;
using Xunit;

namespace Melteria.Integration.Tests;

public class OutgoingRetentionWorkerTests : IntegrationApplicationTests
{
    [Fact]
    public async Task Purge_deletes_only_old_finished_messages_of_every_tenant_and_the_host()
    {
        var now = DateTime.UtcNow;
        var rows = new List<(OutgoingMessageEntity Row, bool Deleted)>();
        // 3 owners × 5 statuses × 2 ages gives 30 rows; 12 deleted rows means four deletable
        // statuses per owner.
        foreach (var tenantId in new Guid?[] { null, Guid.NewGuid(), Guid.NewGuid() })
        {
            foreach (var status in Enum.GetValues<OutgoingMessageStatus>())
            {
                var deletable = OutgoingRetentionWorker.DeletableStatuses.Contains(status);
                rows.Add((Row(tenantId, status, now.AddDays(-181)), deletable));
                rows.Add((Row(tenantId, status, now.AddDays(-179)), false));
            }
        }
        await InUnitOfWorkAsync(sp => sp.GetRequiredService<IRepository<OutgoingMessageEntity, Guid>>()
            .InsertManyAsync(rows.Select(r => r.Row)));

        var kept = await InUnitOfWorkAsync(async sp =>
        {
            var repository = sp.GetRequiredService<IRepository<OutgoingMessageEntity, Guid>>();
            // The fixture turns the tenant filter off, so the purge sees the rows of the host and
            // both tenants.
            await OutgoingRetentionWorker.PurgeAsync(repository, sp.GetRequiredService<IClock>().Now);
            return (await repository.GetListAsync()).Select(r => r.Id).ToHashSet();
        });

        Assert.Equal(rows.Where(r => !r.Deleted).Select(r => r.Row.Id).ToHashSet(), kept);
        Assert.Equal(12, rows.Count(r => r.Deleted));
    }

    private static OutgoingMessageEntity Row(Guid? tenantId, OutgoingMessageStatus status, DateTime creationTime) =>
        new(Guid.NewGuid(), tenantId) { Status = status, CreationTime = creationTime };
}
