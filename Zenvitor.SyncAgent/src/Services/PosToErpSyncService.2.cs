// A repeat of PosToErpSyncService.cs, kept in the repository only: never compiled, so the class is
// not defined twice.
#if false
using Zenvitor.SyncAgent.Configuration;
using Zenvitor.SyncAgent.Data;
using Zenvitor.SyncAgent.Models;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Zenvitor.SyncAgent.Services;

/// <summary>
/// Pushes rooms and tables created at the POS into the ERP and records the outcome on each POS row.
/// </summary>
public sealed class PosToErpSyncService
{
    private readonly ILogger<PosToErpSyncService> _logger;
    private readonly SyncAgentOptions _options;
    private readonly PosWebRepository _posWeb;
    private readonly ErpMasterDataRepository _erp;

    public PosToErpSyncService(
        ILogger<PosToErpSyncService> logger,
        IOptions<SyncAgentOptions> options,
        PosWebRepository posWeb,
        ErpMasterDataRepository erp)
    {
        _logger = logger;
        _options = options.Value;
        _posWeb = posWeb;
        _erp = erp;
    }

    public async Task<SyncRunReport> SyncPosToErpAsync(CancellationToken cancellationToken)
    {
        var companyId = _options.CompanyId?.Trim();
        if (string.IsNullOrWhiteSpace(companyId))
            throw new InvalidOperationException("CompanyId is required for POS -> ERP sync.");

        var report = new SyncRunReport();

        // Rooms are sent before tables, so a table's room can already exist in the ERP when the
        // table is upserted.
        await SyncRoomsAsync(companyId, report, cancellationToken);
        await SyncTablesAsync(companyId, report, cancellationToken);

        foreach (var item in report.Results)
        {
            _logger.LogInformation(
                "{Mode} POS -> ERP {Entity}: Created={Created}; Updated={Updated}; Skipped={Skipped}",
                _options.DryRun ? "DRY-RUN" : "SYNC",
                item.Key,
                item.Value.Created,
                item.Value.Updated,
                item.Value.Skipped);
        }

        return report;
    }

    private async Task SyncRoomsAsync(string companyId, SyncRunReport report, CancellationToken cancellationToken)
    {
        var pending = await _posWeb.FetchPendingRoomsForErpAsync(companyId, cancellationToken);
        var result = SyncEntityResult.Empty;

        // Each room is handled on its own: one failure is logged, counted as a skip and marked as
        // an error, and the loop continues with the next room.
        foreach (var room in pending)
        {
            try
            {
                var upsert = await _erp.UpsertRoomFromPosAsync(room, _options.DryRun, cancellationToken);
                result = result.Add(upsert.Result);

                // Dry-run leaves POS sync state untouched, so the same rows stay pending and show
                // up again on the next run.
                if (!_options.DryRun)
                    await _posWeb.MarkRoomSyncedAsync(companyId, room.SalaId, upsert.ErpKey, cancellationToken);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Could not sync POS room {SalaId} ({Name}) to ERP.", room.SalaId, room.Name);
                result = result.Add(SyncValues.Skipped);
                // A failing error mark is logged too, so the remaining rooms and the tables still run.
                try
                {
                    if (!_options.DryRun)
                        await _posWeb.MarkRoomSyncErrorAsync(companyId, room.SalaId, cancellationToken);
                }
                catch (Exception markException)
                {
                    _logger.LogError(markException, "Could not mark POS room {SalaId} as failed.", room.SalaId);
                }
            }
        }

        report.Add("salas", result);
    }

    private async Task SyncTablesAsync(string companyId, SyncRunReport report, CancellationToken cancellationToken)
    {
        var pending = await _posWeb.FetchPendingTablesForErpAsync(companyId, cancellationToken);
        var result = SyncEntityResult.Empty;

        // Tables follow the same pattern as rooms: each one is isolated, counted as a skip on
        // failure, and not marked during a dry run.
        foreach (var table in pending)
        {
            try
            {
                var upsert = await _erp.UpsertTableFromPosAsync(table, _options.DryRun, cancellationToken);
                result = result.Add(upsert.Result);

                if (!_options.DryRun)
                    await _posWeb.MarkTableSyncedAsync(companyId, table.MesaId, upsert.ErpKey, cancellationToken);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Could not sync POS table {MesaId} ({Code}) to ERP.", table.MesaId, table.Code);
                result = result.Add(SyncValues.Skipped);
                try
                {
                    if (!_options.DryRun)
                        await _posWeb.MarkTableSyncErrorAsync(companyId, table.MesaId, cancellationToken);
                }
                catch (Exception markException)
                {
                    _logger.LogError(markException, "Could not mark POS table {MesaId} as failed.", table.MesaId);
                }
            }
        }

        report.Add("mesas", result);
    }
}
#endif
