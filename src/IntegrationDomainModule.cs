using Volo.Abp.Domain;
using Volo.Abp.Modularity;

namespace Melteria.Integration;

/// <summary>
/// This module's domain layer: the incoming and outgoing message entities.
/// </summary>
[DependsOn(typeof(AbpDddDomainModule))]
public class IntegrationDomainModule : AbpModule
{
}
