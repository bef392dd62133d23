/*
 * Every five seconds, claims due incoming messages across all tenants and processes them one by
 * one. The claim runs with the multi-tenant filter disabled and is committed in its own unit of
 * work before any handling starts, so the lock marks on the rows are saved first. Each claimed row
 * is then processed inside its own tenant's context.
 */
using Melteria.Integration.Inbound;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.BackgroundWorkers;
using Volo.Abp.Data;
using Volo.Abp.DependencyInjection;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Timing;
using Volo.Abp.Threading;
using Volo.Abp.Uow;

namespace Melteria.Integration.Workers;

public class IntegrationInboundWorker : AsyncPeriodicBackgroundWorkerBase
{
    public IntegrationInboundWorker(AbpAsyncTimer timer, IServiceScopeFactory serviceScopeFactory)
        : base(timer, serviceScopeFactory)
    {
        Timer.Period = 5000;
    }

    protected override async Task DoWorkAsync(PeriodicBackgroundWorkerContext workerContext)
    {
        var sp = workerContext.ServiceProvider;
        var claimer = sp.GetRequiredService<IIncomingMessageClaimer>();
        var processor = sp.GetRequiredService<IntegrationInboundProcessor>();
        var uowManager = sp.GetRequiredService<IUnitOfWorkManager>();
        var dataFilter = sp.GetRequiredService<IDataFilter>();
        var clock = sp.GetRequiredService<IClock>();
        var currentTenant = sp.GetRequiredService<ICurrentTenant>();

        // Lock owner tag made of the host name and process id joined by an underscore.
        var lockedBy = $"{Environment.MachineName}_{Environment.ProcessId}";

        List<IncomingMessageEntity> claimed;
        using (var uow = uowManager.Begin(requiresNew: true))
        {
            using (dataFilter.Disable<IMultiTenant>())
            {
                claimed = await claimer.ClaimAsync(clock.Now, lockedBy);
            }

            await uow.CompleteAsync();
        }

        foreach (var row in claimed)
        {
            // Switching tenant makes the processor's gate check and repository reads apply to the
            // row's tenant.
            using (currentTenant.Change(row.TenantId))
            {
                await processor.ProcessRowAsync(row.Id, row.TenantId);
            }
        }
    }
}
