/*
 * Checks that the tray settings manager maps appsettings.json to a settings object and back
 * without losing keys it does not edit. One test saves changed values and reloads them; the other
 * shows that a rejected save leaves the file exactly as it was, and that loading a missing file
 * throws.
 */
namespace Zenvitor.SyncAgent.Tray.Tests;

public sealed class AppSettingsManagerTests
{
    /// <summary>
    /// The sample mixes keys the manager edits, keys it must keep, secret values, and a hotel table
    /// list whose third entry is a bare number instead of an object.
    /// </summary>
    private const string Existing = """
        {
          "Custom": { "Keep": 7 },
          "SyncAgent": {
            "RunProductImageFtpSyncInCycle": true,
            "Databases": { "PosWeb": { "ConnectionString": "Server=pos;Password=secret" } },
            "ProductImageFtpSync": { "Host": "ftp.example", "Username": "u", "Password": "p", "Port": 2121 },
            "HotelSync": { "Tables": [ { "Name": "Quartos", "Enabled": true }, { "Name": "Hospedes", "Enabled": true }, 5 ] }
          }
        }
        """;

    [Fact]
    public void SaveWritesTheChosenValuesBlanksSecretsAndKeepsOtherKeys()
    {
        var path = Path.Combine(TrayFixture.NewFolder(), "appsettings.json");
        File.WriteAllText(path, Existing);
        var manager = new AppSettingsManager(path);
        var settings = manager.Load();
        // The file does not set DryRun, so loading defaults it to true.
        Assert.True(settings.DryRun);
        // The numeric list entry is dropped on load, leaving the two named tables.
        Assert.Equal(new[] { "Quartos", "Hospedes" }, settings.HotelTables.Select(table => table.Name));

        // The padded company id is read back trimmed.
        settings.CompanyId = " 500123456-2 ";
        settings.ErpDatabasePath = "/dados/erp.accdb";
        settings.DryRun = false;
        settings.HotelTables = new List<HotelTableSyncSetting>
        {
            new() { Name = "quartos", Enabled = false },
            new() { Name = "Novo", Enabled = true }
        };
        manager.Save(settings);

        var text = File.ReadAllText(path);
        // Saving blanks the connection password and the FTP host and credentials, keeps the port,
        // and turns RunProductImageFtpSyncInCycle off.
        Assert.DoesNotContain("secret", text);
        Assert.DoesNotContain("ftp.example", text);
        Assert.Contains("\"Keep\": 7", text);
        Assert.Contains("\"Port\": 2121", text);
        Assert.Contains("\"RunProductImageFtpSyncInCycle\": false", text);
        // The ERP path is saved inside an Access ODBC connection string and parsed back into the
        // bare path on load.
        Assert.Contains("Driver={Microsoft Access Driver (*.mdb, *.accdb)};Dbq=/dados/erp.accdb;", text);
        var read = manager.Load();
        Assert.Equal("500123456-2", read.CompanyId);
        Assert.Equal("/dados/erp.accdb", read.ErpDatabasePath);
        Assert.False(read.DryRun);
        Assert.Equal(new[] { false, true }, read.HotelTables.Select(table => table.Enabled));
    }

    [Fact]
    public void RejectedSaveLeavesTheFileUntouched()
    {
        var path = Path.Combine(TrayFixture.NewFolder(), "appsettings.json");
        File.WriteAllText(path, Existing);
        var manager = new AppSettingsManager(path);
        var settings = manager.Load();
        // Turning on PosCatalogEnabled is what makes this Save throw.
        settings.PosCatalogEnabled = true;

        Assert.Throws<InvalidOperationException>(() => manager.Save(settings));
        Assert.Equal(Existing, File.ReadAllText(path));
        Assert.Throws<FileNotFoundException>(() => new AppSettingsManager(path + ".none").Load());
    }
}
