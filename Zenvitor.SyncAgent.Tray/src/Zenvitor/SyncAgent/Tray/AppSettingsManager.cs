/*
 * Reads and writes the sync agent's JSON settings file, mapping its nested SyncAgent sections (ERP
 * database, product image FTP sync, hotel sync, POS catalog) onto a flat SyncTraySettings object.
 * Load and Save each re-read the file through LoadRoot and walk the same section path with
 * GetObject, so no parsed tree is kept between calls. Save edits that fresh tree in place, which
 * keeps keys it does not manage, then writes the whole document back indented. The ERP database is
 * stored as an Access ODBC connection string that is built on save and reduced back to its Dbq
 * path on load.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Zenvitor.SyncAgent.Tray;

internal sealed class AppSettingsManager
{
    private readonly string _settingsPath;

    public string SettingsPath => _settingsPath;

    /// <summary>
    /// The status file sits beside the settings file; GetDirectoryName returns null for a root
    /// path, and then the application's base directory is used instead.
    /// </summary>
    public string StatusPath =>
        Path.Combine(Path.GetDirectoryName(_settingsPath) ?? AppContext.BaseDirectory, "sync-status.json");

    public AppSettingsManager(string settingsPath)
    {
        _settingsPath = settingsPath;
    }

    /// <summary>
    /// Missing sections are created by GetObject only in the in-memory tree, which is discarded, so
    /// loading never changes the file. Absent keys take the per-call defaults, for example DryRun
    /// true and AllowWrites false; a key present with the wrong JSON type makes GetValue throw
    /// rather than fall back.
    /// </summary>
    public SyncTraySettings Load()
    {
        var root = LoadRoot();
        var syncAgent = GetObject(root, "SyncAgent");
        var databases = GetObject(syncAgent, "Databases");
        var erp = GetObject(databases, "Erp");
        var productImageSync = GetObject(syncAgent, "ProductImageFtpSync");
        var hotelSync = GetObject(syncAgent, "HotelSync");
        var posCatalog = GetObject(syncAgent, "PosCatalog");

        return new SyncTraySettings
        {
            CompanyId = ReadString(syncAgent, "CompanyId"),
            ErpDatabasePath = ExtractDbq(ReadString(erp, "ConnectionString")),
            ProductImageDirectory = ReadString(productImageSync, "LocalDirectory"),
            PosCatalogEnabled = ReadBoolean(posCatalog, "Enabled", false),
            PosCatalogDirectory = ReadString(posCatalog, "Directory"),
            PosCatalogIntervalSeconds = posCatalog["IntervalSeconds"]?.GetValue<int>() ?? 30,
            DryRun = ReadBoolean(syncAgent, "DryRun", true),
            AllowWrites = ReadBoolean(syncAgent, "AllowWrites", false),
            EnableErpToPos = ReadBoolean(syncAgent, "EnableErpToPos", true),
            EnablePosToErp = ReadBoolean(syncAgent, "EnablePosToErp", true),
            EnableMasterDataSync = ReadBoolean(syncAgent, "EnableMasterDataSync", false),
            EnableKitchenTicketSync = ReadBoolean(syncAgent, "EnableKitchenTicketSync", true),
            EnableReservationSync = ReadBoolean(syncAgent, "EnableReservationSync", true),
            MirrorKitchenTicketStatusToErp = ReadBoolean(syncAgent, "MirrorKitchenTicketStatusToErp", false),
            ProductImageSyncEnabled = ReadBoolean(productImageSync, "Enabled", true),
            ProductImageReplaceExisting = ReadBoolean(productImageSync, "ForceUpload", false),
            EnableHotelSync = ReadBoolean(syncAgent, "EnableHotelSync", true),
            HotelSyncEnabled = ReadBoolean(hotelSync, "Enabled", true),
            HotelTables = ReadHotelTables(hotelSync)
        };
    }

    /// <summary>
    /// Starts from a fresh read of the file rather than from the last Load, so values changed on
    /// disk since then in unmanaged keys survive. The check below runs before any key is set, so a
    /// rejected POS catalog selection throws with the file untouched.
    /// </summary>
    public void Save(SyncTraySettings settings)
    {
        var root = LoadRoot();
        var syncAgent = GetObject(root, "SyncAgent");
        var databases = GetObject(syncAgent, "Databases");
        var erp = GetObject(databases, "Erp");
        var productImageSync = GetObject(syncAgent, "ProductImageFtpSync");
        var hotelSync = GetObject(syncAgent, "HotelSync");
        var posCatalog = GetObject(syncAgent, "PosCatalog");

        if (settings.PosCatalogEnabled && string.IsNullOrWhiteSpace(settings.PosCatalogDirectory))
        {
            throw new InvalidOperationException("Seleccione a pasta de dados do catálogo POS.");
        }

        posCatalog["Enabled"] = settings.PosCatalogEnabled;
        posCatalog["Directory"] = settings.PosCatalogDirectory.Trim();
        // Example: 5 is stored as 10 and 7200 as 3600.
        posCatalog["IntervalSeconds"] = Math.Clamp(settings.PosCatalogIntervalSeconds, 10, 3600);

        syncAgent["CompanyId"] = settings.CompanyId.Trim();
        syncAgent["DryRun"] = settings.DryRun;
        syncAgent["AllowWrites"] = settings.AllowWrites;
        syncAgent["EnableErpToPos"] = settings.EnableErpToPos;
        syncAgent["EnablePosToErp"] = settings.EnablePosToErp;
        syncAgent["EnableMasterDataSync"] = settings.EnableMasterDataSync;
        syncAgent["EnableKitchenTicketSync"] = settings.EnableKitchenTicketSync;
        syncAgent["EnableReservationSync"] = settings.EnableReservationSync;
        syncAgent["MirrorKitchenTicketStatusToErp"] = settings.MirrorKitchenTicketStatusToErp;
        syncAgent["EnableHotelSync"] = settings.EnableHotelSync;

        hotelSync["Enabled"] = settings.HotelSyncEnabled;
        SaveHotelTables(hotelSync, settings.HotelTables);

        // These run on every save whatever the settings hold: the cycle flag is forced off and
        // ScrubProtectedWebSettings blanks the web connection strings and FTP values.
        syncAgent["RunProductImageFtpSyncInCycle"] = false;
        ScrubProtectedWebSettings(syncAgent);

        productImageSync["Enabled"] = settings.ProductImageSyncEnabled;
        productImageSync["LocalDirectory"] = settings.ProductImageDirectory.Trim();
        productImageSync["ForceUpload"] = settings.ProductImageReplaceExisting;

        erp["Provider"] = "Odbc";
        // A blank path stores an empty connection string rather than a driver with an empty Dbq,
        // and Load reads that back as an empty path.
        erp["ConnectionString"] = string.IsNullOrWhiteSpace(settings.ErpDatabasePath)
            ? string.Empty
            : BuildAccessOdbcConnection(settings.ErpDatabasePath.Trim());

        var json = root.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
        File.WriteAllText(_settingsPath, json);
    }

    public string BuildPosConnectionStringForTest()
    {
        return ProtectedSyncDefaults.BuildPosWebConnectionString();
    }


    private JsonObject LoadRoot()
    {
        if (!File.Exists(_settingsPath))
        {
            throw new FileNotFoundException("Não foi possível encontrar o appsettings.json do sincronizador.", _settingsPath);
        }

        // Parse returns null for the JSON literal null, which leads to the exception below;
        // AsObject throws if the root is an array or plain value.
        return JsonNode.Parse(File.ReadAllText(_settingsPath))?.AsObject()
            ?? throw new InvalidOperationException("O appsettings.json está vazio ou inválido.");
    }

    /// <summary>
    /// A key that is missing or holds a non-object value gets a new empty object attached, so a
    /// non-object value is replaced and Save would write the object in its place.
    /// </summary>
    private static JsonObject GetObject(JsonObject parent, string name)
    {
        if (parent[name] is JsonObject existing)
        {
            return existing;
        }

        var child = new JsonObject();
        parent[name] = child;
        return child;
    }

    private static string ReadString(JsonObject parent, string name)
    {
        return parent[name]?.GetValue<string>() ?? string.Empty;
    }

    private static bool ReadBoolean(JsonObject parent, string name, bool defaultValue)
    {
        return parent[name]?.GetValue<bool>() ?? defaultValue;
    }

    /// <summary>
    /// Entries that are not objects or have a blank Name are skipped; Enabled defaults to true per
    /// table, and file order is kept.
    /// </summary>
    private static List<HotelTableSyncSetting> ReadHotelTables(JsonObject hotelSync)
    {
        var settings = new List<HotelTableSyncSetting>();
        if (hotelSync["Tables"] is not JsonArray tables)
        {
            return settings;
        }

        foreach (var node in tables)
        {
            if (node is not JsonObject table)
            {
                continue;
            }

            var name = ReadString(table, "Name");
            if (string.IsNullOrWhiteSpace(name))
            {
                continue;
            }

            settings.Add(new HotelTableSyncSetting
            {
                Name = name,
                Enabled = ReadBoolean(table, "Enabled", true)
            });
        }

        return settings;
    }

    /// <summary>
    /// Copies Enabled flags by case-insensitive name onto the table objects already in the file;
    /// names not in the array are ignored, and without an array nothing is saved. Two settings
    /// whose names differ only by case make ToDictionary throw.
    /// </summary>
    private static void SaveHotelTables(JsonObject hotelSync, IReadOnlyList<HotelTableSyncSetting> settings)
    {
        if (hotelSync["Tables"] is not JsonArray tables)
        {
            return;
        }

        var enabledByTable = settings
            .Where(table => !string.IsNullOrWhiteSpace(table.Name))
            .ToDictionary(table => table.Name, table => table.Enabled, StringComparer.OrdinalIgnoreCase);

        foreach (var node in tables)
        {
            if (node is not JsonObject table)
            {
                continue;
            }

            var name = ReadString(table, "Name");
            if (enabledByTable.TryGetValue(name, out var enabled))
            {
                table["Enabled"] = enabled;
            }
        }
    }

    /// <summary>
    /// Paths ending in .mdb get the older driver name, anything else the combined one; the tripled
    /// braces emit literal braces, giving Driver={Microsoft Access Driver
    /// (*.mdb)};Dbq=C:\Dados\erp.mdb; which ExtractDbq reads back.
    /// </summary>
    private static string BuildAccessOdbcConnection(string dbPath)
    {
        var driver = dbPath.EndsWith(".mdb", StringComparison.OrdinalIgnoreCase)
            ? "Microsoft Access Driver (*.mdb)"
            : "Microsoft Access Driver (*.mdb, *.accdb)";

        return $"Driver={{{driver}}};Dbq={dbPath};";
    }

    /// <summary>
    /// Sets the POS and hotel web providers to MySql with empty connection strings and clears the
    /// FTP host, credentials, remote directory and public URL, creating any missing section.
    /// </summary>
    private static void ScrubProtectedWebSettings(JsonObject syncAgent)
    {
        var databases = GetObject(syncAgent, "Databases");
        var posWeb = GetObject(databases, "PosWeb");
        posWeb["Provider"] = "MySql";
        posWeb["ConnectionString"] = string.Empty;

        var hotelWeb = GetObject(databases, "HotelWeb");
        hotelWeb["Provider"] = "MySql";
        hotelWeb["ConnectionString"] = string.Empty;

        var productImageSync = GetObject(syncAgent, "ProductImageFtpSync");
        productImageSync["Host"] = string.Empty;
        productImageSync["Username"] = string.Empty;
        productImageSync["Password"] = string.Empty;
        productImageSync["RemoteDirectory"] = string.Empty;
        productImageSync["PublicBaseUrl"] = string.Empty;
    }

    /// <summary>
    /// Returns the trimmed value of the first part whose key is Dbq in any case; for
    /// Driver={Microsoft Access Driver (*.mdb)};Dbq=C:\Dados\erp.mdb; that is C:\Dados\erp.mdb.
    /// Parts with no equals sign or an empty key are skipped, and no Dbq gives an empty string.
    /// </summary>
    private static string ExtractDbq(string connectionString)
    {
        if (string.IsNullOrWhiteSpace(connectionString))
        {
            return string.Empty;
        }

        foreach (var part in connectionString.Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            var separatorIndex = part.IndexOf('=');
            if (separatorIndex <= 0)
            {
                continue;
            }

            var key = part[..separatorIndex].Trim();
            if (string.Equals(key, "Dbq", StringComparison.OrdinalIgnoreCase))
            {
                return part[(separatorIndex + 1)..].Trim();
            }
        }

        return string.Empty;
    }
}
