/*
 * Checks how the window's web view treats navigation, new-window requests, permission prompts, a
 * failed load, its settings and its keys, using the test view's helpers that imitate page actions.
 */
using Microsoft.Web.WebView2.Core;

namespace PopoChat.Tests;

public class WebViewTests
{
    [Fact]
    public void SitePagesStayInTheViewAndOtherLinksAreCancelled()
    {
        Ui.WithWindow((_, web) =>
        {
            // This handler is attached after the window has set up its own, so it reads the Cancel
            // value they left for each URI.
            var cancelled = new Dictionary<string, bool>();
            web.NavigationStarting += (_, e) => cancelled[e.Uri] = e.Cancel;
            // The allowed set includes the empty URI.
            foreach (var uri in new[] { "https://popoai.selletec.xin/chat/", "https://selletec.xin/ai-server/api/models",
                         "https://selletec.xin/ai-server/login", "https://selletec.xin/ai-server/pay", "" })
            {
                Ui.Load(web, () => web.Navigate(uri));
                Assert.False(cancelled[uri], uri);
            }
            // Rejected: another host, a host that merely ends with the site's name, and a path on
            // the site outside the allowed ones.
            foreach (var uri in new[] { "https://other.example/", "http://xselletec.xin/", "https://selletec.xin/ai-server/models" })
            {
                // No Ui.Load here, since a cancelled navigation never finishes loading.
                web.Navigate(uri);
                Assert.True(cancelled[uri], uri);
            }
        });
    }

    [Fact]
    public void NewWindowsLoadInTheSameViewOnlyForTheSite()
    {
        Ui.WithWindow((_, web) =>
        {
            // A site link asked for as a new window loads in this view, so history gains a page to
            // go back to.
            Ui.Load(web, () => Assert.True(web.RequestNewWindowFromPage("https://selletec.xin/chat/room")));
            Assert.True(web.CanGoBack);
            var started = new List<string>();
            web.NavigationStarting += (_, e) => started.Add(e.Uri);
            // The request still reports handled, yet starts no navigation at all.
            Assert.True(web.RequestNewWindowFromPage("https://other.example/"));
            Assert.Empty(started);
        });
    }

    [Fact]
    public void OnlyNotificationsAndClipboardAreAllowedAndOnlyToTheSite()
    {
        Ui.WithWindow((_, web) =>
        {
            // Only notification and clipboard kinds are granted, and only for the site's origin;
            // anything else keeps the default prompt.
            Assert.Equal(CoreWebView2PermissionState.Allow, web.RequestPermissionFromPage(CoreWebView2PermissionKind.Notifications, "https://selletec.xin/chat/"));
            Assert.Equal(CoreWebView2PermissionState.Allow, web.RequestPermissionFromPage(CoreWebView2PermissionKind.ClipboardRead, "https://selletec.xin/"));
            Assert.Equal(CoreWebView2PermissionState.Default, web.RequestPermissionFromPage(CoreWebView2PermissionKind.Camera, "https://selletec.xin/"));
            // A frame from another site asks.
            Assert.Equal(CoreWebView2PermissionState.Default, web.RequestPermissionFromPage(CoreWebView2PermissionKind.ClipboardRead, "https://ads.example/"));
        });
    }

    [Fact]
    public void AFailedLoadAsksForARetryAndPageTitlesLeaveTheWindowTitle()
    {
        // A local page carrying its own title, which must not replace the window title.
        var page = Path.Combine(Path.GetTempPath(), "popochat-page.html");
        File.WriteAllText(page, "<html><head><title>Another title</title></head></html>");
        Ui.WithWindow((form, web) =>
        {
            // The home page cannot load on a machine without a network.
            Assert.Equal("泡泡Chat · 无法连接，按 F5 重试", Ui.TitleText(form).Text);
            Ui.Load(web, () => web.Navigate(new Uri(page).AbsoluteUri));
            // After a successful load the failed-load suffix is gone, and the page's title is
            // ignored.
            Assert.Equal("泡泡Chat", Ui.TitleText(form).Text);
            Assert.Equal("泡泡Chat", form.Text);
        });
    }

    [Fact]
    public void UserAgentNamesTheAppAndDevToolsFollowTheMarkerFile()
    {
        // The marker lives in the install folder; hadMarker keeps a marker that already existed
        // from being removed at the end.
        var marker = Path.Combine(Program.InstallDir(), "devtools_on.txt");
        var hadMarker = File.Exists(marker);
        try
        {
            File.Delete(marker);
            Ui.WithWindow((_, web) =>
            {
                Assert.EndsWith(" PopoChat/1.1.1", web.Settings.UserAgent);
                Assert.False(web.Settings.AreDevToolsEnabled);
            });
            File.WriteAllText(marker, "");
            // A new window reads the marker when it is created, so writing it turns dev tools on.
            Ui.WithWindow((_, web) => Assert.True(web.Settings.AreDevToolsEnabled));
        }
        finally
        {
            if (!hadMarker) File.Delete(marker);
        }
    }

    [Fact]
    public void F5ReloadsAndAltLeftGoesBack()
    {
        Ui.WithWindow((form, web) =>
        {
            // F5 reload finishes as a load; the next navigation then gives exactly one history
            // entry, which Alt+Left takes back.
            Ui.Load(web, () => Ui.Press(form, Keys.F5));
            Ui.Load(web, () => web.Navigate("https://selletec.xin/chat/settings"));
            Assert.True(web.CanGoBack);
            Ui.Load(web, () => Ui.Press(form, Keys.Alt | Keys.Left));
            Assert.False(web.CanGoBack);
        });
    }
}
