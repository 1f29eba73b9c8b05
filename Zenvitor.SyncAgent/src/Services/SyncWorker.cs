/*
 * Runs the agent's sync cycle in a hosted loop. Each cycle first probes the ERP, then runs the
 * enabled steps in a fixed order: master data, rooms and tables, reservations, then product
 * images. Each step goes through TryAsync, which turns an exception into a logged false unless
 * shutdown was requested. Option flags choose the steps, and the result of the reservation schema
 * check decides whether either reservation direction runs.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Zenvitor.SyncAgent.Configuration;
using Zenvitor.SyncAgent.Data;

namespace Zenvitor.SyncAgent.Services;

/// <summary>
/// Runs the sync cycle every IntervalSeconds, or once with RunOnce. Nothing runs in a cycle whose
/// ERP cannot be opened; each step after that has its own try, so one failure leaves the others.
/// </summary>
public sealed class SyncWorker : BackgroundService
{
    private readonly ILogger<SyncWorker> _logger;
    private readonly SyncAgentOptions _options;
    private readonly ErpConnectionProbe _probe;
    private readonly MasterDataSyncService _masterData;
    private readonly PosToErpSyncService _posToErp;
    private readonly ReservationSyncService _reservations;
    private readonly ProductImageFtpSyncService _productImages;

    public SyncWorker(
        ILogger<SyncWorker> logger,
        IOptions<SyncAgentOptions> options,
        ErpConnectionProbe probe,
        MasterDataSyncService masterData,
        PosToErpSyncService posToErp,
        ReservationSyncService reservations,
        ProductImageFtpSyncService productImages)
    {
        _logger = logger;
        _options = options.Value;
        _probe = probe;
        _masterData = masterData;
        _posToErp = posToErp;
        _reservations = reservations;
        _productImages = productImages;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            await RunCycleAsync(stoppingToken);
            // RunOnce returns after the first cycle without waiting, even if its steps failed.
            if (_options.RunOnce)
                return;
            // The interval has a floor of 1 second, so 0 or -5 gives 1 second. Cancellation during
            // the wait ends the loop without an error.
            try { await Task.Delay(TimeSpan.FromSeconds(Math.Max(1, _options.IntervalSeconds)), stoppingToken); }
            catch (OperationCanceledException) { return; }
        }
    }

    private async Task RunCycleAsync(CancellationToken cancellationToken)
    {
        // A false result and a thrown error both end the cycle before any step runs. The next
        // cycle tries again after the interval.
        if (!await TryAsync("ERP connection probe", () => _probe.TryOpenAsync(cancellationToken), cancellationToken))
            return;

        // Each master data step needs its direction flag and EnableMasterDataSync together. For
        // example, with EnablePosToErp on and EnableMasterDataSync off, rooms and tables are not
        // pushed.
        if (_options.EnableErpToPos && _options.EnableMasterDataSync)
            await TryAsync("master data ERP -> POS", () => _masterData.SyncErpToPosAsync(cancellationToken), cancellationToken);
        if (_options.EnablePosToErp && _options.EnableMasterDataSync)
            await TryAsync("rooms and tables POS -> ERP", () => _posToErp.SyncPosToErpAsync(cancellationToken), cancellationToken);
        if (_options.EnableReservationSync)
        {
            // If the schema check returns false or throws, both reservation directions are skipped
            // and this warning is logged.
            if (await TryAsync("reservation schema", () => _reservations.EnsureSchemaAsync(cancellationToken), cancellationToken))
            {
                if (_options.EnableErpToPos)
                    await TryAsync("reservations ERP -> POS", () => _reservations.SyncErpToPosAsync(cancellationToken), cancellationToken);
                if (_options.EnablePosToErp)
                    await TryAsync("reservations POS -> ERP", () => _reservations.SyncPosToErpAsync(cancellationToken), cancellationToken);
            }
            else
            {
                _logger.LogWarning("The ERP database has no reservation tables; reservation sync is skipped.");
            }
        }

        if (_options.RunProductImageFtpSyncInCycle)
            await TryAsync("product images FTP", () => _productImages.SyncAsync(cancellationToken), cancellationToken);
    }

    private async Task<bool> TryAsync(string step, Func<Task<bool>> run, CancellationToken cancellationToken)
    {
        // The filter lets an exception raised after cancellation was requested escape the cycle
        // and ExecuteAsync instead of being logged. Any other exception becomes false, which also
        // stops steps gated on this result.
        try
        {
            return await run();
        }
        catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
        {
            _logger.LogError(ex, "Sync step {Step} failed.", step);
            return false;
        }
    }

    /// <summary>
    /// A step with no boolean result counts as true once it completes. The room and table push
    /// binds here because it returns Task&lt;SyncRunReport&gt;, so its report is discarded.
    /// </summary>
    private Task TryAsync(string step, Func<Task> run, CancellationToken cancellationToken) =>
        TryAsync(step, async () => { await run(); return true; }, cancellationToken);
}
