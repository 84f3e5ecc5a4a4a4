// Stand-in for the WinForms control of the Microsoft.Web.WebView2 package: a plain control that
// holds a CoreWebView2 stand-in and draws nothing of the page.
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms;

public class WebView2 : Control
{
    public CoreWebView2 CoreWebView2 { get; private set; }

    public Color DefaultBackgroundColor
    {
        get => BackColor;
        set => BackColor = value;
    }

    public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
    {
        CoreWebView2 ??= new CoreWebView2();
        return Task.CompletedTask;
    }
}
