// Stand-in for the Core API of the Microsoft.Web.WebView2 package, for machines without the Edge
// WebView2 runtime. It fetches pages but renders none, keeps scripts without running them (there is
// no JavaScript engine), and offers the page's side (messages, new windows, permissions) as methods
// for tests and tries.
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace Microsoft.Web.WebView2.Core;

public enum CoreWebView2PermissionKind { Camera, Notifications, ClipboardRead }

public enum CoreWebView2PermissionState { Default, Allow }

public enum CoreWebView2PreferredColorScheme { Auto, Light }

public sealed class CoreWebView2Environment
{
    private CoreWebView2Environment() { }

    public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder)
    {
        Directory.CreateDirectory(userDataFolder);
        return Task.FromResult(new CoreWebView2Environment());
    }
}

public sealed class CoreWebView2Settings
{
    public bool AreDefaultContextMenusEnabled { get; set; } = true;
    public bool IsStatusBarEnabled { get; set; } = true;
    public string UserAgent { get; set; } = "Mozilla/5.0 (X11; Linux x86_64) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/120.0.0.0 Safari/537.36";
    public bool AreDevToolsEnabled { get; set; } = true;
    public bool IsZoomControlEnabled { get; set; } = true;
    public bool IsSwipeNavigationEnabled { get; set; } = true;
}

public sealed class CoreWebView2Profile
{
    public CoreWebView2PreferredColorScheme PreferredColorScheme { get; set; }
}

public sealed class CoreWebView2NavigationStartingEventArgs(string uri) : EventArgs
{
    public string Uri { get; } = uri;
    public bool Cancel { get; set; }
}

public sealed class CoreWebView2NavigationCompletedEventArgs(bool isSuccess) : EventArgs
{
    public bool IsSuccess { get; } = isSuccess;
}

public sealed class CoreWebView2NewWindowRequestedEventArgs(string uri) : EventArgs
{
    public string Uri { get; } = uri;
    public bool Handled { get; set; }
}

public sealed class CoreWebView2PermissionRequestedEventArgs(CoreWebView2PermissionKind kind, string uri) : EventArgs
{
    public string Uri { get; } = uri;
    public CoreWebView2PermissionKind PermissionKind { get; } = kind;
    public CoreWebView2PermissionState State { get; set; }
}

public sealed class CoreWebView2WebMessageReceivedEventArgs(string message, string source) : EventArgs
{
    public string Source { get; } = source;
    public string WebMessageAsJson { get; } =
        "\"" + Regex.Replace(message, "[\\\\\"\\u0000-\\u001f]", m => "\\u" + ((int)m.Value[0]).ToString("x4")) + "\"";

    public string TryGetWebMessageAsString() => message;
}

public sealed class CoreWebView2
{
    private readonly List<string> _history = new();

    public CoreWebView2Settings Settings { get; } = new();
    public CoreWebView2Profile Profile { get; } = new();
    public bool CanGoBack => _history.Count > 1;

    /// <summary>Every script the host added or ran, in order.</summary>
    public List<string> Scripts { get; } = new();

    /// <summary>Every JSON message the host posted to the page, in order.</summary>
    public List<string> MessagesToPage { get; } = new();

    public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
    public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
    public event EventHandler<object> DocumentTitleChanged;
    public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
    public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;
    public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;

    public void Navigate(string uri)
    {
        var e = new CoreWebView2NavigationStartingEventArgs(uri);
        NavigationStarting?.Invoke(this, e);
        if (e.Cancel) return;
        _history.Add(uri);
        Load(uri);
    }

    public void Reload()
    {
        if (_history.Count > 0) Load(_history[_history.Count - 1]);
    }

    public void GoBack()
    {
        if (!CanGoBack) return;
        _history.RemoveAt(_history.Count - 1);
        Load(_history[_history.Count - 1]);
    }

    // Started on the UI thread, so the events after the await are raised there too.
    private async void Load(string uri)
    {
        string html = null;
        try
        {
            using var client = new WebClient { Encoding = Encoding.UTF8 };
            html = await client.DownloadStringTaskAsync(uri);
        }
        catch (Exception) { }
        DocumentTitleChanged?.Invoke(this, null);
        NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(html != null));
    }

    public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript)
    {
        Scripts.Add(javaScript);
        return Task.FromResult(Scripts.Count.ToString());
    }

    public Task<string> ExecuteScriptAsync(string javaScript)
    {
        Scripts.Add(javaScript);
        return Task.FromResult("null");
    }

    public void PostWebMessageAsJson(string webMessageAsJson) => MessagesToPage.Add(webMessageAsJson);

    // The page's side.

    /// <summary>Posts from the page shown last, as only the top document's posts reach the host.</summary>
    public void PostWebMessageFromPage(string message) =>
        WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(message, _history.LastOrDefault() ?? "about:blank"));

    /// <returns>Whether the host handled the request; unhandled, a real view would open a window.</returns>
    public bool RequestNewWindowFromPage(string uri)
    {
        var e = new CoreWebView2NewWindowRequestedEventArgs(uri);
        NewWindowRequested?.Invoke(this, e);
        return e.Handled;
    }

    /// <param name="uri">The page or frame that asks.</param>
    public CoreWebView2PermissionState RequestPermissionFromPage(CoreWebView2PermissionKind kind, string uri)
    {
        var e = new CoreWebView2PermissionRequestedEventArgs(kind, uri);
        PermissionRequested?.Invoke(this, e);
        return e.State;
    }
}
