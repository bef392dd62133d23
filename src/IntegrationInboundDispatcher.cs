/*
 * Routes one incoming message to a handler that accepts its partner and event type. It then turns
 * the handler's result, or the exception it threw, into a status change on the message: processed,
 * awaiting remote, retry later, or failed. Retries back off exponentially from 30 seconds, are
 * capped at 30 minutes, and stop once the attempt count reaches MaxAttempts. ProcessAsync runs
 * both steps together; the inbound processor calls DispatchAsync and ApplyOutcome separately so
 * each can run in its own unit of work.
 */
using Melteria.Integration.Inbound;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Timing;

namespace Melteria.Integration;

public class IntegrationInboundDispatcher : ITransientDependency
{
    public const int MaxAttempts = 8;

    private const double BaseBackoffSeconds = 30;
    private const double MaxBackoffSeconds = 1800;

    private readonly IEnumerable<IIntegrationInboundHandler> _handlers;
    private readonly IClock _clock;

    public IntegrationInboundDispatcher(
        IEnumerable<IIntegrationInboundHandler> handlers,
        IClock clock)
    {
        _handlers = handlers;
        _clock = clock;
    }

    public async Task<InboundHandleResult> DispatchAsync(IncomingMessageEntity message)
    {
        // If several handlers accept the same pair, only the first one in the injected sequence
        // runs.
        var handler = _handlers.FirstOrDefault(h => h.CanHandle(message.Partner, message.EventType));
        if (handler == null)
        {
            // A missing handler is treated as permanent: with retry false, ApplyOutcome sends the
            // message straight to MarkFailed.
            return InboundHandleResult.Fail("no handler", retry: false);
        }

        return await handler.HandleAsync(message);
    }

    public void ApplyOutcome(
        IncomingMessageEntity message,
        InboundHandleResult? result,
        Exception? exception,
        DateTime now)
    {
        if (exception != null)
        {
            ApplyTransientFailure(message, exception, now);
            return;
        }

        // When exception is null the caller must pass a result. Outcome values other than the
        // three cases below leave the message unchanged.
        switch (result!.Outcome)
        {
            case InboundHandleOutcome.Processed:
                message.MarkProcessed(now);
                break;

            case InboundHandleOutcome.Failed:
                // A failure is final if the handler did not ask for a retry or if Attempts is
                // already 8 or more.
                if (result.Retry && message.Attempts < MaxAttempts)
                {
                    message.ScheduleRetry(ComputeNextAttemptAt(message.Attempts, now), result.Error);
                }
                else
                {
                    message.MarkFailed(result.Error);
                }
                break;

            case InboundHandleOutcome.Pending:
                message.MarkAwaitingRemote();
                break;
        }
    }

    public async Task ProcessAsync(IncomingMessageEntity message)
    {
        InboundHandleResult? result = null;
        Exception? exception = null;

        try
        {
            result = await DispatchAsync(message);
        }
        catch (Exception ex)
        {
            exception = ex;
        }

        ApplyOutcome(message, result, exception, _clock.Now);
    }

    /// <summary>
    /// Thrown exceptions are retried until the attempt limit whatever their type, unlike Failed
    /// results, which are retried only when Retry is set.
    /// </summary>
    private static void ApplyTransientFailure(IncomingMessageEntity message, Exception exception, DateTime now)
    {
        if (message.Attempts >= MaxAttempts)
        {
            message.MarkFailed(exception.Message);
            return;
        }

        message.ScheduleRetry(ComputeNextAttemptAt(message.Attempts, now), exception.Message);
    }

    private static DateTime ComputeNextAttemptAt(int attempts, DateTime now)
    {
        // The value is in seconds: attempts 1 gives 30, 3 gives 120, 6 gives 960, and 7 gives
        // 1920, which is capped to 1800.
        var seconds = Math.Min(
            BaseBackoffSeconds * Math.Pow(2, attempts - 1),
            MaxBackoffSeconds);

        return now.AddSeconds(seconds);
    }
}
