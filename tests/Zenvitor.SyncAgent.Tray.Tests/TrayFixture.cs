/*
 * Helpers the tray tests share: temporary folders, database files built by feeding sqlite3 schema
 * scripts from stubs/erp, the registry DSN that points at the company catalogue, and a PATH that
 * puts the stubs folder, and the sc.exe in it, first. The registry value and the environment
 * variables belong to the user and the process, so they outlast each test.
 */
using System.Diagnostics;
using Microsoft.Win32;

namespace Zenvitor.SyncAgent.Tray.Tests;

/// <summary>
/// Stand-in Access files made with sqlite3 from stubs/erp, and the stand-in sc.exe on PATH with
/// its own state folder.
/// </summary>
internal static class TrayFixture
{
    /// <summary>
    /// The root is found once, when the type is first used.
    /// </summary>
    public static readonly string RepositoryRoot = FindRoot();

    public static string NewFolder()
    {
        // The GUID in N format gives each call a fresh, unique folder.
        var folder = Path.Combine(Path.GetTempPath(), "zenvitor-tray-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    public static void CreateDatabase(string path, string schemaFile, string inserts)
    {
        // The schema script comes first and the test's inserts are appended, so the tables exist
        // before any row goes in.
        var script = File.ReadAllText(Path.Combine(RepositoryRoot, "stubs", "erp", schemaFile)) + inserts;
        var startInfo = new ProcessStartInfo("sqlite3", "\"" + path + "\"") { UseShellExecute = false, RedirectStandardInput = true };
        using var process = Process.Start(startInfo)!;
        process.StandardInput.Write(script);
        // Closing standard input ends the script, so sqlite3 exits; an exit code other than 0
        // fails the test.
        process.StandardInput.Close();
        process.WaitForExit();
        Assert.Equal(0, process.ExitCode);
    }

    public static void UseCatalog(string? path)
    {
        // CreateSubKey opens the key or creates it; a null path stores an empty DBQ.
        using var key = Registry.CurrentUser.CreateSubKey(@"Software\ODBC\ODBC.INI\ZenvitorEmpresas");
        key.SetValue("DBQ", path ?? string.Empty);
    }

    public static string UseServiceManagerStandIn()
    {
        var state = NewFolder();
        var stubs = Path.Combine(RepositoryRoot, "stubs");
        var path = Environment.GetEnvironmentVariable("PATH") ?? string.Empty;
        // The check keeps repeated calls from adding the stubs folder again, while the state
        // variable is replaced on every call, so each test starts with an empty state folder.
        if (!path.StartsWith(stubs + Path.PathSeparator, StringComparison.Ordinal))
        {
            Environment.SetEnvironmentVariable("PATH", stubs + Path.PathSeparator + path);
        }

        Environment.SetEnvironmentVariable("SC_STUB_STATE_DIR", state);
        return state;
    }

    private static string FindRoot()
    {
        var folder = new DirectoryInfo(AppContext.BaseDirectory);
        // The loop walks up from the test output folder to the first folder holding stubs/sc.exe,
        // and throws if it passes the top of the drive without finding one.
        while (folder is not null && !File.Exists(Path.Combine(folder.FullName, "stubs", "sc.exe")))
        {
            folder = folder.Parent;
        }

        return folder?.FullName ?? throw new InvalidOperationException("Repository root not found.");
    }
}
