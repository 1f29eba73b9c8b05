/*
 * Drives each sync job against newly built ERP and POS databases and checks the rows each side
 * ends up with. The first three tests build the services directly with null loggers and one
 * options object, so repositories made from the same options read and write the same two
 * databases. The later tests run the whole agent process from a settings folder plus environment
 * variables, and judge it by exit code, log lines and the rows left behind. Each test creates its
 * own databases, so no test sees another's writes.
 */
using Microsoft.Extensions.Logging.Abstractions;
using Zenvitor.SyncAgent.Data;
using Zenvitor.SyncAgent.Services;
using static Zenvitor.SyncAgent.Tests.AgentFixture;

namespace Zenvitor.SyncAgent.Tests;

/// <summary>
/// Each sync job through the services the host registers, on a stand-in ERP and a POS database.
/// </summary>
public sealed class SyncJobTests
{
    [Fact]
    public async Task MasterDataGoesToThePosWithChildCategoriesUnderParentsAndTablesUnderRooms()
    {
        var erp = CreateErp(ErpData);
        var pos = await CreatePosDatabaseAsync();
        var options = Options(erp, pos);

        // Results are keyed by entity name; on this POS, which starts without master data, every
        // ERP row counts as Created rather than Updated.
        var report = await new MasterDataSyncService(NullLogger<MasterDataSyncService>.Instance, options, new ErpMasterDataRepository(options), new PosWebRepository(options))
            .SyncErpToPosAsync(CancellationToken.None);

        // The entity names and the expected counts match position by position, so an added entity
        // needs an entry in both arrays.
        Assert.Equal(new[] { 2, 2, 3, 3, 3, 2 }, new[] { "categorias", "salas", "mesas", "produtos", "produto_destinos", "produto_modificadores" }.Select(entity => report.Results[entity].Created));
        // The self-join passes only if the child category's parent_id holds the POS id of the row
        // keyed FAMILIA:1, so parent keys are translated into POS ids.
        Assert.Equal("1", await PosAsync(pos, "SELECT COUNT(*) FROM categorias c JOIN categorias p ON p.id = c.parent_id WHERE c.erp_key = 'FAMILIA:2' AND p.erp_key = 'FAMILIA:1'"));
        // Ordering by table code descending gives three tables, two in the first room and one in
        // the second; the join proves sala_id holds POS room ids.
        Assert.Equal("SALA:1|SALA:1|SALA:2", await PosAsync(pos, "SELECT s.erp_key FROM mesas m JOIN salas s ON s.id = m.sala_id ORDER BY m.codigo DESC"));
        Assert.Equal("FAMILIA:2", await PosAsync(pos, "SELECT c.erp_key FROM produtos p JOIN categorias c ON c.id = p.categoria_id WHERE p.codigo = 'IMP'"));
        Assert.Equal("COZINHA", await PosAsync(pos, "SELECT d.destino FROM produto_destinos d JOIN produtos p ON p.id = d.produto_id WHERE p.codigo = 'BIT'"));
        // The expected stock values carry four decimal places, so expecting 100 would fail; rows
        // come in erp_key order.
        Assert.Equal("100.0000|50.0000", await PosAsync(pos, "SELECT stock FROM produto_modificadores ORDER BY erp_key"));
    }

    [Fact]
    public async Task RoomsAndTablesMadeAtThePosReachTheErpAndAreMarkedWithTheirKeys()
    {
        var erp = CreateErp(ErpData);
        // PosPending seeds rows made at the POS that are still waiting to be sent, which is what
        // gives this direction work.
        var pos = await CreatePosDatabaseAsync(PosPending);
        var options = Options(erp, pos);

        var report = await new PosToErpSyncService(NullLogger<PosToErpSyncService>.Instance, options, new PosWebRepository(options), new ErpMasterDataRepository(options))
            .SyncPosToErpAsync(CancellationToken.None);

        Assert.Equal(1, report.Results["salas"].Created);
        Assert.Equal(1, report.Results["mesas"].Created);
        // Only rows with WEB_ID came from the POS; the new room gets ERP id 3, after the two rooms
        // ErpData already has.
        Assert.Equal("3|WEB1|Terraço", Sqlite(erp, "SELECT ID, CODIGO, NOME FROM SALA WHERE WEB_ID IS NOT NULL"));
        Assert.Equal("3|T1|2", Sqlite(erp, "SELECT SALA_ID, CODIGO, LUGARES FROM MESA WHERE WEB_ID IS NOT NULL"));
        // UNION ALL of two one-row queries puts key and state into one string: the POS room takes
        // its new ERP id as SALA:3 and moves to SYNCED.
        Assert.Equal("SALA:3|SYNCED", await PosAsync(pos, "SELECT erp_key FROM salas UNION ALL SELECT sync_state FROM salas"));
        // The pushed table becomes MESA:4, after the three tables ErpData already holds.
        Assert.Equal("MESA:4|SYNCED", await PosAsync(pos, "SELECT erp_key FROM mesas UNION ALL SELECT sync_state FROM mesas"));
    }

