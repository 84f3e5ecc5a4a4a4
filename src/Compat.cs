using System.Reflection;
using System.Runtime.InteropServices;

namespace PopoChat;

/// <summary>What .NET 6+ generates for a Windows Forms app; net48 has none.</summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}

/// <summary>The high-DPI mode that Program asks for; net48 has no such enum.</summary>
internal enum HighDpiMode
{
    PerMonitorV2 = 3,
}

/// <summary>Members that net48, or Mono's Windows Forms, lack and the program calls.</summary>
internal static class Compat
{
    [DllImport("user32.dll")]
    private static extern bool SetProcessDpiAwarenessContext(IntPtr value);

    extension(Application)
    {
        // DPI_AWARENESS_CONTEXT values run -1, -2, ... in the order of HighDpiMode.
        public static bool SetHighDpiMode(HighDpiMode mode)
        {
            try { return SetProcessDpiAwarenessContext(new IntPtr(-1 - (int)mode)); } catch { return false; }
        }
    }

    extension(Environment)
    {
        // The program's own exe: under Mono the process's main module is mono itself.
        public static string? ProcessPath => Assembly.GetEntryAssembly()?.Location;
    }

    extension(string s)
    {
        public string[] Split(char separator, StringSplitOptions options) => s.Split(new[] { separator }, options);

        public bool Contains(string value, StringComparison comparison) => s.IndexOf(value, comparison) >= 0;
    }

    extension(Control control)
    {
        public int DeviceDpi
        {
            get { using var g = control.CreateGraphics(); return (int)g.DpiX; }
        }
    }
}
