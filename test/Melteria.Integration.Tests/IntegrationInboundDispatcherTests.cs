/*
 * Unit tests of IntegrationInboundDispatcher with no database. Handlers are in-memory fakes, and
 * messages are plain entities whose Attempts is set directly to put them at a given attempt count.
 * ProcessAsync is checked for handler choice and thrown exceptions. ApplyOutcome is checked for
 * how each result changes the message's status, due time and error.
 */
using Melteria.Integration.Inbound;
using Microsoft.Extensions.Options;
using Volo.Abp.Timing;
using Xunit;

namespace Melteria.Integration.Tests;

public class IntegrationInboundDispatcherTests
{
    private static readonly DateTime Now = new(2026, 12, 1, 12, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// Accepts by partner only and counts its calls, so a test can see which of several handlers
    /// ran.
    /// </summary>
    private class Handler(string accepted, Func<InboundHandleResult> handle) : IIntegrationInboundHandler
    {
        public int Calls { get; private set; }

        public bool CanHandle(string partner, string eventType) => partner == accepted;

        public Task<InboundHandleResult> HandleAsync(IncomingMessageEntity message)
        {
            Calls++;
            return Task.FromResult(handle());
        }
    }

    /// <summary>
    /// The clock is built with UTC kind, as the host configures it.
    /// </summary>
    private static IntegrationInboundDispatcher Dispatcher(params IIntegrationInboundHandler[] handlers) =>
        new(handlers, new Clock(Options.Create(new AbpClockOptions { Kind = DateTimeKind.Utc }), null!, null!));

    private static IncomingMessageEntity Message(int attempts, string partner = "acme") =>
        new(Guid.NewGuid(), null, partner, "order.created") { Attempts = attempts };

    [Fact]
    public async Task Message_without_accepting_handler_fails_for_good()
    {
        // Partner "other" matches no handler, so the message fails at once with "no handler"
        // instead of being retried.
        var message = Message(1, partner: "other");
        await Dispatcher(new Handler("acme", InboundHandleResult.Processed)).ProcessAsync(message);

        Assert.Equal(IncomingMessageStatus.Failed, message.Status);
        Assert.Equal("no handler", message.LastError);
    }

    [Fact]
    public async Task Only_the_first_accepting_handler_runs()
    {
        var first = new Handler("acme", InboundHandleResult.Pending);
        var second = new Handler("acme", InboundHandleResult.Processed);
        var message = Message(1);

        // The non-matching handler comes first to show it is skipped. The first match returns
        // Pending, and the test expects that to show up as AwaitingRemote.
        await Dispatcher(new Handler("other", InboundHandleResult.Processed), first, second).ProcessAsync(message);

        Assert.Equal((1, 0), (first.Calls, second.Calls));
        Assert.Equal(IncomingMessageStatus.AwaitingRemote, message.Status);
    }

    [Fact]
    public void Processed_outcome_records_the_time()
    {
        var message = Message(1);
        Dispatcher().ApplyOutcome(message, InboundHandleResult.Processed(), null, Now);

        Assert.Equal((IncomingMessageStatus.Processed, Now), (message.Status, message.ProcessedAt));
    }

    /// <summary>
    /// A retryable failure is expected to be due 30 s later on attempt 1 and 1800 s later on
    /// attempt 7. Retry false, or attempt 8, ends in Failed with no due time.
    /// </summary>
    [Theory]
    [InlineData(1, true, 30)]
    [InlineData(7, true, 1800)]
    [InlineData(1, false, null)]
    [InlineData(8, true, null)]
    public void Failed_result_backs_off_capped_until_final(int attempts, bool retry, int? seconds)
    {
        var message = Message(attempts);
        Dispatcher().ApplyOutcome(message, InboundHandleResult.Fail("busy", retry), null, Now);

        // A null seconds value means a final failure: no next attempt and status Failed.
        DateTime? next = seconds == null ? null : Now.AddSeconds(seconds.Value);
        var status = seconds == null ? IncomingMessageStatus.Failed : IncomingMessageStatus.Pending;
        Assert.Equal((status, next, "busy"), (message.Status, message.NextAttemptAt, message.LastError));
    }

    /// <summary>
    /// An exception is expected to count as a retryable failure with its message as the error:
    /// attempt 7 is rescheduled, and attempt 8 fails for good.
    /// </summary>
    [Theory]
    [InlineData(7, IncomingMessageStatus.Pending)]
    [InlineData(8, IncomingMessageStatus.Failed)]
    public async Task Thrown_exception_is_retried_until_the_attempt_limit(int attempts, IncomingMessageStatus status)
    {
        var message = Message(attempts);
        await Dispatcher(new Handler("acme", () => throw new InvalidOperationException("timeout"))).ProcessAsync(message);

        Assert.Equal(status, message.Status);
        Assert.Equal("timeout", message.LastError);
    }
}
