namespace Zenvitor.SyncAgent.Tray;

/// <summary>
/// The POS web connection string never lives in appsettings.json; it comes from the machine's
/// environment, the same variable the sync agent's configuration reads.
/// </summary>
internal static class ProtectedSyncDefaults
{
    public static string BuildPosWebConnectionString()
    {
        return Environment.GetEnvironmentVariable("SyncAgent__Databases__PosWeb__ConnectionString") ?? string.Empty;
    }
}
