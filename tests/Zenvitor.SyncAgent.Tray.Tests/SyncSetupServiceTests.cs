/*
 * Runs the setup that writes a company's agent settings and registers its Windows service, with
 * sc.exe taken from the repository's stubs folder. That sc.exe records each service as a file
 * named after the service in a state folder, which the tests read to check command line, account,
 * start mode and state. Settings are read back through the settings manager. Company ids are
 * random in a high range, so each run gets its own settings folder, and each test deletes that
 * folder at the end.
 */
using System.Reflection;
using System.Windows.Forms;

namespace Zenvitor.SyncAgent.Tray.Tests;

public sealed class SyncSetupServiceTests
{
    /// <summary>
    /// This folder acts as the install folder: it holds the agent exe and the template
    /// appsettings.json.
    /// </summary>
    private static readonly string InstallDirectory = Path.Combine(TrayFixture.RepositoryRoot, "Zenvitor.SyncAgent");

    [Fact]
    public void ApplyWritesTheCompanySettingsThenKeepsABackupAndRegistersTheService()
    {
        var state = TrayFixture.UseServiceManagerStandIn();
        var company = new CompanyCatalogEntry(900000 + new Random().Next(99999), "Restaurante Sol", "500123456", "/dados", "erp.mdb");
        var settingsPath = SyncSetupService.BuildSettingsPath(company.Id);
        try
        {
            // With no earlier settings, the first Apply makes no backup and reports no warning.
            var first = SyncSetupService.Apply(Plan(company, windowsAccount: false), InstallDirectory);

            Assert.Equal(settingsPath, first.SettingsPath);
            Assert.Equal(string.Empty, first.BackupPath);
            Assert.Equal(string.Empty, first.ServiceWarning);
            var settings = new AppSettingsManager(settingsPath).Load();
            // The company id, the ERP path built from the company folder and file, and the plan's
            // switches land in the settings; AllowWrites and POS-to-ERP stay off because the plan
            // does not set them.
            Assert.Equal("500123456-2", settings.CompanyId);
            Assert.Equal("/dados/erp.mdb", settings.ErpDatabasePath);
            Assert.True(settings.DryRun);
            Assert.False(settings.AllowWrites);
            Assert.False(settings.EnablePosToErp);
            Assert.True(settings.EnableMasterDataSync);
            // Image sync stays off even though the plan names an image folder.
            Assert.False(settings.ProductImageSyncEnabled);
            var service = File.ReadAllText(Path.Combine(state, first.ServiceName));
            // The service runs the agent exe with --contentRoot set to the settings folder, so
            // each company's service reads its own settings.
            Assert.Contains("binPath=\"" + Path.Combine(InstallDirectory, "Zenvitor.SyncAgent.exe") + "\" --contentRoot \"" + Path.GetDirectoryName(settingsPath) + "\"", service);
            Assert.Contains("account=LocalSystem", service);
            Assert.Contains("start=auto", service);
            Assert.Contains("state=RUNNING", service);

            var second = SyncSetupService.Apply(Plan(company, windowsAccount: true), InstallDirectory);

            // The backup copies the settings the first Apply wrote, and it equals the new file
            // because both plans give the same values.
            Assert.Equal(File.ReadAllText(settingsPath), File.ReadAllText(second.BackupPath));
            service = File.ReadAllText(Path.Combine(state, second.ServiceName));
            Assert.Contains("account=DOMINIO\\sync", service);
            // The account password must appear neither in the service record nor in the settings
            // file.
            Assert.DoesNotContain("segredo", service);
            Assert.DoesNotContain("segredo", File.ReadAllText(settingsPath));
            // The service was already running: reported, not thrown.
            Assert.Contains("1056", second.ServiceWarning);
        }
        finally
        {
            Directory.Delete(Path.GetDirectoryName(settingsPath)!, recursive: true);
        }
    }

