/*
 * Lists the companies in an Access catalog database located through an ODBC DSN, and the fiscal
 * units inside a chosen company's ERP database. LoadCompanies resolves the catalog with
 * ResolveCatalogPath and returns its rows as CompanyCatalogEntry records; each entry works out its
 * ERP file on demand through ResolveDatabasePath, which LoadFiscalUnits then opens. Both queries
 * go through OpenReadOnly and the null-tolerant ReadString and ReadInt helpers, and path
 * resolution maps drive letters to their recorded network shares through the current user's
 * registry.
 */
using Microsoft.Win32;
using System.Data.Common;
using System.Data.Odbc;
using System.Globalization;

namespace Zenvitor.SyncAgent.Tray;

internal sealed record CompanyCatalogEntry(int Id, string Name, string TaxId, string DatabaseFolder, string DatabaseName)
{
    /// <summary>
    /// Recomputed on every access, so it reads the file system and registry each time and follows
    /// changes to drive mappings.
    /// </summary>
    public string DatabasePath => CompanyCatalogService.ResolveDatabasePath(DatabaseFolder, DatabaseName);

    public override string ToString() => $"{Id.ToString(CultureInfo.InvariantCulture)} — {Name}";
}

internal sealed record FiscalUnitEntry(int Id, string Name, string TaxId)
{
    /// <summary>
    /// Example: TaxId " 123456789 " and Id 3 give 123456789-3.
    /// </summary>
    public string CompanyId => $"{TaxId.Trim()}-{Id.ToString(CultureInfo.InvariantCulture)}";

    public override string ToString() => $"{Id.ToString(CultureInfo.InvariantCulture)} — {Name} — NIF {TaxId}";
}

internal sealed class CompanyCatalogSnapshot
{
    public string CatalogPath { get; init; } = string.Empty;

    public IReadOnlyList<CompanyCatalogEntry> Companies { get; init; } = Array.Empty<CompanyCatalogEntry>();
}

internal static class CompanyCatalogService
{
    private const string DefaultCatalog = "ZenvitorEmpresas";

    /// <summary>
    /// Rows come back sorted by company name then ID; a negative ID or a blank name or database
    /// name drops the row, while a null ID reads as 0 and is kept. A missing DSN or failed
    /// connection throws to the caller.
    /// </summary>
    public static CompanyCatalogSnapshot LoadCompanies()
    {
        var catalogPath = ResolveCatalogPath(DefaultCatalog);
        var companies = new List<CompanyCatalogEntry>();

        using var connection = OpenReadOnly(catalogPath);
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT ID, Empresa, NIF, BaseDadosCaminho, BaseDadosNome FROM Empresas ORDER BY Empresa, ID";
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            var id = ReadInt(reader, "ID");
            var name = ReadString(reader, "Empresa");
            var folder = ReadString(reader, "BaseDadosCaminho");
            var databaseName = ReadString(reader, "BaseDadosNome");
            if (id < 0 || string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(databaseName))
            {
                continue;
            }

            companies.Add(new CompanyCatalogEntry(id, name, ReadString(reader, "NIF"), folder, databaseName));
        }

