using System.Collections.Concurrent;
using System.Reflection;
using System.Runtime.ExceptionServices;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PopoChat.Tests;

/// <summary>Runs tests against MainForm as Program creates it, all on one UI thread: Mono's Windows
/// Forms serves one.</summary>
internal static class Ui
{
    private static readonly BlockingCollection<Action> Work = new();

    static Ui()
    {
        var thread = new Thread(() => { foreach (var work in Work.GetConsumingEnumerable()) work(); }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
    }

    public static void WithWindow(Action<MainForm, CoreWebView2> test)
    {
        Exception? failure = null;
        using var done = new ManualResetEventSlim();
        Work.Add(() =>
        {
            try
            {
                using var form = new MainForm();
                form.Show();
                var web = form.Controls.OfType<WebView2>().Single();
                // The home page has loaded once its completion has run the bridge script a second time.
                Pump(() => web.CoreWebView2 != null && web.CoreWebView2.Scripts.Count >= 2);
                test(form, web.CoreWebView2);
            }
            catch (Exception e) { failure = e; }
            done.Set();
        });
        done.Wait();
        if (failure != null) ExceptionDispatchInfo.Capture(failure).Throw();
    }

    /// <summary>Handles window messages until the condition holds, for 15 s at most.</summary>
    public static void Pump(Func<bool> done)
    {
        var until = DateTime.UtcNow.AddSeconds(15);
        while (!done())
        {
            if (DateTime.UtcNow > until) throw new TimeoutException("the window did not get there in time");
            Application.DoEvents();
            Thread.Sleep(10);
        }
    }

    public static Panel TitleBar(MainForm form) => form.Controls.OfType<Panel>().Single();

    public static Label TitleText(MainForm form) => TitleBar(form).Controls.OfType<Label>().Single();

    /// <summary>Raises a key press as the form sees it.</summary>
    public static void Press(MainForm form, Keys keys) => Raise(form, "OnKeyDown", new KeyEventArgs(keys));

    public static void Raise(Control control, string method, EventArgs e) =>
        typeof(Control).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance, null, new[] { e.GetType() }, null)!
            .Invoke(control, new object[] { e });

    /// <summary>Navigates and waits until the stand-in has finished the load.</summary>
    public static void Load(CoreWebView2 web, Action navigate)
    {
        var done = false;
        EventHandler<CoreWebView2NavigationCompletedEventArgs> completed = (_, _) => done = true;
        web.NavigationCompleted += completed;
        navigate();
        Pump(() => done);
        web.NavigationCompleted -= completed;
    }
}
