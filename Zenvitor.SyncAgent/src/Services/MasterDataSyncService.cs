/*
 * Copies ERP master data into the POS web database for one company. SyncErpToPosAsync loads every
 * entity list from the ERP repository once. It then upserts categories, rooms, tables, products
 * with their destinations, and modifiers through PosWebRepository, strictly in that order. The
 * order matters because tables and products look up POS ids through maps that are read after rooms
 * and categories have been written. Each step adds its counts to one SyncRunReport under a fixed
 * entity name, and every write passes the DryRun flag on to the repository.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Zenvitor.SyncAgent.Configuration;
using Zenvitor.SyncAgent.Data;
using Zenvitor.SyncAgent.Models;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Zenvitor.SyncAgent.Services;

public sealed class MasterDataSyncService
{
    private readonly ILogger<MasterDataSyncService> _logger;
    private readonly SyncAgentOptions _options;
    private readonly ErpMasterDataRepository _erp;
    private readonly PosWebRepository _posWeb;

    public MasterDataSyncService(
        ILogger<MasterDataSyncService> logger,
        IOptions<SyncAgentOptions> options,
        ErpMasterDataRepository erp,
        PosWebRepository posWeb)
    {
        _logger = logger;
        // The options snapshot is taken once here, so CompanyId and DryRun stay fixed for the life
        // of this instance.
        _options = options.Value;
        _erp = erp;
        _posWeb = posWeb;
    }

    public async Task<SyncRunReport> SyncErpToPosAsync(CancellationToken cancellationToken)
    {
        // The company id is trimmed, and a null or blank id stops the run with an exception before
        // anything is loaded or written.
        var companyId = _options.CompanyId?.Trim();
        if (string.IsNullOrWhiteSpace(companyId))
            throw new InvalidOperationException("CompanyId is required for ERP -> POS master data sync.");

        _logger.LogInformation("Loading ERP master data.");
        var masterData = await _erp.LoadAsync(cancellationToken);
        _logger.LogInformation(
            "ERP master data loaded. Categories={Categories}; Rooms={Rooms}; Tables={Tables}; Products={Products}; ProductModifiers={ProductModifiers}",
            masterData.Categories.Count,
            masterData.Rooms.Count,
            masterData.Tables.Count,
            masterData.Products.Count,
            masterData.ProductModifiers.Count);

        // Categories run before products and rooms before tables, because the later steps read POS
        // id maps built from the rows the earlier steps wrote.
        var report = new SyncRunReport();
        await SyncCategoriesAsync(companyId, masterData.Categories, report, cancellationToken);
        await SyncRoomsAsync(companyId, masterData.Rooms, report, cancellationToken);
        await SyncTablesAsync(companyId, masterData.Tables, masterData.Rooms, report, cancellationToken);
        await SyncProductsAsync(companyId, masterData.Products, report, cancellationToken);
        await SyncProductModifiersAsync(companyId, masterData.ProductModifiers, report, cancellationToken);

        foreach (var row in report.Results)
        {
            _logger.LogInformation(
                "{Mode} ERP -> POS {Entity}: Created={Created}; Updated={Updated}; Skipped={Skipped}",
                _options.DryRun ? "DRY-RUN" : "SYNC",
                row.Key,
                row.Value.Created,
                row.Value.Updated,
                row.Value.Skipped);
        }

        return report;
    }

    private async Task SyncCategoriesAsync(
        string companyId,
        IReadOnlyList<ErpCategory> categories,
        SyncRunReport report,
        CancellationToken cancellationToken)
    {
        // SyncEntityResult is combined through Add and the result is reassigned each time, so the
        // totals build up across both loops.
        var result = SyncEntityResult.Empty;
        await using (var connection = await _posWeb.OpenConnectionAsync(cancellationToken))
        {
            // Top-level categories are written first with parent id 0, so that their POS ids exist
            // before any child needs them.
            foreach (var category in categories.Where(c => c.ParentErpKey is null))
                result = result.Add(await _posWeb.UpsertCategoryAsync(connection, companyId, category, 0, _options.DryRun, cancellationToken));

            // The map is read once, after the roots and before the children, so a child finds the
            // id of a root created earlier in this same run.
            var categoryMap = await _posWeb.LoadCategoryMapAsync(companyId, cancellationToken);
            foreach (var category in categories.Where(c => c.ParentErpKey is not null))
            {
                // A parent key that is missing from the map gives parent id 0; for example, a
                // child whose parent root was not written in a dry run gets 0.
                var parentId = category.ParentErpKey is not null && categoryMap.TryGetValue(category.ParentErpKey, out var mapped)
                    ? mapped
                    : 0;
                result = result.Add(await _posWeb.UpsertCategoryAsync(connection, companyId, category, parentId, _options.DryRun, cancellationToken));
            }
        }

        report.Add("categorias", result);
    }

    private async Task SyncRoomsAsync(
        string companyId,
        IReadOnlyList<ErpSala> rooms,
        SyncRunReport report,
        CancellationToken cancellationToken)
    {
        var result = SyncEntityResult.Empty;
        await using var connection = await _posWeb.OpenConnectionAsync(cancellationToken);

        foreach (var room in rooms)
            result = result.Add(await _posWeb.UpsertRoomAsync(connection, companyId, room, _options.DryRun, cancellationToken));

        report.Add("salas", result);
    }

    private async Task SyncTablesAsync(
        string companyId,
        IReadOnlyList<ErpMesa> tables,
        IReadOnlyList<ErpSala> rooms,
        SyncRunReport report,
        CancellationToken cancellationToken)
    {
        var result = SyncEntityResult.Empty;
        // The room map is read after SyncRoomsAsync has run, so it includes rooms inserted in this
        // pass.
        var roomMap = await _posWeb.LoadRoomMapAsync(companyId, cancellationToken);
        await using var connection = await _posWeb.OpenConnectionAsync(cancellationToken);
        // The lookup ignores case, blank codes are left out, and when two rooms share a code the
        // first one in the list is kept.
        var roomsByCode = new Dictionary<string, ErpSala>(StringComparer.OrdinalIgnoreCase);
        foreach (var room in rooms)
        {
            if (!string.IsNullOrWhiteSpace(room.Code) && !roomsByCode.ContainsKey(room.Code))
                roomsByCode.Add(room.Code, room);
        }

        foreach (var table in tables)
        {
            var salaId = ResolveRoomIdForTable(table, roomsByCode, roomMap);
            // In a dry run an unresolved room becomes -1, so the table is passed on as a would-be
            // upsert instead of being skipped, because rooms are not actually written in a dry
            // run.
            if (salaId == 0 && _options.DryRun)
                salaId = -1;

            // Outside a dry run, a table whose room cannot be resolved is logged and counted as
            // skipped and is never sent to the POS.
            if (salaId == 0)
            {
                _logger.LogWarning("Skipping table {TableCode}: room {RoomCode} is not mapped.", table.Code, table.SalaCode);
                result = result.Add(SyncValues.Skipped);
                continue;
            }
            result = result.Add(await _posWeb.UpsertTableAsync(connection, companyId, table, salaId, _options.DryRun, cancellationToken));
        }

        report.Add("mesas", result);
    }

    /// <summary>
    /// Returns the POS room id for a table, or 0 when no lookup matches.
    /// </summary>
    private static long ResolveRoomIdForTable(
        ErpMesa table,
        IReadOnlyDictionary<string, ErpSala> roomsByCode,
        IReadOnlyDictionary<string, long> roomMap)
    {
        // Example: a table with SalaCode "s1" matches a room with Code "S1" and ErpKey "K7"; the
        // method tries roomMap["K7"], then "CODE:S1", then "CODE:s1".
        if (roomsByCode.TryGetValue(table.SalaCode, out var room))
        {
            if (roomMap.TryGetValue(room.ErpKey, out var viaRoomErpKey))
                return viaRoomErpKey;

            if (roomMap.TryGetValue("CODE:" + room.Code, out var viaCode))
                return viaCode;
        }

        // This last lookup also covers tables whose room code is not among the ERP rooms loaded in
        // this run.
        return roomMap.TryGetValue("CODE:" + table.SalaCode, out var fallback) ? fallback : 0;
    }

    private async Task SyncProductsAsync(
        string companyId,
        IReadOnlyList<ErpProduct> products,
        SyncRunReport report,
        CancellationToken cancellationToken)
    {
        var result = SyncEntityResult.Empty;
        var destinationsResult = SyncEntityResult.Empty;
        var categoryMap = await _posWeb.LoadCategoryMapAsync(companyId, cancellationToken);
        await using var connection = await _posWeb.OpenConnectionAsync(cancellationToken);

        foreach (var product in products)
        {
            // A null or unmapped category key gives category id 0, and the product is still
            // upserted.
            var categoryId = product.CategoryErpKey is not null && categoryMap.TryGetValue(product.CategoryErpKey, out var mapped)
                ? mapped
                : 0;
            result = result.Add(await _posWeb.UpsertProductAsync(connection, companyId, product, categoryId, _options.DryRun, cancellationToken));
            // Destinations are upserted for every product on the same connection and are counted
            // under their own report entry, produto_destinos.
            destinationsResult = destinationsResult.Add(await _posWeb.UpsertProductDestinationsAsync(connection, companyId, product, _options.DryRun, cancellationToken));
        }

        report.Add("produtos", result);
        report.Add("produto_destinos", destinationsResult);
    }

    private async Task SyncProductModifiersAsync(
        string companyId,
        IReadOnlyList<ErpProductModifier> modifiers,
        SyncRunReport report,
        CancellationToken cancellationToken)
    {
        // Modifiers are handed to the repository as one list, and it returns a single combined
        // result.
        var result = await _posWeb.SyncProductModifiersAsync(companyId, modifiers, _options.DryRun, cancellationToken);
        report.Add("produto_modificadores", result);
    }
}
