/*
 * Holds one received message and its processing state, which changes only through methods that
 * move it between statuses. Claim marks it Processing, records who holds it and when, and counts
 * the attempt. Every other transition goes through SetStatus, which drops the lock, so a finished
 * or rescheduled row keeps no holder. A new row starts Pending, the enum's first value, with zero
 * attempts and no due time, so it is due at once.
 */
using Volo.Abp.Domain.Entities;
using Volo.Abp.MultiTenancy;

namespace Melteria.Integration.Inbound;

public class IncomingMessageEntity : BasicAggregateRoot<Guid>, IMultiTenant
{
    public Guid? TenantId { get; private set; }
    public string Partner { get; private set; } = null!;
    public string EventType { get; private set; } = null!;
    public IncomingMessageStatus Status { get; private set; }
    public int Attempts { get; set; }
    public string? LockedBy { get; private set; }
    public DateTime? LockedAt { get; private set; }
    public DateTime? NextAttemptAt { get; private set; }
    public string? LastError { get; private set; }
    public DateTime? ProcessedAt { get; private set; }

    protected IncomingMessageEntity()
    {
    }

    public IncomingMessageEntity(Guid id, Guid? tenantId, string partner, string eventType)
        : base(id)
    {
        TenantId = tenantId;
        Partner = partner;
        EventType = eventType;
    }

    public void Claim(string lockedBy, DateTime now)
    {
        Status = IncomingMessageStatus.Processing;
        LockedBy = lockedBy;
        LockedAt = now;
        // Counts claims, not failures: a message claimed twice reads 2 whatever the outcomes were.
        Attempts++;
    }

    public void MarkProcessed(DateTime now)
    {
        SetStatus(IncomingMessageStatus.Processed);
        ProcessedAt = now;
    }

    public void MarkAwaitingRemote()
    {
        SetStatus(IncomingMessageStatus.AwaitingRemote);
    }

    public void ScheduleRetry(DateTime nextAttemptAt, string? error)
    {
        SetStatus(IncomingMessageStatus.Pending);
        NextAttemptAt = nextAttemptAt;
        LastError = error;
    }

    public void MarkFailed(string? error)
    {
        SetStatus(IncomingMessageStatus.Failed);
        LastError = error;
    }

    public void MarkIgnored(string reason)
    {
        SetStatus(IncomingMessageStatus.Ignored);
        LastError = reason;
    }

    private void SetStatus(IncomingMessageStatus status)
    {
        Status = status;
        LockedBy = null;
        LockedAt = null;
    }
}
