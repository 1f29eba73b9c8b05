/*
 * Moves table reservations in two directions and returns a per-entity tally of each run. The
 * ERP-to-POS run loads every ERP reservation and writes each one to the web POS and to the KDS
 * reservation store, which is reached through the ERP repository. The POS-to-ERP run fetches the
 * web reservations still pending for the company and writes each to the KDS store and the ERP. It
 * then marks each one in the web POS as synced, with the returned ERP key, or as failed. Both runs
 * need a non-blank CompanyId, honour the DryRun option, and log their report before returning it.
 */
using Zenvitor.SyncAgent.Configuration;
using Zenvitor.SyncAgent.Data;
using Zenvitor.SyncAgent.Models;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Zenvitor.SyncAgent.Services;

/// <summary>
/// Serviço de sincronização de reservas entre o ERP e o POS web/KDS.
/// </summary>
public sealed class ReservationSyncService
{
    private readonly ILogger<ReservationSyncService> _logger;
    /// <summary>
    /// Captures the options value once in the constructor; CompanyId and DryRun are read from it on
    /// every run.
    /// </summary>
    private readonly SyncAgentOptions _options;
    private readonly ErpMasterDataRepository _erp;
    private readonly PosWebRepository _posWeb;

    /// <summary>
    /// Inicializa o serviço de sincronização de reservas com as dependencias necessarias.
    /// </summary>
    public ReservationSyncService(
        ILogger<ReservationSyncService> logger,
        IOptions<SyncAgentOptions> options,
        ErpMasterDataRepository erp,
        PosWebRepository posWeb)
    {
        _logger = logger;
        _options = options.Value;
        _erp = erp;
        _posWeb = posWeb;
    }

    /// <summary>
    /// Valida a estrutura de dados necessária para reservas ERP/KDS.
    /// </summary>
    public Task<bool> EnsureSchemaAsync(CancellationToken cancellationToken)
        => _erp.EnsureKdsReservationSchemaAsync(cancellationToken);

    /// <summary>
    /// Carrega reservas do ERP, atualiza o POS web e publica a reserva no KDS.
    /// </summary>
    public async Task<SyncRunReport> SyncErpToPosAsync(CancellationToken cancellationToken)
    {
        // Resolved before anything is loaded, so a missing CompanyId aborts the whole run instead
        // of failing each reservation.
        var companyId = RequiredCompanyId();
        var reservations = await _erp.LoadReservationsAsync(cancellationToken);
        var report = new SyncRunReport();
        // Running totals, combined with Add after each reservation; both start from Empty so a run
        // with no reservations still reports both entities.
        var webResult = SyncEntityResult.Empty;
        var kdsResult = SyncEntityResult.Empty;

        foreach (var reservation in reservations)
        {
            var webDone = false;
            // A failure on one reservation is caught here so the loop carries on with the next
            // one.
            try
            {
                webResult = webResult.Add(await _posWeb.UpsertReservationFromErpAsync(companyId, reservation, _options.DryRun, cancellationToken));
                webDone = true;
                kdsResult = kdsResult.Add(await _erp.UpsertKdsReservationAsync(BuildKdsReservation(companyId, reservation), _options.DryRun, cancellationToken));
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Could not sync ERP reservation for table {MesaId} to POS/KDS.", reservation.MesaId);
                // The failure is counted as one skip in the tally of the step that threw: the KDS
                // one once the web upsert has been counted, the web one otherwise.
                if (webDone)
                    kdsResult = kdsResult.Add(SyncValues.Skipped);
                else
                    webResult = webResult.Add(SyncValues.Skipped);
            }
        }

        report.Add("reservas_web", webResult);
        report.Add("reservas_kds", kdsResult);
        LogReport("ERP -> POS", report);
        return report;
    }