        return new CompanyCatalogSnapshot { CatalogPath = catalogPath, Companies = companies };
    }

    public static IReadOnlyList<FiscalUnitEntry> LoadFiscalUnits(CompanyCatalogEntry company)
    {
        ArgumentNullException.ThrowIfNull(company);
        // DatabasePath is empty when the database name is blank, which also fails the existence
        // check, so the caller gets FileNotFoundException before any connection attempt.
        var databasePath = company.DatabasePath;
        if (!File.Exists(databasePath))
        {
            throw new FileNotFoundException("A base ERP indicada no catálogo não existe.", databasePath);
        }

        var result = new List<FiscalUnitEntry>();
        using var connection = OpenReadOnly(databasePath);
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT ID, NOME, NIF FROM UNIDADES WHERE ID > 0 AND NIF IS NOT NULL ORDER BY ID";
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            var id = ReadInt(reader, "ID");
            var taxId = ReadString(reader, "NIF");
            // The query already excludes null NIF values, but an empty or blank one passes SQL and
            // is dropped here after ReadString trims it.
            if (id <= 0 || string.IsNullOrWhiteSpace(taxId))
            {
                continue;
            }

            result.Add(new FiscalUnitEntry(id, ReadString(reader, "NOME"), taxId));
        }

        return result;
    }

    /// <summary>
    /// An argument naming an existing file is used directly; otherwise it is taken as a DSN name
    /// under ODBC.INI, user DSNs before system DSNs, read from the 32-bit registry view. A DSN
    /// whose DBQ file does not exist is passed over.
    /// </summary>
    public static string ResolveCatalogPath(string catalogOrPath)
    {
        if (File.Exists(catalogOrPath))
        {
            return Path.GetFullPath(catalogOrPath);
        }

        foreach (var hive in new[] { RegistryHive.CurrentUser, RegistryHive.LocalMachine })
        {
            using var baseKey = RegistryKey.OpenBaseKey(hive, RegistryView.Registry32);
            using var entry = baseKey.OpenSubKey($@"Software\ODBC\ODBC.INI\{catalogOrPath}");
            var path = Convert.ToString(entry?.GetValue("DBQ"), CultureInfo.InvariantCulture)?.Trim() ?? string.Empty;
            if (File.Exists(path))
            {
                return Path.GetFullPath(path);
            }
        }

        throw new FileNotFoundException("Não foi possível localizar o catálogo Empresas.mdb configurado em ZenvitorEmpresas.");
    }

    /// <summary>
    /// Example: folder X:\Dados and name Hotel give X:\Dados\Hotel, rewritten to its network share
    /// if X: is a mapped drive; with no extension, .mdb, .accdb and their upper-case forms are
    /// tried, and if none exists .mdb is appended anyway. A rooted name ignores the folder.
    /// </summary>
    public static string ResolveDatabasePath(string folder, string databaseName)
    {
        var database = (databaseName ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(database))
        {
            return string.Empty;
        }

        var candidate = Path.IsPathRooted(database)
            ? database
            : Path.Combine((folder ?? string.Empty).Trim(), database);
        candidate = NormalizeMappedDrivePath(candidate);

        if (File.Exists(candidate))
        {
            return Path.GetFullPath(candidate);
        }

        if (string.IsNullOrWhiteSpace(Path.GetExtension(candidate)))
        {
            foreach (var extension in new[] { ".mdb", ".accdb", ".MDB", ".ACCDB" })
            {
                if (File.Exists(candidate + extension))
                {
                    return Path.GetFullPath(candidate + extension);
                }
            }

            candidate += ".mdb";
        }

        return Path.GetFullPath(candidate);
    }

    /// <summary>
    /// True for UNC paths and for drive-letter paths whose drive has a RemotePath beginning with
    /// two backslashes.
    /// </summary>
    public static bool IsNetworkPath(string path) =>
        !string.IsNullOrWhiteSpace(path) &&
        NormalizeMappedDrivePath(path).StartsWith(@"\\", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Only drive-letter roots are looked up in HKCU\Network; the remainder loses its leading
    /// separators because Path.Combine discards its first argument when the second is rooted.
    /// </summary>
    private static string NormalizeMappedDrivePath(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return string.Empty;
        }

        var fullPath = Path.GetFullPath(path);
        var root = Path.GetPathRoot(fullPath) ?? string.Empty;
        if (root.Length >= 2 && root[1] == ':')
        {
            var driveLetter = char.ToUpperInvariant(root[0]).ToString();
            using var network = Registry.CurrentUser.OpenSubKey($@"Network\{driveLetter}");
            var remotePath = Convert.ToString(network?.GetValue("RemotePath"), CultureInfo.InvariantCulture)?.Trim() ?? string.Empty;
            if (remotePath.StartsWith(@"\\", StringComparison.OrdinalIgnoreCase))
            {
                var remainder = fullPath[root.Length..].TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                return Path.GetFullPath(Path.Combine(remotePath, remainder));
            }
        }

        return fullPath;
    }

    private static OdbcConnection OpenReadOnly(string databasePath)
    {
        // Same driver choice as the settings manager: .mdb paths use the older driver name,
        // everything else the combined one.
        var driver = databasePath.EndsWith(".mdb", StringComparison.OrdinalIgnoreCase)
            ? "Microsoft Access Driver (*.mdb)"
            : "Microsoft Access Driver (*.mdb, *.accdb)";
        var builder = new OdbcConnectionStringBuilder
        {
            Driver = driver,
            ["Dbq"] = databasePath,
            ["ReadOnly"] = 1
        };
        // Open throws on a bad path or missing driver; the caller owns the open connection and
        // disposes it.
        var connection = new OdbcConnection(builder.ConnectionString);
        connection.Open();
        return connection;
    }

    /// <summary>
    /// GetOrdinal throws if the column is absent; DBNull gives an empty string, and other values
    /// are converted with invariant culture and trimmed.
    /// </summary>
    private static string ReadString(DbDataReader reader, string column)
    {
        var index = reader.GetOrdinal(column);
        return reader.IsDBNull(index)
            ? string.Empty
            : Convert.ToString(reader.GetValue(index), CultureInfo.InvariantCulture)?.Trim() ?? string.Empty;
    }

    /// <summary>
    /// DBNull gives 0, which LoadFiscalUnits rejects but LoadCompanies keeps.
    /// </summary>
    private static int ReadInt(DbDataReader reader, string column)
    {
        var index = reader.GetOrdinal(column);
        return reader.IsDBNull(index)
            ? 0
            : Convert.ToInt32(reader.GetValue(index), CultureInfo.InvariantCulture);
    }
}
