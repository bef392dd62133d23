/*
 * Claims due inbound messages for a named lock holder at a given time.
 */
namespace Melteria.Integration.Inbound;

public interface IIncomingMessageClaimer
{
    Task<List<IncomingMessageEntity>> ClaimAsync(DateTime now, string lockedBy);
}
