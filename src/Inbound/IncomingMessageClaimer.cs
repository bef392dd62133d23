using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Repositories;

namespace Melteria.Integration.Inbound;

// Claims the pending messages that are due, counting the attempt; the caller's unit of work saves the claim.
public class IncomingMessageClaimer : IIncomingMessageClaimer, ITransientDependency
{
    private readonly IRepository<IncomingMessageEntity, Guid> _repository;

    public IncomingMessageClaimer(IRepository<IncomingMessageEntity, Guid> repository)
    {
        _repository = repository;
    }

    public async Task<List<IncomingMessageEntity>> ClaimAsync(DateTime now, string lockedBy)
    {
        var due = await _repository.GetListAsync(x =>
            x.Status == IncomingMessageStatus.Pending && (x.NextAttemptAt == null || x.NextAttemptAt <= now));
        foreach (var message in due)
        {
            message.Claim(lockedBy, now);
        }

        return due;
    }
}
