// A repeat of MasterDataSyncService.cs, kept in the repository only: never compiled, so the class is
// not defined twice.
#if false
using Zenvitor.SyncAgent.Configuration;
using Zenvitor.SyncAgent.Data;
using Zenvitor.SyncAgent.Models;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using MySqlConnector;

namespace Zenvitor.SyncAgent.Services;

/// <summary>
/// Copies ERP master data into the web POS for one company, entity by entity, and returns
/// per-entity created/updated/skipped counts.
/// </summary>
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
        _options = options.Value;
        _erp = erp;
        _posWeb = posWeb;
    }

    public async Task<SyncRunReport> SyncErpToPosAsync(CancellationToken cancellationToken)
    {
        // The id is trimmed once here, so every upsert below gets the same key; a blank or
        // whitespace value stops the whole run before anything is read.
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

        var report = new SyncRunReport();

        // Order matters: tables resolve rooms through the POS room map, and products resolve
        // categories through the POS category map, so those parents must be written first.
        await SyncCategoriesAsync(companyId, masterData.Categories, report, cancellationToken);
        await SyncRoomsAsync(companyId, masterData.Rooms, report, cancellationToken);
        await SyncTablesAsync(companyId, masterData.Tables, masterData.Rooms, report, cancellationToken);
        await SyncProductsAsync(companyId, masterData.Products, report, cancellationToken);
        await SyncProductModifiersAsync(companyId, masterData.ProductModifiers, report, cancellationToken);

        foreach (var item in report.Results)
        {
            _logger.LogInformation(
                "{Mode} ERP -> POS {Entity}: Created={Created}; Updated={Updated}; Skipped={Skipped}",
                _options.DryRun ? "DRY-RUN" : "SYNC",
                item.Key,
                item.Value.Created,
                item.Value.Updated,
                item.Value.Skipped);
        }

        return report;
    }

    private async Task SyncCategoriesAsync(
        string companyId,
        IReadOnlyList<ErpCategory> categories,
        SyncRunReport report,
        CancellationToken cancellationToken)
    {
        var result = SyncEntityResult.Empty;
        await using var connection = await _posWeb.OpenConnectionAsync(cancellationToken);

        // Top-level categories go in first with parent 0 so that their POS ids exist before the
        // child pass looks them up.
        foreach (var category in categories.Where(c => c.ParentErpKey == null))
        {
            result = result.Add(await _posWeb.UpsertCategoryAsync(connection, companyId, category, 0, _options.DryRun, cancellationToken));
        }

        // The map is reloaded after the top-level pass so that it includes categories created just
        // above.
        var categoryMap = await _posWeb.LoadCategoryMapAsync(companyId, cancellationToken);
        foreach (var category in categories.Where(c => c.ParentErpKey != null))
        {
            // A child whose parent key is not in the map is written with parent 0 instead of being
            // skipped. Only one level of nesting is resolved per run, because children are
            // processed in list order against a map loaded before this loop.
            var parentId = category.ParentErpKey != null && categoryMap.TryGetValue(category.ParentErpKey, out var mappedParentId)
                ? mappedParentId
                : 0L;
            result = result.Add(await _posWeb.UpsertCategoryAsync(connection, companyId, category, parentId, _options.DryRun, cancellationToken));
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
        {
            result = result.Add(await _posWeb.UpsertRoomAsync(connection, companyId, room, _options.DryRun, cancellationToken));
        }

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
        // The room map is read before this method's connection is opened, so it reflects rooms
        // written by SyncRoomsAsync.
        var roomMap = await _posWeb.LoadRoomMapAsync(companyId, cancellationToken);
        await using var connection = await _posWeb.OpenConnectionAsync(cancellationToken);
        var roomsByCode = new Dictionary<string, ErpSala>(StringComparer.OrdinalIgnoreCase);
        foreach (var room in rooms)
        {
            // The first room with a given code wins, compared case-insensitively; blank codes are
            // ignored.
            if (!string.IsNullOrWhiteSpace(room.Code) && !roomsByCode.ContainsKey(room.Code))
                roomsByCode.Add(room.Code, room);
        }

        foreach (var table in tables)
        {
            var roomId = ResolveRoomIdForTable(table, roomsByCode, roomMap);
            // In dry-run no rooms were written, so an unmapped room gets -1 and the table is still
            // counted as if it would be upserted rather than skipped.
            if (roomId == 0 && _options.DryRun)
                roomId = -1;
            if (roomId == 0)
            {
                _logger.LogWarning("Skipping table {TableCode}: room {RoomCode} is not mapped.", table.Code, table.SalaCode);
                // A table whose room cannot be resolved counts as one skip and is not sent.
                result = result.Add(SyncValues.Skipped);
                continue;
            }

            result = result.Add(await _posWeb.UpsertTableAsync(connection, companyId, table, roomId, _options.DryRun, cancellationToken));
        }

        report.Add("mesas", result);
    }

    /// <summary>
    /// Lookup order is: the ERP key of the room matched by code, then "CODE:" plus that room's
    /// code, then "CODE:" plus the table's own room code. The result is 0 when nothing matches.
    /// </summary>
    private static long ResolveRoomIdForTable(
        ErpMesa table,
        IReadOnlyDictionary<string, ErpSala> roomsByCode,
        IReadOnlyDictionary<string, long> roomMap)
    {
        if (roomsByCode.TryGetValue(table.SalaCode, out var room))
        {
            if (roomMap.TryGetValue(room.ErpKey, out var roomId))
                return roomId;
            if (roomMap.TryGetValue("CODE:" + room.Code, out var roomIdByCode))
                return roomIdByCode;
        }

        return roomMap.TryGetValue("CODE:" + table.SalaCode, out var fallbackRoomId)
            ? fallbackRoomId
            : 0L;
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
            // A product with no category key, or with an unmapped one, is written with category 0.
            var categoryId = product.CategoryErpKey != null && categoryMap.TryGetValue(product.CategoryErpKey, out var mappedCategoryId)
                ? mappedCategoryId
                : 0L;
            result = result.Add(await _posWeb.UpsertProductAsync(connection, companyId, product, categoryId, _options.DryRun, cancellationToken));
            // Destinations are upserted right after their product on the same connection, and
            // their counts are reported separately.
            destinationsResult = destinationsResult.Add(await _posWeb.UpsertProductDestinationsAsync(
                connection,
                companyId,
                product,
                _options.DryRun,
                cancellationToken));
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
        var result = await _posWeb.SyncProductModifiersAsync(companyId, modifiers, _options.DryRun, cancellationToken);
        report.Add("produto_modificadores", result);
    }
}
#endif
