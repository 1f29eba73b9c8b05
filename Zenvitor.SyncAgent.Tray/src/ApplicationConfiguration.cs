using System.Windows.Forms;

internal static class ApplicationConfiguration
{
    /// <summary>
    /// Runs once at startup; visual styles and the text-rendering default must be set before any
    /// window is created.
    /// </summary>
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
#if NET
        Application.SetHighDpiMode(HighDpiMode.SystemAware);
#endif
    }
}
