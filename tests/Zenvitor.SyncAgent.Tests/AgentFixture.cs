/*
 * Sets up what the integration tests run against. An ERP file is built by piping a schema script
 * and insert statements into sqlite3, and a new MySQL database is loaded with the agent's POS web
 * schema. Options or a child agent process are then pointed at both. Every folder and database
 * name carries a new GUID, so runs never share data, and the assembly attribute below makes the
 * tests run one at a time. RepositoryRoot is resolved on first use of the class, and every schema
 * path is taken relative to it.
 */
using System.Diagnostics;
using Microsoft.Extensions.Options;
using MySqlConnector;
using Zenvitor.SyncAgent.Configuration;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Zenvitor.SyncAgent.Tests;

/// <summary>
/// A stand-in ERP file made with sqlite3 from stubs/erp/erp.sql, a fresh POS web database on the
/// server named by SyncAgent__Databases__PosWeb__ConnectionString, and the built agent as a process.
/// </summary>
internal static class AgentFixture
{
    /// <summary>
    /// The literal company_id values in PosPending and the names the tests expect, such as
    /// 500123456-1-CAF.png, repeat this value, so they must change together.
    /// </summary>
    public const string CompanyId = "500123456-1";
    /// <summary>
    /// Set by the static initializer, so if FindRoot throws, every member of this class fails with
    /// a TypeInitializationException.
    /// </summary>
    public static readonly string RepositoryRoot = FindRoot();

    // Two categories (one a child), two rooms, three tables, three products with destinations, two
    // modifiers and two reservations.
    public const string ErpData = """
        INSERT INTO FAMILIA (ID, NOME, DESCRICAO, PAI_ID, ORDEM, ACTIVO) VALUES (1, 'Bebidas', 'Todas', NULL, 1, 1), (2, 'Cervejas', NULL, 1, 2, 1);
        INSERT INTO SALA (ID, CODIGO, NOME, DESCRICAO, ORDEM, ACTIVO) VALUES (1, 'S1', 'Sala', '', 1, 1), (2, 'S2', 'Esplanada', 'Exterior', 2, 1);
        INSERT INTO MESA (ID, SALA_ID, CODIGO, NOME, LUGARES, ORDEM, ACTIVO) VALUES (1, 1, 'M1', 'Mesa 1', 4, 1, 1), (2, 1, 'M2', 'Mesa 2', 2, 2, 1), (3, 2, 'E1', 'Esplanada 1', 6, 3, 1);
        INSERT INTO ARTIGO (ID, CODIGO, NOME, DESCRICAO, FAMILIA_ID, PRECO, TAXA_IVA, STOCK, ACTIVO) VALUES (1, 'CAF', 'Café', '', 1, 0.7, 23, 100, 1), (2, 'IMP', 'Imperial', '', 2, 1.5, 23, 50, 1), (3, 'BIT', 'Bitoque', '', NULL, 9.5, 13, 0, 1);
        INSERT INTO ARTIGO_DESTINO VALUES (1, 'BAR'), (2, 'BAR'), (3, 'COZINHA');
        INSERT INTO ARTIGO_MODIFICADOR (ID, ARTIGO_PAI, ARTIGO, DESCRICAO, QUANTIDADE, PRECO, TAXA_IVA) VALUES (1, 'BIT', 'CAF', 'Café no fim', 1, 0.5, 23), (2, 'BIT', 'IMP', 'Com imperial', 1, 1.2, 23);
        INSERT INTO RESERVA (ID, MESA_ID, NOME_CLIENTE, DATA_HORA, PESSOAS, ESTADO) VALUES (1, 1, 'Ana Silva', '2026-12-24 20:00:00', 4, 'CONFIRMED'), (2, 3, 'Rui Costa', '2026-12-25 13:00:00', 0, 'PENDING');
        """;

    // One room, one table and one reservation created at the POS and pending.
    public const string PosPending = """
        INSERT INTO salas (company_id, codigo, nome, ordem, ativo, sync_state) VALUES ('500123456-1', 'TER', 'Terraço', 3, 1, 'PENDING');
        INSERT INTO mesas (company_id, sala_id, codigo, nome, lugares, ordem, ativo, sync_state) VALUES ('500123456-1', LAST_INSERT_ID(), 'T1', 'Terraço 1', 2, 1, 1, 'PENDING');
        INSERT INTO reservas (company_id, estado, data_hora, pessoas, cliente_nome, mesa_id, sync_state) VALUES ('500123456-1', 'CONFIRMED', '2026-12-31 21:00:00', 2, 'Marta Sousa', LAST_INSERT_ID(), 'PENDING');
        """;