    [Fact]
    public async Task ReservationsGoBothWaysWithTheirKdsRowsAndComeBackUnchanged()
    {
        var erp = CreateErp(ErpData);
        var pos = await CreatePosDatabaseAsync(PosPending);
        var options = Options(erp, pos);
        var erpRepository = new ErpMasterDataRepository(options);
        var posRepository = new PosWebRepository(options);
        // Master data goes first and the POS rooms and tables second, so reservations on either
        // side can point at tables the other side already knows by key.
        await new MasterDataSyncService(NullLogger<MasterDataSyncService>.Instance, options, erpRepository, posRepository).SyncErpToPosAsync(CancellationToken.None);
        await new PosToErpSyncService(NullLogger<PosToErpSyncService>.Instance, options, posRepository, erpRepository).SyncPosToErpAsync(CancellationToken.None);
        var reservations = new ReservationSyncService(NullLogger<ReservationSyncService>.Instance, options, erpRepository, posRepository);

        // The schema step runs before either reservation pass and must report true.
        Assert.True(await reservations.EnsureSchemaAsync(CancellationToken.None));
        var fromErp = await reservations.SyncErpToPosAsync(CancellationToken.None);
        var fromPos = await reservations.SyncPosToErpAsync(CancellationToken.None);
        // A second ERP-to-POS pass after the round trip must skip all three reservations,
        // including the one that came from the POS, so nothing is echoed back.
        var again = await reservations.SyncErpToPosAsync(CancellationToken.None);

        // The tuples compare the reservation count and the KDS row count in one assertion.
        Assert.Equal((2, 2), (fromErp.Results["reservas_web"].Created, fromErp.Results["reservas_kds"].Created));
        Assert.Equal((1, 1), (fromPos.Results["reservas_erp"].Created, fromPos.Results["reservas_kds"].Created));
        Assert.Equal((3, 3), (again.Results["reservas_web"].Skipped, again.Results["reservas_kds"].Skipped));
        // ERP reservations land on POS tables found through their ERP keys, M1 and E1 in erp_key
        // order.
        Assert.Equal("M1|E1", await PosAsync(pos, "SELECT m.codigo FROM reservas r JOIN mesas m ON m.id = r.mesa_id WHERE r.erp_key IN ('RESERVA:1', 'RESERVA:2') ORDER BY r.erp_key"));
        // The POS reservation reaches the ERP on table id 4, the table pushed in the earlier pass.
        Assert.Equal("4|Marta Sousa|CONFIRMED", Sqlite(erp, "SELECT MESA_ID, NOME_CLIENTE, ESTADO FROM RESERVA WHERE WEB_ID IS NOT NULL"));
        Assert.Equal("RESERVA:3|SYNCED", await PosAsync(pos, "SELECT erp_key FROM reservas WHERE cliente_nome = 'Marta Sousa' UNION ALL SELECT sync_state FROM reservas WHERE cliente_nome = 'Marta Sousa'"));
        // KDS_RESERVA holds one row per reservation keyed by CHAVE, with ORIGEM telling whether it
        // began at the ERP or the POS (WEB).
        Assert.Equal("RESERVA:1|4|ERP\nRESERVA:2|2|ERP\nRESERVA:3|2|WEB", Sqlite(erp, "SELECT CHAVE, PESSOAS, ORIGEM FROM KDS_RESERVA ORDER BY CHAVE"));
    }

