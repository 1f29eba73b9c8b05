/*
 * Calls PosWebRepository and ErpMasterDataRepository directly on fresh databases and checks what
 * each call reports and what it wrote. Each test gets its own POS database or ERP file. A test
 * that uses only one side still passes an empty ERP file or an empty POS connection string to
 * Options.
 */
using Zenvitor.SyncAgent.Data;
using Zenvitor.SyncAgent.Models;
using static Zenvitor.SyncAgent.Tests.AgentFixture;

namespace Zenvitor.SyncAgent.Tests;

/// <summary>
/// The rules both repositories keep: created, updated or skipped per row; a dry run writes
/// nothing; pending rows and their marks; a row is found again by its key, never duplicated.
/// </summary>
public sealed class RepositoryRuleTests
{
    private static readonly CancellationToken None = CancellationToken.None;

    [Fact]
    public async Task PosUpsertsAnswerCreatedUpdatedOrSkippedAndADryRunWritesNothing()
    {
        var pos = await CreatePosDatabaseAsync();
        var repository = new PosWebRepository(Options(CreateErp(""), pos));
        await using var connection = await repository.OpenConnectionAsync(None);
        var category = new ErpCategory("FAMILIA:1", null, "Bebidas", null, 1, true);
        var product = new ErpProduct("ARTIGO:1", "CAF", "Café", "", "FAMILIA:1", 0.7m, 23m, 10m, true, new[] { "BAR" });

        // A dry call reports what a real one would but writes nothing, so a dry create is followed
        // by a real create, not a skip.
        var results = new List<SyncEntityResult>
        {
            await repository.UpsertCategoryAsync(connection, CompanyId, category, 0, true, None),
            await repository.UpsertCategoryAsync(connection, CompanyId, category, 0, false, None),
            await repository.UpsertCategoryAsync(connection, CompanyId, category, 0, false, None),
            await repository.UpsertCategoryAsync(connection, CompanyId, category with { Name = "Bar" }, 0, true, None),
            await repository.UpsertCategoryAsync(connection, CompanyId, category with { Name = "Bar" }, 0, false, None),
            await repository.UpsertProductAsync(connection, CompanyId, product, 1, false, None),
            await repository.UpsertProductDestinationsAsync(connection, CompanyId, product, false, None),
            await repository.UpsertProductDestinationsAsync(connection, CompanyId, product with { KitchenDestinations = new[] { "bar" } }, false, None),
            await repository.UpsertProductDestinationsAsync(connection, CompanyId, product with { KitchenDestinations = new[] { "COZINHA", "BAR" } }, true, None),
            await repository.UpsertProductDestinationsAsync(connection, CompanyId, product with { KitchenDestinations = new[] { "COZINHA", "BAR" } }, false, None),
            await repository.UpdateProductImageAsync(CompanyId, "CAF", "500123456-1-CAF.png", true, None),
            await repository.UpdateProductImageAsync(CompanyId, "CAF", "500123456-1-CAF.png", false, None),
            await repository.UpdateProductImageAsync(CompanyId, "CAF", "500123456-1-CAF.png", false, None)
        };

        // In order: category dry create C, create C, same data S, dry rename U, rename U; product
        // create C; destination BAR C, lowercase bar S, COZINHA and BAR dry U then U; image dry U,
        // set U, same image S.
        Assert.Equal("CCSUUCCSUUUUS", string.Concat(results.Select(result => result.Created == 1 ? 'C' : result.Updated == 1 ? 'U' : 'S')));
        Assert.Equal("Bar", await PosAsync(pos, "SELECT nome FROM categorias"));
        // The category holds only the real rename, and the destinations end as BAR and COZINHA,
        // followed by the image.
        Assert.Equal("BAR|COZINHA|500123456-1-CAF.png", await PosAsync(pos, "SELECT destino FROM produto_destinos UNION ALL SELECT imagem FROM produtos"));
    }

