/*
 * End-to-end tests of the inbound worker against the database. Messages are inserted, the running
 * worker claims them and dispatches them through TestHandler, and each test re-reads the row until
 * it reaches the expected state. TestHandler picks its result from the event type: "throw" saves
 * an outgoing row and then throws, "remote" returns Pending, and anything else returns Processed.
 */
using Melteria.Integration.Inbound;
using Melteria.Integration.Outbox;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.SettingManagement;
using Xunit;

namespace Melteria.Integration.Tests;

public class TestHandler(IRepository<OutgoingMessageEntity, Guid> outgoing) : IIntegrationInboundHandler
{
    public bool CanHandle(string partner, string eventType) => true;

    public async Task<InboundHandleResult> HandleAsync(IncomingMessageEntity message)
    {
        if (message.EventType == "throw")
        {
            // autoSave writes the row before the exception is thrown, so the test's empty-table
            // assertion checks that the handler's write is undone when it throws.
            await outgoing.InsertAsync(new OutgoingMessageEntity(Guid.NewGuid(), null), autoSave: true);
            throw new InvalidOperationException("remote down");
        }

        return message.EventType == "remote" ? InboundHandleResult.Pending() : InboundHandleResult.Processed();
    }
}

public class IntegrationInboundWorkerTests : IntegrationApplicationTests
{
    [Fact]
    public async Task Poll_processes_due_messages_and_ignores_gated_tenants()
    {
        var gated = Guid.NewGuid();
        // The gate reads this tenant's setting, so only this tenant's message should be ignored.
        await InUnitOfWorkAsync(sp => sp.GetRequiredService<ISettingManager>().SetForTenantAsync(gated, IntegrationInboundGate.EnabledSetting, "false"));
        var due = await InsertAsync(Guid.NewGuid(), "done");
        var ignored = await InsertAsync(gated, "done");
        var later = await InsertAsync(null, "done", DateTime.UtcNow.AddHours(1));

        var processed = await WaitForAsync(due, r => r.Status == IncomingMessageStatus.Processed);
        // One claim counts one attempt, and reaching Processed clears the lock holder.
        Assert.Equal((1, null), (processed.Attempts, processed.LockedBy));
        Assert.Equal("integration disabled", (await WaitForAsync(ignored, r => r.Status == IncomingMessageStatus.Ignored)).LastError);
        // Read once without waiting: the other messages are already done, so a poll has passed
        // while this one was not yet due.
        var untouched = await WaitForAsync(later, _ => true);
        Assert.Equal((IncomingMessageStatus.Pending, 0), (untouched.Status, untouched.Attempts));
    }

    [Fact]
    public async Task Thrown_exception_rolls_back_the_handler_and_retries_30_seconds_later()
    {
        var start = DateTime.UtcNow;
        var row = await WaitForAsync(await InsertAsync(null, "throw"), r => r.LastError != null);

        Assert.Equal((IncomingMessageStatus.Pending, 1, "remote down"), (row.Status, row.Attempts, row.LastError));
        // The due time must fall 30 s after some moment between the test start and this read.
        Assert.InRange(row.NextAttemptAt!.Value, start.AddSeconds(30), DateTime.UtcNow.AddSeconds(30));
        Assert.Empty(await InUnitOfWorkAsync(sp => sp.GetRequiredService<IRepository<OutgoingMessageEntity, Guid>>().GetListAsync()));
    }

    [Fact]
    public async Task Pending_outcome_is_saved_as_awaiting_remote()
    {
        var row = await WaitForAsync(await InsertAsync(null, "remote"), r => r.Status != IncomingMessageStatus.Pending);

        Assert.Equal(IncomingMessageStatus.AwaitingRemote, row.Status);
    }

    private Task<IncomingMessageEntity> InsertAsync(Guid? tenantId, string eventType, DateTime? nextAttemptAt = null)
    {
        var message = new IncomingMessageEntity(Guid.NewGuid(), tenantId, "acme", eventType);
        if (nextAttemptAt != null)
        {
            // ScheduleRetry only sets a future due time here; the status stays Pending and the
            // error null.
            message.ScheduleRetry(nextAttemptAt.Value, null);
        }

        return InUnitOfWorkAsync(sp => sp.GetRequiredService<IRepository<IncomingMessageEntity, Guid>>().InsertAsync(message));
    }

    // The worker first polls 5 s after start.
    private async Task<IncomingMessageEntity> WaitForAsync(IncomingMessageEntity message, Func<IncomingMessageEntity, bool> done)
    {
        // Gives up after 61 reads 250 ms apart, about 15 s, and returns the last row so the
        // assertion reports the real state.
        for (var i = 0; ; i++)
        {
            var row = await InUnitOfWorkAsync(sp => sp.GetRequiredService<IRepository<IncomingMessageEntity, Guid>>().GetAsync(message.Id));
            if (done(row) || i == 60)
            {
                return row;
            }

            await Task.Delay(250);
        }
    }
}