    [Fact]
    public void ApplyWithoutTheAgentTemplateFailsBeforeTouchingTheService()
    {
        var state = TrayFixture.UseServiceManagerStandIn();
        var company = new CompanyCatalogEntry(900000 + new Random().Next(99999), "Bar Lua", "500999888", "/dados", "erp.mdb");

        // An empty folder holds no template, so Apply throws before sc.exe runs and the state
        // folder stays empty.
        Assert.Throws<FileNotFoundException>(() => SyncSetupService.Apply(Plan(company, windowsAccount: false), TrayFixture.NewFolder()));
        Assert.Empty(Directory.GetFiles(state));
        // The settings folder exists even though Apply failed, so it is removed here.
        Directory.Delete(Path.GetDirectoryName(SyncSetupService.BuildSettingsPath(company.Id))!, recursive: true);
    }

    [Fact]
    public void ARetryOnTheReviewPageAfterAFailedApplyAsksForTheClearedPasswordAgain()
    {
        var state = TrayFixture.UseServiceManagerStandIn();
        var company = new CompanyCatalogEntry(900000 + new Random().Next(99999), "Restaurante Sol", "500123456", "/dados", "erp.mdb");
        var install = TrayFixture.NewFolder();
        using var form = new SyncSetupWizardForm(install);
        // Reflection reaches the wizard's private controls and its Apply method, filling the
        // fields a user would have filled by the review page.
        T Field<T>(string name) => (T)typeof(SyncSetupWizardForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(form)!;
        Field<ComboBox>("_companies").Items.Add(company);
        Field<ComboBox>("_companies").SelectedIndex = 0;
        Field<ComboBox>("_units").Items.Add(new FiscalUnitEntry(2, "Filial", "500123456"));
        Field<ComboBox>("_units").SelectedIndex = 0;
        Field<RadioButton>("_windowsAccount").Checked = true;
        Field<TextBox>("_serviceAccount").Text = "DOMINIO\\sync";
        Field<TextBox>("_servicePassword").Text = "segredo";
        // Invoke wraps whatever Apply throws in a TargetInvocationException, which is why the
        // assertions unwrap InnerException.
        void Apply() => typeof(SyncSetupWizardForm).GetMethod("Apply", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(form, null);
        // A successful Apply shows a message box; this closes it so that the test fails instead of hanging.
        using var closer = new System.Windows.Forms.Timer { Interval = 1000, Enabled = true };
        // Every open form except the wizard is closed.
        closer.Tick += (_, _) => Application.OpenForms.Cast<Form>().Where(open => open != form).ToList().ForEach(open => open.Close());
        try
        {
            // The install folder has no template yet, so the first Apply fails and clears the password.
            Assert.IsType<FileNotFoundException>(Assert.Throws<TargetInvocationException>(Apply).InnerException);
            // With the template copied in, the retry gets past the template check.
            File.Copy(Path.Combine(InstallDirectory, "appsettings.json"), Path.Combine(install, "appsettings.json"));

            // The retry now fails on the password that the first failure cleared, and sc.exe is
            // never run.
            var retry = Assert.Throws<TargetInvocationException>(Apply).InnerException;

            Assert.Contains("palavra-passe", Assert.IsType<InvalidOperationException>(retry).Message);
            Assert.Empty(Directory.GetFiles(state));
        }
        finally
        {
            Directory.Delete(Path.GetDirectoryName(SyncSetupService.BuildSettingsPath(company.Id))!, recursive: true);
        }
    }

    /// <summary>
    /// Both service tests share this plan; only the account type varies.
    /// </summary>
    private static SyncSetupPlan Plan(CompanyCatalogEntry company, bool windowsAccount) => new()
    {
        Company = company,
        FiscalUnit = new FiscalUnitEntry(2, "Filial", "500123456"),
        CompanyId = "500123456-2",
        ProductImageDirectory = "/dados/IMG",
        DryRun = true,
        EnableErpToPos = true,
        EnableMasterDataSync = true,
        EnableReservationSync = true,
        ConfigureService = true,
        StartService = true,
        UseWindowsServiceAccount = windowsAccount,
        ServiceAccountName = "DOMINIO\\sync",
        ServiceAccountPassword = "segredo"
    };
}