    [Fact]
    public async Task RunOnceDryRunWritesNothingThenARealRunSyncsAndASecondRunSkipsEverything()
    {
        var erp = CreateErp(ErpData);
        var pos = await CreatePosDatabaseAsync(PosPending);
        var (folder, environment) = DryRunOnceSettings(erp, pos);

        // The dry run logs each result with a DRY-RUN prefix instead of writing it.
        var dry = RunAgent(folder, environment);
        Assert.Equal(0, dry.ExitCode);
        Assert.Contains("DRY-RUN ERP -> POS categorias: Created=2", dry.Output);
        Assert.Contains("DRY-RUN POS -> ERP reservas_erp: Created=1", dry.Output);
        // Nothing changed at the POS: no categories, only the seeded pending reservation, and the
        // room still PENDING.
        Assert.Equal("0|1|PENDING", await PosAsync(pos, "SELECT COUNT(*) FROM categorias UNION ALL SELECT COUNT(*) FROM reservas UNION ALL SELECT sync_state FROM salas"));
        // The ERP still has its two rooms and no KDS rows.
        Assert.Equal("2\n0", Sqlite(erp, "SELECT COUNT(*) FROM SALA UNION ALL SELECT COUNT(*) FROM KDS_RESERVA"));

        // The environment value takes precedence over DryRun in the file, so the same folder
        // serves the real runs that follow.
        environment["SyncAgent__DryRun"] = "false";
        var first = RunAgent(folder, environment);
        var second = RunAgent(folder, environment);

        Assert.Equal(0, first.ExitCode);
        Assert.Contains("SYNC POS -> ERP salas: Created=1", first.Output);
        Assert.Equal("3", Sqlite(erp, "SELECT COUNT(*) FROM KDS_RESERVA"));
        Assert.Equal(0, second.ExitCode);
        var lines = second.Output.Split('\n').Where(line => line.Contains("SYNC ")).ToList();
        // The second run must log twelve SYNC result lines, and each must show nothing created or
        // updated.
        Assert.Equal(12, lines.Count);
        Assert.All(lines, line => Assert.Contains("Created=0; Updated=0;", line));
        // Skipped=4 covers the three ERP tables plus the one pushed from the POS.
        Assert.Contains("SYNC ERP -> POS mesas: Created=0; Updated=0; Skipped=4", second.Output);
    }

    [Fact]
    public async Task PosChangesToErpRowsAndRowsTheErpRefusedReachTheErpAndAreNotOverwritten()
    {
        // The trigger aborts every insert into RESERVA, so the POS reservation cannot reach the
        // ERP on the first real run.
        var erp = CreateErp(ErpData + "CREATE TRIGGER refuse BEFORE INSERT ON RESERVA BEGIN SELECT RAISE(ABORT, 'refused'); END;");
        var pos = await CreatePosDatabaseAsync(PosPending);
        var (folder, environment) = DryRunOnceSettings(erp, pos);
        environment["SyncAgent__DryRun"] = "false";
        RunAgent(folder, environment);
        // The refused row is marked ERROR rather than SYNCED.
        Assert.Equal("ERROR", await PosAsync(pos, "SELECT sync_state FROM reservas WHERE cliente_nome = 'Marta Sousa'"));

        // Setting rows back to PENDING queues a POS edit; both rows already carry ERP keys, so
        // they are sent as updates.
        await PosAsync(pos, "UPDATE reservas SET pessoas = 7, sync_state = 'PENDING' WHERE erp_key = 'RESERVA:1'; " +
                            "UPDATE salas SET nome = 'Jardim', sync_state = 'PENDING' WHERE erp_key = 'SALA:2'");
        // With the trigger gone, the next run can insert the row refused earlier.
        Sqlite(erp, "DROP TRIGGER refuse");
        var changed = RunAgent(folder, environment);
        var again = RunAgent(folder, environment);

        // Created=1 is the reservation refused earlier, sent again from its ERROR state; Updated=1
        // is the edited reservation.
        Assert.Contains("SYNC POS -> ERP reservas_erp: Created=1; Updated=1", changed.Output);
        // A RESERVA count of 3 shows the refused row went in once, and the KDS copy follows the
        // new party size of 7.
        Assert.Equal("Jardim\n7\n7\n3", Sqlite(erp, "SELECT NOME FROM SALA WHERE ID = 2 UNION ALL SELECT PESSOAS FROM RESERVA WHERE ID = 1 " +
                                                  "UNION ALL SELECT PESSOAS FROM KDS_RESERVA WHERE CHAVE = 'RESERVA:1' UNION ALL SELECT COUNT(*) FROM RESERVA"));
        // Each DISTINCT state collapsing to SYNCED means no row is left PENDING or ERROR, and the
        // POS edits survived instead of being replaced by ERP values.
        Assert.Equal("Jardim|7|RESERVA:3|SYNCED|SYNCED|SYNCED", await PosAsync(pos,
            "SELECT nome FROM salas WHERE erp_key = 'SALA:2' UNION ALL SELECT pessoas FROM reservas WHERE erp_key = 'RESERVA:1' " +
            "UNION ALL SELECT erp_key FROM reservas WHERE cliente_nome = 'Marta Sousa' UNION ALL SELECT DISTINCT sync_state FROM salas " +
            "UNION ALL SELECT DISTINCT sync_state FROM mesas UNION ALL SELECT DISTINCT sync_state FROM reservas"));
        // A further run finds nothing to create or update.
        Assert.All(again.Output.Split('\n').Where(line => line.Contains("SYNC ")), line => Assert.Contains("Created=0; Updated=0;", line));
    }

