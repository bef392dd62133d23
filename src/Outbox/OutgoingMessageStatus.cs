/*
 * Status of an outbound message; Pending is zero, the default for new rows.
 */
namespace Melteria.Integration.Outbox;

public enum OutgoingMessageStatus
{
    Pending,
    Processed,
    Failed,
    Ignored,
    Aborted
}
