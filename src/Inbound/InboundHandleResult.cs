/*
 * Immutable handler result built only through its three factories. Error and Retry are set only by
 * Fail, so Processed and Pending carry a null Error and Retry false.
 */
namespace Melteria.Integration.Inbound;

public class InboundHandleResult
{
    public InboundHandleOutcome Outcome { get; private init; }
    public bool Retry { get; private init; }
    public string? Error { get; private init; }

    public static InboundHandleResult Processed() => new() { Outcome = InboundHandleOutcome.Processed };

    public static InboundHandleResult Pending() => new() { Outcome = InboundHandleOutcome.Pending };

    public static InboundHandleResult Fail(string error, bool retry) =>
        new() { Outcome = InboundHandleOutcome.Failed, Error = error, Retry = retry };
}
