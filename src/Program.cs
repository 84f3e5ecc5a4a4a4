/*
 * Starts a Windows Forms app only after making sure it runs from an install folder. If the running
 * exe is not the installed one, it copies itself there unless it is older, copies the icon files,
 * writes a marker file and registry values, and makes a desktop shortcut. It then launches the
 * installed copy and exits. InstallDir works out the folder again on every call: first the
 * registry value, then a marker file beside the process, then a LocalAppData folder. Most steps
 * ignore exceptions, so a failed copy, registry write or shortcut leaves the app running where it
 * was started.
 */
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace PopoChat;

static class Program
{
    internal const string AppFolderName = "PopoChat";
    internal const string ExeName = "PopoChat.exe";
    internal const string ShortcutName = "泡泡Chat.lnk";
    internal const string IconFileName = "popo-chat.ico";
    /// <summary>任务栏与生命周期使用同一显式 AppUserModelID（显示名称为原生「泡泡Chat」，不是 msedge 壳）。</summary>
    internal const string Aumid = "MeldaZo.PopoChat";
    internal const string ProductName = "泡泡Chat";
    internal const string HomeUrl = "https://chat-portal.example/chat/";

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SetCurrentProcessExplicitAppUserModelID(string appID);

    [STAThread]
    static void Main()
    {
        // Done first, before any form exists, so every window takes this taskbar identity; any
        // failure is ignored and startup goes on.
        try { SetCurrentProcessExplicitAppUserModelID(Aumid); } catch { }

        ApplicationConfiguration.Initialize();
        Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);

        // False means the installed copy has just been launched, so this process ends without
        // showing a form.
        if (!EnsureLocalInstallAndMaybeRelaunch())
            return;