    [Fact]
    public async Task PendingPosRowsLeaveTheQueueWhenMarkedSyncedAndStayInItWhenFailed()
    {
        // Besides PosPending's room, table and reservation, a second pending room of this company
        // and one of another company, which no fetch should return.
        var pos = await CreatePosDatabaseAsync(PosPending +
            "INSERT INTO salas (company_id, codigo, nome, sync_state) VALUES ('500123456-1', 'BAR', 'Bar', 'PENDING'), ('outra', 'X', 'Outra', 'PENDING');");
        var repository = new PosWebRepository(Options(CreateErp(""), pos));

        var rooms = await repository.FetchPendingRoomsForErpAsync(CompanyId, None);
        var tables = await repository.FetchPendingTablesForErpAsync(CompanyId, None);
        // The first room gets ERP key SALA:9 and leaves the queue; the second is marked failed
        // and, as checked below, is still fetched.
        await repository.MarkRoomSyncedAsync(CompanyId, rooms[0].SalaId, "SALA:9", None);
        await repository.MarkRoomSyncErrorAsync(CompanyId, rooms[1].SalaId, None);
        var reservation = Assert.Single(await repository.FetchPendingReservationsForErpAsync(CompanyId, None));
        var map = await repository.LoadRoomMapAsync(CompanyId, None);

        Assert.Equal(new[] { "Terraço", "Bar" }, rooms.Select(room => room.Name));
        Assert.Equal(("T1", "Terraço"), (Assert.Single(tables).Code, tables[0].SalaName));
        Assert.Equal(rooms[1].SalaId, Assert.Single(await repository.FetchPendingRoomsForErpAsync(CompanyId, None)).SalaId);
        // By id: the synced room, the failed one, and the other company's room still pending.
        Assert.Equal("SYNCED|ERROR|PENDING", await PosAsync(pos, "SELECT sync_state FROM salas ORDER BY id"));
        // The pending reservation reports its room's new ERP key and its table's code.
        Assert.Equal(("SALA:9", "T1"), (reservation.RoomErpKey, reservation.AssignedTableCode));
        // A room with an ERP key is mapped by that key, and the one without is mapped as CODE:
        // plus its code.
        Assert.Equal(rooms[0].SalaId, map["SALA:9"]);
        Assert.Equal(rooms[1].SalaId, map["CODE:BAR"]);
    }

    [Fact]
    public async Task TheErpFindsAPosRowAgainByItsKeyOrPosIdAndNeverDuplicatesIt()
    {
        var erp = CreateErp("");
        var repository = new ErpMasterDataRepository(Options(erp, ""));
        // A POS room with id 7 and no ERP key yet.
        var room = new PosSala(7, CompanyId, "", "Terraço", 3, true);

        var dry = await repository.UpsertRoomFromPosAsync(room, true, None);
        var created = await repository.UpsertRoomFromPosAsync(room, false, None);
        // The POS mark was lost: the room comes again without its key.
        var retried = await repository.UpsertRoomFromPosAsync(room, false, None);
        var renamed = await repository.UpsertRoomFromPosAsync(room with { ErpKey = created.ErpKey, Name = "Terraço Norte" }, false, None);
        var table = new PosMesa(4, CompanyId, "", 7, null, "Terraço", "T1", "Terraço 1", 2, 1, true);

        // All three real calls return SALA:1 while only one ERP row exists, coded WEB7 from POS id
        // 7, so the retry is found again rather than inserted.
        Assert.Equal(new SyncEntityResult(1, 0, 0), dry.Result);
        Assert.Equal(("SALA:1", 1), (created.ErpKey, created.Result.Created));
        Assert.Equal(("SALA:1", 1), (retried.ErpKey, retried.Result.Skipped));
        Assert.Equal(("SALA:1", 1), (renamed.ErpKey, renamed.Result.Updated));
        Assert.Equal("1|WEB7|Terraço Norte|7", Sqlite(erp, "SELECT ID, CODIGO, NOME, WEB_ID FROM SALA"));
        // A real table insert throws while a dry run reports it created, and neither leaves a MESA
        // row.
        await Assert.ThrowsAsync<InvalidOperationException>(() => repository.UpsertTableFromPosAsync(table, false, None));
        Assert.Equal(1, (await repository.UpsertTableFromPosAsync(table, true, None)).Result.Created);
        Assert.Equal("0", Sqlite(erp, "SELECT COUNT(*) FROM MESA"));
    }

    [Fact]
    public async Task AnErpWithoutReservationTablesIsReportedAsSuch()
    {
        // catalog.sql has no reservation tables, and the check answers false rather than throwing.
        var repository = new ErpMasterDataRepository(Options(CreateErp("", "catalog.sql"), ""));

        Assert.False(await repository.EnsureKdsReservationSchemaAsync(None));
    }
}
