/*
 * Registers this module's two periodic workers at application start: the daily purge of old
 * outgoing messages, and the five-second poll that claims and handles incoming messages. The
 * DependsOn list brings in the background-worker support they run on.
 */
using Volo.Abp;
using Volo.Abp.Application;
using Volo.Abp.BackgroundWorkers;
using Volo.Abp.EventBus.RabbitMq;
using Melteria.Shared;
using Melteria.Integration.Workers;
using Volo.Abp.Modularity;

namespace Melteria.Integration;

[DependsOn(
    typeof(SharedApplicationModule),
    typeof(IntegrationDomainModule),
    typeof(AbpDddApplicationModule),
    typeof(AbpEventBusRabbitMqModule),
    typeof(AbpBackgroundWorkersModule))]
public class IntegrationApplicationModule : AbpModule
{
    public override async Task OnApplicationInitializationAsync(ApplicationInitializationContext context)
    {
        await context.AddBackgroundWorkerAsync<OutgoingRetentionWorker>();
        await context.AddBackgroundWorkerAsync<IntegrationInboundWorker>();
    }
}
