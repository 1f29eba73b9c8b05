using System.Diagnostics;
using System.Globalization;
using System.Security.Principal;

namespace Zenvitor.SyncAgent.Tray;

/// <summary>
/// What the wizard's last page applies for one catalogue company.
/// </summary>
internal sealed class SyncSetupPlan
{
    public CompanyCatalogEntry Company { get; init; } = null!;
    public FiscalUnitEntry FiscalUnit { get; init; } = null!;
    public string CompanyId { get; init; } = string.Empty;
    public string ProductImageDirectory { get; init; } = string.Empty;
    public bool DryRun { get; init; }
    public bool EnableErpToPos { get; init; }
    public bool EnablePosToErp { get; init; }
    public bool EnableMasterDataSync { get; init; }
    public bool EnableKitchenTicketSync { get; init; }
    public bool EnableReservationSync { get; init; }
    public bool EnableProductImages { get; init; }
    public bool EnableHotelSync { get; init; }
    public bool ConfigureService { get; init; }
    public bool StartService { get; init; }
    public bool UseWindowsServiceAccount { get; init; }
    public string ServiceAccountName { get; init; } = string.Empty;
    public string ServiceAccountPassword { get; init; } = string.Empty;
}

internal sealed class SyncSetupResult
{
    public string SettingsPath { get; init; } = string.Empty;
    public string BackupPath { get; init; } = string.Empty;
    public string ServiceName { get; init; } = string.Empty;
    public string ServiceWarning { get; init; } = string.Empty;
}

/// <summary>
/// Writes one company's settings file and registers its Windows service through sc.exe; other
/// companies' files and services are never touched.
/// </summary>
internal static class SyncSetupService
{
    // sc.exe's error for a name the service manager does not know; matched in its output because
    // exit codes above 255 do not survive outside Windows.
    private const string ServiceDoesNotExist = "FAILED 1060";

    public static bool IsAdministrator
    {
        get
        {
            using var identity = WindowsIdentity.GetCurrent();
            return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
        }
    }

    public static string BuildSettingsPath(int companyId)
    {
        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "Zenvitor",
            "SyncAgent",
            "Empresa" + companyId.ToString(CultureInfo.InvariantCulture),
            "appsettings.json");
    }

    public static SyncSetupResult Apply(SyncSetupPlan plan, string installDirectory)
    {
        ArgumentNullException.ThrowIfNull(plan);
        var settingsPath = BuildSettingsPath(plan.Company.Id);
        var settingsDirectory = Path.GetDirectoryName(settingsPath)!;
        Directory.CreateDirectory(settingsDirectory);

        var backupPath = string.Empty;
        if (File.Exists(settingsPath))
        {
            backupPath = settingsPath + "." + DateTime.Now.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture) + ".bak";
            File.Copy(settingsPath, backupPath, overwrite: true);
        }
        else
        {
            var template = Path.Combine(installDirectory, "appsettings.json");
            if (!File.Exists(template))
            {
                throw new FileNotFoundException("Não foi encontrado o appsettings.json modelo do sincronizador.", template);
            }

            File.Copy(template, settingsPath);
        }

        var manager = new AppSettingsManager(settingsPath);
        var settings = manager.Load();
        settings.CompanyId = plan.CompanyId;
        settings.ErpDatabasePath = plan.Company.DatabasePath;
        settings.ProductImageDirectory = plan.ProductImageDirectory;
        settings.DryRun = plan.DryRun;
        settings.AllowWrites = !plan.DryRun;
        settings.EnableErpToPos = plan.EnableErpToPos;
        settings.EnablePosToErp = plan.EnablePosToErp;
        settings.EnableMasterDataSync = plan.EnableMasterDataSync;
        settings.EnableKitchenTicketSync = plan.EnableKitchenTicketSync;
        settings.EnableReservationSync = plan.EnableReservationSync;
        settings.EnableHotelSync = plan.EnableHotelSync;
        settings.ProductImageSyncEnabled = plan.EnableProductImages;
        manager.Save(settings);
        Validate(settings, manager.Load());

        if (!plan.ConfigureService)
        {
            return new SyncSetupResult { SettingsPath = settingsPath, BackupPath = backupPath };
        }

        var serviceName = "ZenvitorSyncAgent_" + plan.Company.Id.ToString(CultureInfo.InvariantCulture);
        var binPath = Quote(Path.Combine(installDirectory, "Zenvitor.SyncAgent.exe")) + " --contentRoot " + Quote(settingsDirectory);
        var account = plan.UseWindowsServiceAccount
            ? " obj= " + Quote(plan.ServiceAccountName.Trim()) + " password= " + Quote(plan.ServiceAccountPassword)
            : " obj= LocalSystem";
        var verb = RunSc("query " + Quote(serviceName)).Output.Contains(ServiceDoesNotExist) ? "create" : "config";
        var configured = RunSc(verb + " " + Quote(serviceName) + " binPath= " + Quote(binPath) + " start= auto" + account);
        if (configured.ExitCode != 0)
        {
            throw new InvalidOperationException("O Gestor de Serviços recusou o serviço " + serviceName + ": " + configured.Output);
        }

        var warning = string.Empty;
        if (plan.StartService)
        {
            var started = RunSc("start " + Quote(serviceName));
            warning = started.ExitCode == 0 ? string.Empty : started.Output;
        }

        return new SyncSetupResult { SettingsPath = settingsPath, BackupPath = backupPath, ServiceName = serviceName, ServiceWarning = warning };
    }

    /// <summary>
    /// The file read back must hold every value the wizard chose; otherwise the service would run
    /// with something other than what the review page showed.
    /// </summary>
    private static void Validate(SyncTraySettings written, SyncTraySettings read)
    {
        var same = read.CompanyId == written.CompanyId.Trim()
            && read.ErpDatabasePath == written.ErpDatabasePath.Trim()
            && read.ProductImageDirectory == written.ProductImageDirectory.Trim()
            && read.DryRun == written.DryRun
            && read.AllowWrites == written.AllowWrites
            && read.EnableErpToPos == written.EnableErpToPos
            && read.EnablePosToErp == written.EnablePosToErp
            && read.EnableMasterDataSync == written.EnableMasterDataSync
            && read.EnableKitchenTicketSync == written.EnableKitchenTicketSync
            && read.EnableReservationSync == written.EnableReservationSync
            && read.EnableHotelSync == written.EnableHotelSync
            && read.ProductImageSyncEnabled == written.ProductImageSyncEnabled;
        if (!same)
        {
            throw new InvalidOperationException("A configuração gravada não corresponde aos valores escolhidos.");
        }
    }

    private static (int ExitCode, string Output) RunSc(string arguments)
    {
        var startInfo = new ProcessStartInfo("sc.exe", arguments)
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            CreateNoWindow = true
        };
        using var process = Process.Start(startInfo)!;
        var output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output.Trim());
    }

    private static string Quote(string value) => "\"" + value.Replace("\"", "\\\"") + "\"";
}
