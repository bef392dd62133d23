/*
 * Stand-in for the RabbitMQ event bus module (package Volo.Abp.EventBus.RabbitMQ, not served
 * here). It only brings in AbpEventBusModule, so the distributed event bus runs in-process.
 */
using Volo.Abp.Modularity;

namespace Volo.Abp.EventBus.RabbitMq;

[DependsOn(typeof(AbpEventBusModule))]
public class AbpEventBusRabbitMqModule : AbpModule
{
}
