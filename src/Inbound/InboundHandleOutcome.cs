/*
 * Result kinds a handler reports; Pending means waiting on the remote side.
 */
namespace Melteria.Integration.Inbound;

public enum InboundHandleOutcome
{
    Processed,
    Failed,
    Pending
}
