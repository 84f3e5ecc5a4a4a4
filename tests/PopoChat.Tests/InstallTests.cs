/*
 * Runs the built exe under Mono with a throwaway HOME and checks that it copies itself and its art
 * into the per-user data folder, writes the install folder and version into Mono's registry file,
 * then starts the installed copy and exits. The test then finds that copy through /proc, stops it
 * once its web view is up, and checks the art files kept their original size.
 */
using System.Diagnostics;

namespace PopoChat.Tests;

public class InstallTests
{
    [Fact]
    public void TheBuiltExeInstallsItselfAndHandsOverToTheInstalledCopy()
    {
        // A GUID-named home keeps runs apart; it is deleted at the end only when every assertion
        // before that passes.
        var home = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "popochat-home-" + Guid.NewGuid().ToString("N"))).FullName;
        var start = new ProcessStartInfo("mono", "\"" + Path.Combine(AppContext.BaseDirectory, "PopoChat.exe") + "\"") { UseShellExecute = false };
        start.EnvironmentVariables["HOME"] = home;
        // Without XDG_DATA_HOME the data folder falls back to ~/.local/share under the fake home,
        // the path checked below.
        start.EnvironmentVariables.Remove("XDG_DATA_HOME");
        using (var first = Process.Start(start)!)
            Assert.True(first.WaitForExit(60_000), "the first process should hand over and exit");

        var installDir = Path.Combine(home, ".local", "share", "PopoChat");
        foreach (var name in new[] { "PopoChat.exe", "popo-chat.ico", "popo-chat.png", "installed.flag" })
            Assert.True(File.Exists(Path.Combine(installDir, name)), name);
        // Mono keeps the current user's registry under ~/.mono.
        var key = File.ReadAllText(Path.Combine(home, ".mono", "registry", "CurrentUser", "software", "popochat", "values.xml"));
        // The surrounding angle brackets make this match the whole element text, not just a prefix
        // of a longer path.
        Assert.Contains(">" + installDir + "<", key);
        Assert.Contains(">1.1.1.0<", key);

        // The installed copy's web view makes its user-data folder once the window is shown.
        var installedExe = Path.Combine(installDir, "PopoChat.exe");
        var pid = 0;
        // Each poll reassigns pid; both the process and its WebView2 folder must appear within 30
        // seconds, so the kill does not race the window coming up.
        Assert.True(SpinWait.SpinUntil(() => (pid = RunningPid(installedExe)) != 0 && Directory.Exists(Path.Combine(installDir, "WebView2")), 30_000));
        using var installed = Process.GetProcessById(pid);
        installed.Kill();
        installed.WaitForExit();
        // The installed copy has not emptied its art by copying it onto itself.
        foreach (var art in new[] { "popo-chat.ico", "popo-chat.png" })
            Assert.Equal(new FileInfo(Path.Combine(AppContext.BaseDirectory, art)).Length, new FileInfo(Path.Combine(installDir, art)).Length);
        Directory.Delete(home, true);
    }

    /// <summary>
    /// Scans the numeric /proc entries and returns the first whose NUL-separated command line
    /// contains the exe path as a whole argument, or 0 when none does; an IOException, for example
    /// from a process that ends mid-scan, just skips that entry.
    /// </summary>
    private static int RunningPid(string exe)
    {
        foreach (var dir in Directory.GetDirectories("/proc"))
        {
            try
            {
                if (int.TryParse(Path.GetFileName(dir), out var pid) && File.ReadAllText(Path.Combine(dir, "cmdline")).Split('\0').Contains(exe))
                    return pid;
            }
            catch (IOException) { }
        }
        return 0;
    }
}
