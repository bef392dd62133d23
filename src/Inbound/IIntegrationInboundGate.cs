/*
 * Tells whether inbound processing is switched on for a tenant or the host.
 */
namespace Melteria.Integration.Inbound;

public interface IIntegrationInboundGate
{
    Task<bool> IsEnabledAsync(Guid? tenantId);
}
