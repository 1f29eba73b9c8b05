using System.Globalization;

namespace Zenvitor.SyncAgent.Tray;

internal static class Program
{
    /// <summary>
    /// An optional first argument is the catalogue company id to preselect.
    /// </summary>
    [STAThread]
    private static void Main(string[] args)
    {
        ApplicationConfiguration.Initialize();
        int? companyId = args.Length > 0 && int.TryParse(args[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var id) ? id : null;
        Application.Run(new SyncSetupWizardForm(Path.GetDirectoryName(Application.ExecutablePath) ?? AppContext.BaseDirectory, companyId));
    }
}
