namespace Melteria.Integration.Inbound;

// Implemented by the modules that load this one.
public interface IIntegrationInboundHandler
{
    bool CanHandle(string partner, string eventType);

    Task<InboundHandleResult> HandleAsync(IncomingMessageEntity message);
}
