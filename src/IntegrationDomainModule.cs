/*
 * Domain module of the integration code, bringing in ABP's DDD domain layer.
 */
using Volo.Abp.Domain;
using Volo.Abp.Modularity;

namespace Melteria.Integration;

[DependsOn(typeof(AbpDddDomainModule))]
public class IntegrationDomainModule : AbpModule
{
}