        EnsureInstallIcon();
        EnsureDesktopShortcut();
        Application.Run(new MainForm());
    }

    internal static int[] ParseVersion(string s)
    {
        var p = new int[4];
        if (string.IsNullOrWhiteSpace(s)) return p;
        var x = s.Split('.', StringSplitOptions.RemoveEmptyEntries);
        // TryParse writes 0 on failure, so parts that are missing or not numbers stay 0; "2.1.x"
        // gives [2,1,0,0], "1..2" gives [1,2,0,0], and a fifth part is ignored.
        for (var i = 0; i < Math.Min(4, x.Length); i++) int.TryParse(x[i], out p[i]);
        return p;
    }
    internal static int CompareVersion(string a, string b)
    {
        var A = ParseVersion(a); var B = ParseVersion(b);
        for (var i = 0; i < 4; i++)
        {
            if (A[i] != B[i]) return A[i].CompareTo(B[i]);
        }
        return 0;
    }

    internal static string? FileVersionOf(string path)
    {
        try
        {
            if (!File.Exists(path)) return null;
            // FileVersion can itself be null for a file with no version resource.
            return FileVersionInfo.GetVersionInfo(path).FileVersion;
        }
        catch { return null; }
    }

    /// <summary>安装目录：优先注册表记录的目录，其次为含 installed.flag 的进程目录，否则为 LocalAppData\PopoChat。</summary>
    internal static string InstallDir()
    {
        try
        {
            using var k = Registry.CurrentUser.OpenSubKey(@"Software\PopoChat");
            var d = k?.GetValue("InstallDir") as string;
            if (!string.IsNullOrWhiteSpace(d) && Directory.Exists(d))
                return d;
        }
        catch { }

        try
        {
            // The install step writes installed.flag, so an installed copy finds its own folder
            // here even without the registry value.
            var procDir = Path.GetDirectoryName(Environment.ProcessPath ?? Application.ExecutablePath);
            if (!string.IsNullOrWhiteSpace(procDir) && File.Exists(Path.Combine(procDir, "installed.flag")))
                return procDir;
        }
        catch { }

        var fb = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), AppFolderName);
        // Created so callers can write straight into the returned folder.
        Directory.CreateDirectory(fb);
        return fb;
    }

    internal static string InstalledExePath() => Path.Combine(InstallDir(), ExeName);
    internal static string InstalledIconPath() => Path.Combine(InstallDir(), IconFileName);

    /// <returns>false 表示已转交已安装体，应退出本进程。</returns>
    private static bool EnsureLocalInstallAndMaybeRelaunch()
    {
        try
        {
            var curExe = Environment.ProcessPath ?? Application.ExecutablePath;
            // With no exe on disk there is nothing to copy, so the app just runs where it is.
            if (string.IsNullOrWhiteSpace(curExe) || !File.Exists(curExe)) return true;
            var target = InstalledExePath();
            var curFull = Path.GetFullPath(curExe);
            var tgtFull = Path.GetFullPath(target);
            // Equal full paths, ignoring case, mean this process already is the installed copy.
            if (!string.Equals(curFull, tgtFull, StringComparison.OrdinalIgnoreCase))
            {
                // 当前 exe 版本不低于已安装版本时覆盖已安装 exe
                var curV = FileVersionOf(curExe);
                var tgtV = FileVersionOf(target);
                if (!File.Exists(target) || CompareVersion(curV, tgtV) >= 0)
                {
                    try { File.Copy(curExe, target, true); } catch
                    {
                        // If the copy fails but an installed exe already exists, setup goes on and
                        // that exe is launched instead.
                        if (!File.Exists(target)) return true;
                    }
                }
                CopySidecars(Path.GetDirectoryName(curExe));
                // Both folders are tried because the exe's folder and the base directory can
                // differ.
                CopySidecars(AppContext.BaseDirectory);
                try { File.WriteAllText(Path.Combine(InstallDir(), "installed.flag"), "1.0.0"); } catch { }
                WriteInstallReg(InstallDir());
                EnsureInstallIcon();
                EnsureDesktopShortcut();
                if (File.Exists(target))
                {
                    try
                    {
                        // The install folder is the working directory. Returning false ends this
                        // process; if the start throws, this copy keeps running.
                        Process.Start(new ProcessStartInfo { FileName = target, UseShellExecute = true, WorkingDirectory = InstallDir() });
                        return false;
                    }
                    catch { return true; }
                }
                return true;
            }
            CopySidecars(AppContext.BaseDirectory);
            return true;
        }
        catch { return true; }
    }

    private static void CopySidecars(string dir)
    {
        if (string.IsNullOrWhiteSpace(dir) || !Directory.Exists(dir)) return;
        foreach (var n in new[] { IconFileName, "popo-chat.png" })
        {
            try
            {
                // Each sidecar file is skipped when missing or when it already is the destination,
                // and a failure on one does not stop the other.
                var f = Path.Combine(dir, n); var dst = Path.Combine(InstallDir(), n); if (File.Exists(f) && !SamePath(f, dst)) File.Copy(f, dst, true);
            }
            catch { }
        }
    }

    // Mono's File.Copy empties a file that is copied onto itself, so the installed copy skips
    // copying its own art onto itself.
    private static bool SamePath(string a, string b) =>
        string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase);

    /// <summary>将图标复制到安装目录，供快捷方式使用。</summary>
    internal static void EnsureInstallIcon()
    {
        try
        {
            var dst = InstalledIconPath();
            foreach (var d in new[] { AppContext.BaseDirectory, Path.GetDirectoryName(Environment.ProcessPath ?? "") })
            {
                if (string.IsNullOrWhiteSpace(d)) continue;
                var s = Path.Combine(d, IconFileName);
                if (File.Exists(s) && !SamePath(s, dst))
                {
                    File.Copy(s, dst, true);
                    // Stops at the first source that leaves a destination over 256 bytes;
                    // otherwise the next folder gets a try.
                    if (File.Exists(dst) && new FileInfo(dst).Length > 256) return;
                }
            }
        }
        catch { }
    }

    private static void WriteInstallReg(string dir)
    {
        try
        {
            using var k = Registry.CurrentUser.CreateSubKey(@"Software\PopoChat");
            k?.SetValue("InstallDir", dir);
            // Uses "1.0.0" when the assembly has no version.
            k?.SetValue("Version", Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "1.0.0");
        }
        catch { }
    }

    /// <summary>始终覆盖生成桌面快捷方式：原生泡泡Chat + 内置 popo-chat 图标。</summary>
    internal static void EnsureDesktopShortcut()
    {
        try
        {
            var desk = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            if (string.IsNullOrWhiteSpace(desk))
                desk = Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory);
            var link = Path.Combine(desk, ShortcutName);
            var target = InstalledExePath();
            // No shortcut is written until the installed exe exists, so the shortcut never points
            // at a missing file.
            if (!File.Exists(target))
            {
                return;
            }
            // Without the installed .ico, the exe's own icon is used.
            var icon = File.Exists(InstalledIconPath()) ? InstalledIconPath() : target;
            WriteShortcut(link, target, icon);
        }
        catch { }
    }

    private static void WriteShortcut(string linkPath, string target, string iconLoc)
    {
        try
        {
            // Late-bound COM through the WScript.Shell ProgID, so no interop reference is needed.
            // If the ProgID is missing, no shortcut is made; Save replaces any existing .lnk at
            // that path.
            var t = Type.GetTypeFromProgID("WScript.Shell"); if (t == null) return;
            dynamic sh = Activator.CreateInstance(t)!;
            dynamic sc = sh.CreateShortcut(linkPath);
            sc.TargetPath = target;
            sc.WorkingDirectory = Path.GetDirectoryName(target) ?? InstallDir();
            sc.Description = ProductName;
            sc.IconLocation = iconLoc;
            sc.Save();
        }
        catch { }
    }
}
