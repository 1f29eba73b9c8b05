namespace Zenvitor.SyncAgent.Tray;

/// <summary>
/// The sync service's settings as the wizard edits them; AppSettingsManager maps each member to its
/// key in appsettings.json.
/// </summary>
internal sealed class SyncTraySettings
{
    public string CompanyId { get; set; } = string.Empty;
    public string ErpDatabasePath { get; set; } = string.Empty;
    public string ProductImageDirectory { get; set; } = string.Empty;
    public bool PosCatalogEnabled { get; set; }
    public string PosCatalogDirectory { get; set; } = string.Empty;
    public int PosCatalogIntervalSeconds { get; set; }
    public bool DryRun { get; set; }
    public bool AllowWrites { get; set; }
    public bool EnableErpToPos { get; set; }
    public bool EnablePosToErp { get; set; }
    public bool EnableMasterDataSync { get; set; }
    public bool EnableKitchenTicketSync { get; set; }
    public bool EnableReservationSync { get; set; }
    public bool MirrorKitchenTicketStatusToErp { get; set; }
    public bool ProductImageSyncEnabled { get; set; }
    public bool ProductImageReplaceExisting { get; set; }
    public bool EnableHotelSync { get; set; }
    public bool HotelSyncEnabled { get; set; }
    public List<HotelTableSyncSetting> HotelTables { get; set; } = new();
}

internal sealed class HotelTableSyncSetting
{
    public string Name { get; set; } = string.Empty;
    public bool Enabled { get; set; }
}
