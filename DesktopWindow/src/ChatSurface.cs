/*
 * Hosts one WebView2 per account id inside the owner control and shows at most one of them, the
 * one whose id and visibility were last passed to SetLayout. Open creates a view lazily and shares
 * a single initialization task per id, then applies the current theme, optionally reloads, reports
 * status and lays out. Initialization confines navigation to HTTPS pages that pass Official, plus
 * about:blank. The status callback receives the id, an error flag, whether the view can go back,
 * and whether the page is away from the chat list. A process crash marks the id as failed, so the
 * next Open discards that view and builds a new one.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

// 强制限定于抖音聊天页及其新生成窗口导航
sealed class ChatSurface : IDisposable
{
    /// <summary>
    /// Loaded when a view is first initialized, when Open is called with reload set, and for the
    /// "list" action.
    /// </summary>
    internal const string ChatUrl = "https://www.douyin.com/chat?isPopup=1";
    readonly Control owner;
    readonly Action<string, bool, bool, bool> status;
    /// <summary>
    /// The views and initializers dictionaries use the same keys; Release removes an id from both
    /// at once.
    /// </summary>
    readonly Dictionary<string, WebView2> views = new Dictionary<string, WebView2>();
    readonly Dictionary<string, Task> initializers = new Dictionary<string, Task>();
    readonly HashSet<string> failed = new HashSet<string>();
    Rectangle bounds;
    bool visible;
    bool disposed;
    string account = "";
    string theme = "dark";
    string preference = "dark";
    /// <summary>
    /// Static, so one handler instance is created lazily and attached to every view of every
    /// ChatSurface; it reads only the event arguments.
    /// </summary>
    static EventHandler<CoreWebView2NavigationStartingEventArgs> navigate;

    internal ChatSurface(Control parent, Action<string, bool, bool, bool> changed)
    {
        owner = parent;
        status = changed;
    }

    internal static bool Official(string value)
    {
        Uri address;
        return Uri.TryCreate(value, UriKind.Absolute, out address)
            && address.Scheme == Uri.UriSchemeHttps
            && (address.Host == "douyin.com" || address.Host.EndsWith(".douyin.com", StringComparison.OrdinalIgnoreCase));
    }

    internal async Task Open(string id, CoreWebView2Environment environment, bool reload)
    {
        if (disposed) throw new ObjectDisposedException("ChatSurface");
        // A view whose process crashed is disposed here, so the lookup below misses and a fresh
        // view is created.
        if (failed.Contains(id)) Release(id);
        WebView2 view;
        if (!views.TryGetValue(id, out view))
        {
            view = new WebView2();
            view.Visible = false;
            view.DefaultBackgroundColor = Color.FromArgb(28, 28, 30);
            owner.Controls.Add(view);
            // Reading Handle forces the control's window handle to be created before
            // initialization begins.
            IntPtr handle = view.Handle;
            views[id] = view;
            // The task is stored so that concurrent Open calls for the same id await the same
            // initialization instead of starting a second one.
            initializers[id] = Initialize(id, view, environment);
        }
        try { await initializers[id]; }
        catch
        {
            // Only releases the view if it is still the one stored under this id, so a replacement
            // created meanwhile is not torn down; the exception is then rethrown.
            if (views.ContainsKey(id) && ReferenceEquals(views[id], view)) Release(id);
            throw;
        }
        // Release or Dispose may have run while the initialization was being awaited.
        if (disposed || view.IsDisposed) throw new ObjectDisposedException("ChatSurface");
        ApplyTheme(theme, preference);
        if (reload) view.CoreWebView2.Navigate(ChatUrl);
        Report(id, view, false);
        Layout();
    }

    async Task Initialize(string id, WebView2 view, CoreWebView2Environment environment)
    {
        await view.EnsureCoreWebView2Async(environment);
        if (view.IsDisposed) return;
        view.CoreWebView2.Settings.IsStatusBarEnabled = false;
        view.CoreWebView2.Settings.IsWebMessageEnabled = false;
        // Runs on every new document, but it uses the theme value at the moment of registration;
        // Style reapplies the current theme after each navigation.
        await view.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(ChatTheme.Script(theme));
        if (view.IsDisposed || disposed) return;
        if (navigate == null) navigate = delegate(Object s, CoreWebView2NavigationStartingEventArgs e)
        {
            if (e.Uri != "about:blank" && !Official(e.Uri)) e.Cancel = true;
        };
        view.CoreWebView2.NavigationStarting += navigate;
        view.CoreWebView2.NewWindowRequested += delegate(Object s, CoreWebView2NewWindowRequestedEventArgs e)
        {
            // Marking the request handled stops a separate popup window from opening.
            e.Handled = true;
            if (Official(e.Uri))
            {
                view.CoreWebView2.Navigate(e.Uri);
                return;
            }
            Uri address;
            // Other URLs are opened in the shell's default handler, but only for user-initiated
            // http or https requests; all others are dropped.
            if (e.IsUserInitiated && Uri.TryCreate(e.Uri, UriKind.Absolute, out address)
                && (address.Scheme == Uri.UriSchemeHttps || address.Scheme == Uri.UriSchemeHttp))
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(e.Uri) { UseShellExecute = true });
        };
        view.CoreWebView2.SourceChanged += delegate(Object s, CoreWebView2SourceChangedEventArgs e) { Report(id, view, false); };
        view.CoreWebView2.HistoryChanged += delegate(Object s, Object e) { Report(id, view, false); };
        view.CoreWebView2.NavigationCompleted += delegate(Object s, CoreWebView2NavigationCompletedEventArgs e)
        {
            if (!disposed) { Style(view); Report(id, view, !e.IsSuccess); }
        };
        view.CoreWebView2.ProcessFailed += delegate(Object s, CoreWebView2ProcessFailedEventArgs e)
        {
            // The id stays in failed until Release, so every later Report flags an error.
            if (!disposed) { failed.Add(id); Report(id, view, true); }
        };
        view.CoreWebView2.Navigate(ChatUrl);
    }

    void Report(string id, WebView2 view, bool error)
    {
        if (disposed || view.IsDisposed || view.CoreWebView2 == null) return;
        CoreWebView2 web = view.CoreWebView2;
        Uri address;
        bool awayFromList = Official(web.Source) && Uri.TryCreate(web.Source, UriKind.Absolute, out address)
            && address.AbsolutePath.TrimEnd('/') != "/chat";
        status(id, error || failed.Contains(id), web.CanGoBack, awayFromList);
    }

    internal void Navigate(string id, string action)
    {
        WebView2 view;
        // Acts only on the visible, active account's initialized view. The "back" action does
        // nothing when there is no history; unknown actions are ignored.
        if (disposed || !visible || id != account || !views.TryGetValue(id, out view) || view.IsDisposed
            || view.CoreWebView2 == null) return;
        if (action == "back" && view.CoreWebView2.CanGoBack) view.CoreWebView2.GoBack();
        else if (action == "list") view.CoreWebView2.Navigate(ChatUrl);
    }

    internal void SetLayout(string id, bool shown, Rectangle rectangle)
    {
        account = id;
        visible = shown;
        bounds = rectangle;
        Layout();
    }

    void Layout()
    {
        foreach (KeyValuePair<string, WebView2> pair in views)
        {
            WebView2 view = pair.Value;
            // Views are hidden when the area is smaller than 120 by 80.
            bool shown = visible && pair.Key == account && bounds.Width >= 120 && bounds.Height >= 80;
            if (shown)
            {
                // The rounded region is rebuilt only when the bounds change or no region exists
                // yet.
                if (view.Bounds != bounds || view.Region == null)
                {
                    view.Bounds = bounds;
                    using (GraphicsPath path = new GraphicsPath())
                    {
                        // The coordinates are relative to the control. With 400 by 300 bounds, the
                        // 24-pixel corner arcs start at (0,0), (376,0), (376,276) and (0,276).
                        const int diameter = 24;
                        path.AddArc(0, 0, diameter, diameter, 180, 90);
                        path.AddArc(bounds.Width - diameter, 0, diameter, diameter, 270, 90);
                        path.AddArc(bounds.Width - diameter, bounds.Height - diameter, diameter, diameter, 0, 90);
                        path.AddArc(0, bounds.Height - diameter, diameter, diameter, 90, 90);
                        path.CloseFigure();
                        // The new region is assigned before the old one is disposed, so the view
                        // always holds a live region.
                        Region old = view.Region;
                        view.Region = new Region(path);
                        if (old != null) old.Dispose();
                    }
                }
                view.Visible = true;
                view.BringToFront();
            }
            else view.Visible = false;
        }
    }

    internal void ApplyTheme(string value, string mode)
    {
        theme = value;
        preference = mode;
        foreach (WebView2 view in views.Values) if (!view.IsDisposed && view.CoreWebView2 != null)
        {
            view.DefaultBackgroundColor = value == "light"
                ? Color.FromArgb(250, 250, 250) : Color.FromArgb(28, 28, 30);
            // Mode "auto" defers to the system scheme; any other mode follows the value, where
            // anything other than "light" counts as dark.
            view.CoreWebView2.Profile.PreferredColorScheme = mode == "auto" ? CoreWebView2PreferredColorScheme.Auto
                : value == "light" ? CoreWebView2PreferredColorScheme.Light : CoreWebView2PreferredColorScheme.Dark;
            Style(view);
        }
    }

    /// <summary>
    /// Fire-and-forget: script failures of these two exception types are swallowed so they do not
    /// escape from the event handlers that call this.
    /// </summary>
    async void Style(WebView2 view)
    {
        if (disposed || view.IsDisposed || view.CoreWebView2 == null) return;
        try { await view.CoreWebView2.ExecuteScriptAsync(ChatTheme.Script(theme)); }
        catch (InvalidOperationException) { }
        catch (System.Runtime.InteropServices.COMException) { }
    }

    internal void Release(string id)
    {
        // The failed mark is cleared even when no view exists for the id.
        failed.Remove(id);
        WebView2 view;
        if (views.TryGetValue(id, out view))
        {
            views.Remove(id);
            initializers.Remove(id);
            owner.Controls.Remove(view);
            view.Dispose();
        }
    }

    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        // The keys are copied because Release removes entries from views while the loop runs.
        foreach (string id in new List<string>(views.Keys)) Release(id);
    }
}
