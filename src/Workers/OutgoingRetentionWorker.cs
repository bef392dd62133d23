/*
 * Once every 24 hours, deletes outgoing messages in a finished status that were created more than
 * 180 days ago, across all tenants. The multi-tenant filter is turned off for the run, and the
 * delete is issued as a single direct repository delete inside a new unit of work.
 */
using Melteria.Integration.Outbox;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.BackgroundWorkers;
using Volo.Abp.Data;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.DependencyInjection;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Timing;
using Volo.Abp.Threading;
using Volo.Abp.Uow;

namespace Melteria.Integration.Workers;

public class OutgoingRetentionWorker : AsyncPeriodicBackgroundWorkerBase
{
    public const int RetentionDays = 180;

    /// <summary>
    /// Outgoing messages in any status not listed here are kept however old they are.
    /// </summary>
    public static readonly IReadOnlyCollection<OutgoingMessageStatus> DeletableStatuses = new[]
    {
        OutgoingMessageStatus.Processed,
        OutgoingMessageStatus.Failed,
        OutgoingMessageStatus.Ignored,
        OutgoingMessageStatus.Aborted,
    };

    public OutgoingRetentionWorker(AbpAsyncTimer timer, IServiceScopeFactory serviceScopeFactory)
        : base(timer, serviceScopeFactory)
    {
        // This is 86,400,000 milliseconds, which fits in an int.
        Timer.Period = (int)TimeSpan.FromHours(24).TotalMilliseconds;
    }

    protected override async Task DoWorkAsync(PeriodicBackgroundWorkerContext workerContext)
    {
        var sp = workerContext.ServiceProvider;
        var repository = sp.GetRequiredService<IRepository<OutgoingMessageEntity, Guid>>();
        var uowManager = sp.GetRequiredService<IUnitOfWorkManager>();
        var dataFilter = sp.GetRequiredService<IDataFilter>();
        var clock = sp.GetRequiredService<IClock>();

        using var uow = uowManager.Begin(requiresNew: true);
        using (dataFilter.Disable<IMultiTenant>())
        {
            await PurgeAsync(repository, clock.Now);
        }
        await uow.CompleteAsync();
    }

    public static Task PurgeAsync(IRepository<OutgoingMessageEntity, Guid> repository, DateTime now)
    {
        // Age is measured from CreationTime, not from when the message finished. A message created
        // 181 days before now is deleted; one created 179 days ago is kept.
        var cutoff = now.AddDays(-RetentionDays);
        var statuses = DeletableStatuses.ToArray();

        // Deletes the matching rows directly, without loading them as entities first.
        return repository.DeleteDirectAsync(x =>
            statuses.Contains(x.Status) && x.CreationTime < cutoff);
    }
}
