/*
 * Outbound message row scoped to a tenant. Status and creation time have public setters, which
 * lets the retention test back-date rows and give them any status.
 */
using Volo.Abp.Auditing;
using Volo.Abp.Domain.Entities;
using Volo.Abp.MultiTenancy;

namespace Melteria.Integration.Outbox;

public class OutgoingMessageEntity : BasicAggregateRoot<Guid>, IMultiTenant, IHasCreationTime
{
    public Guid? TenantId { get; private set; }
    public OutgoingMessageStatus Status { get; set; }
    public DateTime CreationTime { get; set; }

    protected OutgoingMessageEntity()
    {
    }

    public OutgoingMessageEntity(Guid id, Guid? tenantId)
        : base(id)
    {
        TenantId = tenantId;
    }
}