    /// <summary>
    /// Carrega alteracoes de reserva do POS web, atualiza o ERP/KDS e regista o estado no POS web.
    /// </summary>
    public async Task<SyncRunReport> SyncPosToErpAsync(CancellationToken cancellationToken)
    {
        var companyId = RequiredCompanyId();
        // Only reservations still pending for this company are returned, so the same reservation
        // is picked up again until it is marked synced.
        var reservations = await _posWeb.FetchPendingReservationsForErpAsync(companyId, cancellationToken);
        var report = new SyncRunReport();
        var erpResult = SyncEntityResult.Empty;
        var kdsResult = SyncEntityResult.Empty;

        foreach (var reservation in reservations)
        {
            try
            {
                // The KDS copy is written before the ERP upsert, so if the ERP write throws, the
                // KDS row may already be updated while the reservation is flagged as an error.
                kdsResult = kdsResult.Add(await _erp.UpsertKdsReservationAsync(BuildKdsReservation(reservation), _options.DryRun, cancellationToken));
                var erpUpsert = await _erp.UpsertReservationFromPosAsync(reservation, _options.DryRun, cancellationToken);
                erpResult = erpResult.Add(erpUpsert.Result);
                // In dry-run mode nothing is marked, so pending reservations stay pending and
                // reappear on the next run.
                if (!_options.DryRun)
                {
                    // Stores the ERP key returned by the upsert back on the web reservation, which
                    // links the two records.
                    await _posWeb.MarkReservationSyncedAsync(companyId, reservation.ReservaId, erpUpsert.ErpKey, cancellationToken);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Could not sync POS reservation {ReservaId} to ERP/KDS.", reservation.ReservaId);
                erpResult = erpResult.Add(SyncValues.Skipped);
                try
                {
                    // Marks the reservation as failed in the web POS; if this call itself throws,
                    // that is logged and the loop goes on with the next reservation.
                    if (!_options.DryRun)
                        await _posWeb.MarkReservationSyncErrorAsync(companyId, reservation.ReservaId, cancellationToken);
                }
                catch (Exception markException)
                {
                    _logger.LogError(markException, "Could not mark POS reservation {ReservaId} as failed.", reservation.ReservaId);
                }
            }
        }

        report.Add("reservas_erp", erpResult);
        report.Add("reservas_kds", kdsResult);
        LogReport("POS -> ERP", report);
        return report;
    }

    private string RequiredCompanyId()
    {
        // Trims first, so a padded value such as " 42 " is used as "42", and a value made only of
        // spaces is rejected.
        var companyId = _options.CompanyId?.Trim();
        if (string.IsNullOrWhiteSpace(companyId))
        {
            throw new InvalidOperationException("CompanyId is required for reservation sync.");
        }

        return companyId;
    }

    /// <summary>
    /// Maps an ERP reservation to the KDS shape: it carries only the table, room and customer name,
    /// and uses its own ErpKey as the web key. A head count of zero or less becomes 2, so 0 gives 2
    /// and 4 stays 4.
    /// </summary>
    private static KdsReservation BuildKdsReservation(string companyId, ErpReservation reservation)
        => new(
            CompanyId: companyId,
            ErpKey: reservation.ErpKey,
            Status: reservation.Status,
            ReservationAt: reservation.ReservationAt,
            People: reservation.People <= 0 ? 2 : reservation.People,
            CustomerId: null,
            CustomerName: reservation.CustomerName,
            CustomerPhone: null,
            CustomerEmail: null,
            AssignedTableId: reservation.MesaId,
            AssignedTableCode: reservation.MesaCode,
            AssignedTableName: reservation.MesaName,
            RoomId: null,
            RoomName: reservation.SalaCode,
            Preferences: null,
            Notes: "Reserva criada no ERP",
            Source: "ERP",
            WebReservaId: null,
            WebErpKey: reservation.ErpKey,
            ReplacesReservationId: null,
            Deleted: false);

    private static KdsReservation BuildKdsReservation(PosReservation reservation)
    {
        // Web reservations hold the table as an ERP key string, so the numeric table id is
        // recovered from it and may be null.
        var mesaId = TryParseMesaId(reservation.AssignedTableErpKey);
        // When the web reservation has no ERP key, one is built from the web id, so ReservaId 57
        // gives "WEB_RESERVA:57". A deleted reservation is sent with status CANCELED and with its
        // Deleted flag still set.
        return new(
            CompanyId: reservation.CompanyId,
            ErpKey: string.IsNullOrWhiteSpace(reservation.ErpKey) ? $"WEB_RESERVA:{reservation.ReservaId}" : reservation.ErpKey,
            Status: reservation.Deleted ? "CANCELED" : reservation.Status,
            ReservationAt: reservation.ReservationAt,
            People: reservation.People <= 0 ? 2 : reservation.People,
            CustomerId: reservation.CustomerId,
            CustomerName: reservation.CustomerName,
            CustomerPhone: reservation.CustomerPhone,
            CustomerEmail: reservation.CustomerEmail,
            AssignedTableId: mesaId,
            AssignedTableCode: reservation.AssignedTableCode,
            AssignedTableName: reservation.AssignedTableName,
            RoomId: null,
            RoomName: reservation.RoomName,
            Preferences: reservation.Preferences,
            Notes: reservation.Notes,
            Source: "WEB",
            WebReservaId: reservation.ReservaId,
            WebErpKey: reservation.ErpKey,
            ReplacesReservationId: null,
            Deleted: reservation.Deleted);
    }

    /// <summary>
    /// The prefix match ignores case, so "mesa:12" gives 12, while "MESA:abc", "TABLE:3", null or
    /// blank give null.
    /// </summary>
    private static int? TryParseMesaId(string? erpKey)
        => !string.IsNullOrWhiteSpace(erpKey) &&
           erpKey.StartsWith("MESA:", StringComparison.OrdinalIgnoreCase) &&
           int.TryParse(erpKey["MESA:".Length..], out var mesaId)
            ? mesaId
            : null;

    /// <summary>
    /// Writes one information line for each entity in the report, tagged DRY-RUN or SYNC so that
    /// simulated runs can be told apart from real ones.
    /// </summary>
    private void LogReport(string direction, SyncRunReport report)
    {
        foreach (var (entityName, result) in report.Results)
        {
            _logger.LogInformation(
                "{Mode} {Direction} {Entity}: Created={Created}; Updated={Updated}; Skipped={Skipped}",
                _options.DryRun ? "DRY-RUN" : "SYNC",
                direction,
                entityName,
                result.Created,
                result.Updated,
                result.Skipped);
        }
    }
}
