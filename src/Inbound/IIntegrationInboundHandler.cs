namespace Melteria.Integration.Inbound;

/// <summary>
/// Handles incoming messages of the partners and event types it accepts. Implementations come
/// from the modules that load this one.
/// </summary>
public interface IIntegrationInboundHandler
{
    bool CanHandle(string partner, string eventType);

    Task<InboundHandleResult> HandleAsync(IncomingMessageEntity message);
}