    [Fact]
    public async Task ABlankCompanyIdOrAnErpThatCannotBeOpenedIsLoggedAndNothingIsWritten()
    {
        var erp = CreateErp(ErpData);
        var pos = await CreatePosDatabaseAsync(PosPending);
        var folder = NewFolder();
        // The company id is a single space, which the agent must treat as blank.
        File.WriteAllText(Path.Combine(folder, "appsettings.json"),
            """{ "SyncAgent": { "CompanyId": " ", "DryRun": false, "RunOnce": true, "EnableMasterDataSync": true } }""");
        var environment = new Dictionary<string, string>
        {
            ["SyncAgent__Databases__PosWeb__ConnectionString"] = pos,
            ["SyncAgent__Databases__Erp__Provider"] = "Odbc",
            ["SyncAgent__Databases__Erp__ConnectionString"] = ErpConnectionString(erp)
        };

        var blank = RunAgent(folder, environment);
        // The second run supplies the company id through the environment but points the ERP
        // connection at a file that does not exist.
        environment["SyncAgent__CompanyId"] = CompanyId;
        environment["SyncAgent__Databases__Erp__ConnectionString"] = ErpConnectionString(Path.Combine(NewFolder(), "missing.mdb"));
        var unreachable = RunAgent(folder, environment);

        // Both runs exit with 0: the problems are logged, not fatal.
        Assert.Equal(0, blank.ExitCode);
        Assert.Contains("CompanyId is required for ERP -> POS master data sync.", blank.Output);
        Assert.Contains("CompanyId is required for reservation sync.", blank.Output);
        Assert.Equal(0, unreachable.ExitCode);
        Assert.Contains("Sync step ERP connection probe failed.", unreachable.Output);
        // Neither run wrote to the POS.
        Assert.Equal("0|PENDING|PENDING", await PosAsync(pos, "SELECT COUNT(*) FROM categorias UNION ALL SELECT sync_state FROM salas UNION ALL SELECT sync_state FROM reservas"));
        Assert.Equal("2\n0", Sqlite(erp, "SELECT COUNT(*) FROM SALA UNION ALL SELECT COUNT(*) FROM KDS_RESERVA"));
    }

    /// <summary>
    /// A settings folder for one dry pass with master data on; the environment names both databases.
    /// </summary>
    private static (string Folder, Dictionary<string, string> Environment) DryRunOnceSettings(string erp, string pos)
    {
        // The file holds what every run shares, while the connection strings, which depend on each
        // test's database paths, go in the environment, where callers also switch
        // SyncAgent__DryRun to false for real runs.
        var folder = NewFolder();
        File.WriteAllText(Path.Combine(folder, "appsettings.json"),
            $$"""{ "SyncAgent": { "CompanyId": "{{CompanyId}}", "DryRun": true, "RunOnce": true, "EnableMasterDataSync": true, "Databases": { "Erp": { "Provider": "Odbc" } } } }""");
        return (folder, new Dictionary<string, string>
        {
            ["SyncAgent__Databases__PosWeb__ConnectionString"] = pos,
            ["SyncAgent__Databases__Erp__ConnectionString"] = ErpConnectionString(erp)
        });
    }
}
