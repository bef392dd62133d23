/*
 * Handles one claimed incoming message in separate units of work. If the tenant's integration gate
 * is off, the row is only marked ignored. Otherwise the handler runs inside a new transactional
 * unit of work, and the resulting status is saved in another new one. A handler that throws has
 * its own changes rolled back, while the retry or failure status is still saved.
 */
using Melteria.Integration.Inbound;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Timing;
using Volo.Abp.Uow;

namespace Melteria.Integration;

public class IntegrationInboundProcessor : ITransientDependency
{
    private readonly IIntegrationInboundGate _gate;
    private readonly IntegrationInboundDispatcher _dispatcher;
    private readonly IRepository<IncomingMessageEntity, Guid> _repository;
    private readonly IUnitOfWorkManager _uowManager;
    private readonly IClock _clock;

    public IntegrationInboundProcessor(
        IIntegrationInboundGate gate,
        IntegrationInboundDispatcher dispatcher,
        IRepository<IncomingMessageEntity, Guid> repository,
        IUnitOfWorkManager uowManager,
        IClock clock)
    {
        _gate = gate;
        _dispatcher = dispatcher;
        _repository = repository;
        _uowManager = uowManager;
        _clock = clock;
    }

    public async Task ProcessRowAsync(Guid id, Guid? tenantId)
    {
        if (!await _gate.IsEnabledAsync(tenantId))
        {
            using var uow = _uowManager.Begin(requiresNew: true);
            var row = await _repository.GetAsync(id);
            row.MarkIgnored("integration disabled");
            await uow.CompleteAsync();
            return;
        }

        // Taken before the handler runs, so retry delays are counted from the start of processing.
        var now = _clock.Now;
        InboundHandleResult? result = null;
        Exception? exception = null;

        using (var handlerUow = _uowManager.Begin(new AbpUnitOfWorkOptions(isTransactional: true), requiresNew: true))
        {
            try
            {
                var row = await _repository.GetAsync(id);
                result = await _dispatcher.DispatchAsync(row);
                // Reached only if dispatch does not throw. On an exception this unit of work is
                // disposed without completing, so the handler's changes are discarded.
                await handlerUow.CompleteAsync();
            }
            catch (Exception ex)
            {
                exception = ex;
            }
        }

        using (var statusUow = _uowManager.Begin(requiresNew: true))
        {
            // Loaded again inside the status unit of work, since the earlier instance came from a
            // unit of work that has already been disposed.
            var row = await _repository.GetAsync(id);
            _dispatcher.ApplyOutcome(row, result, exception, now);
            await statusUow.CompleteAsync();
        }
    }
}
