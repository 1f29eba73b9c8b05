namespace Zenvitor.SyncAgent.Configuration;

/// <summary>
/// The SyncAgent section of the company's appsettings.json; environment variables such as
/// SyncAgent__Databases__PosWeb__ConnectionString override it, since the wizard stores no secrets.
/// </summary>
public sealed class SyncAgentOptions
{
    public const string SectionName = "SyncAgent";

    public string CompanyId { get; set; } = string.Empty;
    // Safe by default: a file without the key counts what it would do and writes nothing.
    public bool DryRun { get; set; } = true;
    public bool RunOnce { get; set; }
    public int IntervalSeconds { get; set; } = 60;
    public bool EnableErpToPos { get; set; } = true;
    public bool EnablePosToErp { get; set; } = true;
    public bool EnableMasterDataSync { get; set; }
    public bool EnableReservationSync { get; set; } = true;
    public bool RunProductImageFtpSyncInCycle { get; set; }
    public DatabasesOptions Databases { get; set; } = new();
    public ProductImageFtpSyncOptions ProductImageFtpSync { get; set; } = new();
    public PosCatalogOptions PosCatalog { get; set; } = new();
}

public sealed class DatabasesOptions
{
    public DatabaseOptions Erp { get; set; } = new();
    public DatabaseOptions PosWeb { get; set; } = new();
}

public sealed class DatabaseOptions
{
    public string Provider { get; set; } = string.Empty;
    public string ConnectionString { get; set; } = string.Empty;
}

public sealed class ProductImageFtpSyncOptions
{
    public bool Enabled { get; set; }
    public string Host { get; set; } = string.Empty;
    public int Port { get; set; } = 21;
    public string Username { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
    public string RemoteDirectory { get; set; } = string.Empty;
    public string RemoteFileNamePattern { get; set; } = string.Empty;
    public string PublicBaseUrl { get; set; } = string.Empty;
    public string LocalDirectory { get; set; } = string.Empty;
    public string[] Extensions { get; set; } = Array.Empty<string>();
    public bool IncludeSubdirectories { get; set; }
    public string CacheFilePath { get; set; } = string.Empty;
    public bool ForceUpload { get; set; }
    public int MaxFilesPerRun { get; set; } = 100;
    public bool UpdateProductImageField { get; set; }
    public bool ConvertToPng { get; set; }
}

public sealed class PosCatalogOptions
{
    public bool Enabled { get; set; }
    public string Directory { get; set; } = string.Empty;
    public int IntervalSeconds { get; set; } = 30;
}
