/*
 * Sends rooms and tables created in the POS to the ERP for one company, rooms first and then
 * tables. For each entity it fetches the pending rows from the POS, upserts each row into the ERP
 * and writes the outcome back to the POS row. On success it stores the returned ERP key, and on
 * failure it sets an error mark. A dry run skips these write-backs. Counts from both steps are
 * collected in one SyncRunReport and logged per entity.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Zenvitor.SyncAgent.Configuration;
using Zenvitor.SyncAgent.Data;
using Zenvitor.SyncAgent.Models;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Zenvitor.SyncAgent.Services;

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
        // A null or blank company id throws before any pending rows are read.
        var companyId = _options.CompanyId?.Trim();
        if (string.IsNullOrWhiteSpace(companyId))
            throw new InvalidOperationException("CompanyId is required for POS -> ERP sync.");

        var report = new SyncRunReport();
        await SyncRoomsAsync(companyId, report, cancellationToken);
        await SyncTablesAsync(companyId, report, cancellationToken);

        foreach (var row in report.Results)
        {
            _logger.LogInformation(
                "{Mode} POS -> ERP {Entity}: Created={Created}; Updated={Updated}; Skipped={Skipped}",
                _options.DryRun ? "DRY-RUN" : "SYNC",
                row.Key,
                row.Value.Created,
                row.Value.Updated,
                row.Value.Skipped);
        }

        return report;
    }

    private async Task SyncRoomsAsync(string companyId, SyncRunReport report, CancellationToken cancellationToken)
    {
        // Only rows that the POS repository reports as pending are processed, and which rows count
        // as pending is decided there.
        var pending = await _posWeb.FetchPendingRoomsForErpAsync(companyId, cancellationToken);
        var result = SyncEntityResult.Empty;

        foreach (var room in pending)
        {
            // Each room has its own try block, so one failure is logged and counted as skipped
            // while the remaining rooms still run.
            try
            {
                var upsert = await _erp.UpsertRoomFromPosAsync(room, _options.DryRun, cancellationToken);
                result = result.Add(upsert.Result);
                // In a dry run nothing is written back, so the same rooms come back as pending on
                // the next run.
                if (!_options.DryRun)
                    await _posWeb.MarkRoomSyncedAsync(companyId, room.SalaId, upsert.ErpKey, cancellationToken);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Could not sync POS room {SalaId} ({Name}) to ERP.", room.SalaId, room.Name);
                // If marking the POS row fails after the ERP upsert has already been counted, the
                // same room is also counted here as skipped.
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
        // Tables follow the same path as rooms, with MesaId identifying the POS row and the
        // returned ErpKey stored against it on success.
        var pending = await _posWeb.FetchPendingTablesForErpAsync(companyId, cancellationToken);
        var result = SyncEntityResult.Empty;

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
                // A failed table counts as one skip and, outside a dry run, is marked as an error
                // in the POS.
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