    public static string NewFolder()
    {
        var folder = Path.Combine(Path.GetTempPath(), "zenvitor-agent-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    /// <summary>
    /// The schema script and the inserts form one sqlite3 input, so inserts must target that
    /// schema's tables. An empty string gives empty tables, and another schema name such as
    /// catalog.sql gives a different table set.
    /// </summary>
    public static string CreateErp(string inserts, string schema = "erp.sql")
    {
        var path = Path.Combine(NewFolder(), "erp.mdb");
        Sqlite(path, File.ReadAllText(Path.Combine(RepositoryRoot, "stubs", "erp", schema)) + inserts);
        return path;
    }

    /// <summary>
    /// The doubled braces produce single ones: path /tmp/x/erp.mdb gives Driver={Microsoft Access
    /// Driver (*.mdb)};Dbq=/tmp/x/erp.mdb;.
    /// </summary>
    public static string ErpConnectionString(string path) => $"Driver={{Microsoft Access Driver (*.mdb)}};Dbq={path};";

    /// <summary>
    /// Runs SQL on a stand-in ERP file and returns what sqlite3 prints, rows as lines, columns by '|'.
    /// </summary>
    public static string Sqlite(string path, string sql)
    {
        // The SQL goes in on standard input, and standard error is appended to the output, so a
        // non-zero exit shows sqlite3's message as the assertion text.
        var (exitCode, output) = Run("sqlite3", new[] { path }, sql, null);
        Assert.True(exitCode == 0, output);
        // Trim drops the final newline, so a one-value query like SELECT COUNT(*) compares
        // directly with "0".
        return output.Trim();
    }

    public static async Task<string> CreatePosDatabaseAsync(string inserts = "")
    {
        var server = Environment.GetEnvironmentVariable("SyncAgent__Databases__PosWeb__ConnectionString")
            ?? throw new InvalidOperationException("Set SyncAgent__Databases__PosWeb__ConnectionString to a MySQL server for the tests.");
        // The database is cleared for the CREATE statement because it doesn't exist yet.
        var builder = new MySqlConnectionStringBuilder(server) { Database = string.Empty };
        // "zenvitor_test_" plus 12 hex digits of a GUID, which is why the name can go into the SQL
        // unquoted.
        var name = "zenvitor_test_" + Guid.NewGuid().ToString("N")[..12];
        await PosAsync(builder.ConnectionString, $"CREATE DATABASE {name}");
        builder.Database = name;
        // The agent's posweb.sql and the extra inserts run as one multi-statement batch on the new
        // database, and the returned string names that database.
        await PosAsync(builder.ConnectionString, File.ReadAllText(Path.Combine(RepositoryRoot, "Zenvitor.SyncAgent", "sql", "posweb.sql")) + inserts);
        return builder.ConnectionString;
    }

    /// <summary>
    /// Runs SQL on the POS database and returns the first column of every row, joined by '|'.
    /// </summary>
    public static async Task<string> PosAsync(string connectionString, string sql)
    {
        await using var connection = new MySqlConnection(connectionString);
        await connection.OpenAsync();
        await using var command = new MySqlCommand(sql, connection);
        await using var reader = await command.ExecuteReaderAsync();
        var values = new List<string>();
        // Walking every result set lets a multi-statement batch run to its end, and statements
        // without rows add nothing. Only the first column is kept, so two rows BAR and COZINHA
        // give "BAR|COZINHA".
        do
        {
            while (await reader.ReadAsync())
                values.Add(Convert.ToString(reader.GetValue(0), System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty);
        } while (await reader.NextResultAsync());
        return string.Join("|", values);
    }

    public static IOptions<SyncAgentOptions> Options(string erpPath, string posConnectionString, bool dryRun = false) =>
        Microsoft.Extensions.Options.Options.Create(new SyncAgentOptions
        {
            CompanyId = CompanyId,
            DryRun = dryRun,
            Databases = new DatabasesOptions
            {
                Erp = new DatabaseOptions { Provider = "Odbc", ConnectionString = ErpConnectionString(erpPath) },
                PosWeb = new DatabaseOptions { Provider = "MySql", ConnectionString = posConnectionString }
            }
        });

    /// <summary>
    /// Starts the built agent on a settings folder as the wizard's service does; the environment
    /// adds what the wizard never stores.
    /// </summary>
    public static (int ExitCode, string Output) RunAgent(string settingsFolder, IDictionary<string, string> environment)
    {
        // The agent assembly is expected beside the test binaries; --contentRoot points it at the
        // folder holding the appsettings.json the test wrote.
        var agent = Path.Combine(AppContext.BaseDirectory, "Zenvitor.SyncAgent.dll");
        return Run("dotnet", new[] { agent, "--contentRoot", settingsFolder }, null, environment);
    }

    private static (int ExitCode, string Output) Run(string program, string[] arguments, string? input, IDictionary<string, string>? environment)
    {
        // The child starts with this process's environment, which the given entries extend or
        // override.
        var startInfo = new ProcessStartInfo(program) { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var argument in arguments)
            startInfo.ArgumentList.Add(argument);
        foreach (var (key, value) in environment ?? new Dictionary<string, string>())
            startInfo.Environment[key] = value;
        using var process = Process.Start(startInfo)!;
        process.StandardInput.Write(input ?? string.Empty);
        // Closing standard input ends the SQL that sqlite3 reads, so it can exit.
        process.StandardInput.Close();
        // Standard error is drained asynchronously while standard output is read, so a child
        // filling one pipe can't stall the read of the other.
        var error = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEnd();
        // A process still running two minutes after its output ends fails the test with that
        // output.
        Assert.True(process.WaitForExit(120_000), "timed out: " + output);
        return (process.ExitCode, output + error.Result);
    }

    private static string FindRoot()
    {
        var folder = new DirectoryInfo(AppContext.BaseDirectory);
        // Climbs from the test binaries' folder to the first folder holding stubs/erp/erp.sql, and
        // throws if none is found before the file system root.
        while (folder is not null && !File.Exists(Path.Combine(folder.FullName, "stubs", "erp", "erp.sql")))
            folder = folder.Parent;
        return folder?.FullName ?? throw new InvalidOperationException("Repository root not found.");
    }
}
