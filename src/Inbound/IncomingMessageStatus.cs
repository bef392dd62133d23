/*
 * Status of an inbound message; Pending is zero, so new rows start there.
 */
namespace Melteria.Integration.Inbound;

public enum IncomingMessageStatus
{
    Pending,
    Processing,
    Processed,
    AwaitingRemote,
    Failed,
    Ignored
}
