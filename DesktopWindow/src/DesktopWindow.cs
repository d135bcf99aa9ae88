/*
 * Wraps a local HTTP service's web page in a borderless WinForms window hosted in WebView2, and
 * carries out desktop actions for that service. Main allows one window per install folder through
 * a named mutex and an auto-reset event; a second launch signals the event, and the background
 * thread started in the constructor brings the window back. Initialize loads the page, scrapes the
 * app token and records the service process, then starts BridgeLoop. BridgeLoop polls the service
 * for commands such as account views, chat, folder dialogs, notifications and shutdown, and posts
 * each result back, while messages from the page drive theme, chat layout and window actions.
 * Per-account web views live in a separate account window, keyed by account id in two dictionaries
 * that EnsureAccount fills and ReleaseAccount empties together. Closing goes through RequestClose
 * and ExitApplication, which ask the service to quit and wait for its process to end.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Timer = System.Windows.Forms.Timer;

internal partial class DesktopWindow : Form {
    /// <summary>
    /// Install folder computed in Main as two levels above the executable's directory; the tools,
    /// data, runtime and tests paths are all built from it.
    /// </summary>
    private readonly string root;
    private readonly Uri address;
    /// <summary>
    /// True when "--verify" appears anywhere on the command line; it gates the verifyTimer
    /// restarts, remote debugging on the main environment and the verify-* page messages.
    /// </summary>
    private readonly bool verify;
    private readonly WebView2 web = new WebView2();
    private readonly ChatSurface chatSurface;
    private readonly Panel caption = new Panel();
    private readonly Label captionText = new Label();
    private readonly CaptionButton minimize = new CaptionButton(0);
    private readonly CaptionButton maximize = new CaptionButton(1);
    private readonly CaptionButton close = new CaptionButton(2);
    private readonly JavaScriptSerializer json = new JavaScriptSerializer();
    private readonly EventWaitHandle activation;
    private readonly NotifyIcon trayIcon = new NotifyIcon();
    private readonly TrayMenu trayMenu = new TrayMenu();
    /// <summary>
    /// Used as a one-shot debounce: its Tick handler stops it before running VerifyWindow, and
    /// callers restart it with Stop then Start, so a burst of changes yields one check 900 ms after
    /// the last one.
    /// </summary>
    private readonly Timer verifyTimer = new Timer { Interval = 900 };
    /// <summary>
    /// Runs only while a login-mode account panel is open; its ticks call PollLogin, which skips a
    /// tick if the previous poll is still awaiting.
    /// </summary>
    private readonly Timer loginTimer = new Timer { Interval = 1500 };
    /// <summary>
    /// Shared client for bridge polling, API calls and token refresh; the proxy is disabled so
    /// requests to the loopback service go straight to it.
    /// </summary>
    private readonly HttpClient http = new HttpClient(new HttpClientHandler { UseProxy = false });
    /// <summary>
    /// Shares its keys with accountConnections: EnsureAccount adds to both only after the view is
    /// ready and the port file has been read, and ReleaseAccount removes from both. EnsureAccount
    /// relies on a key in this dictionary implying an entry in the other.
    /// </summary>
    private readonly Dictionary<string, WebView2> accountViews = new Dictionary<string, WebView2>();
    private readonly Dictionary<string, object> accountConnections = new Dictionary<string, object>();
    private readonly Panel accountPanel = new Panel();
    private readonly AccountWindow accountWindow;
    private readonly Panel accountArea = new Panel();
    private readonly Label accountLabel = new Label();
    private readonly Button accountBack = new Button();
    private readonly Button accountDone = new Button();
    /// <summary>
    /// Sent as the X-App-Token header on every API call; it stays empty until RefreshToken scrapes
    /// it from the page, and BridgeLoop re-reads it after a failed poll.
    /// </summary>
    private string apiToken = "";
    /// <summary>
    /// Account and mode from the latest ShowAccount; FinishAccount copies them before clearing
    /// state so it can report which panel closed.
    /// </summary>
    private string activeAccount = "";
    private string accountMode = "";
    /// <summary>
    /// Non-null only while a login-mode panel is open. PollLogin and FinishAccount capture this
    /// reference and compare it after each await to tell whether a newer ShowAccount or a release
    /// replaced it.
    /// </summary>
    private LoginSync loginSync;
    private bool loginPolling;
    /// <summary>
    /// Whether the account panel is currently presented to the user; FinishAccount does nothing
    /// when it is false, so a second button click or a window close reports only once.
    /// </summary>
    private bool accountShown;
    private bool inTray;
    /// <summary>
    /// Records that MinimizeToTray hid a visible account window, so RestoreFromTray shows it again
    /// only in that case.
    /// </summary>
    private bool accountHiddenForTray;
    /// <summary>
    /// Set just before a final Close so the FormClosing handlers let the close through instead of
    /// cancelling it and asking again.
    /// </summary>
    private bool exiting;
    /// <summary>
    /// Set in FormClosed; the bridge loop, wake thread, timers and page callbacks check it and
    /// stop.
    /// </summary>
    private bool closing;
    private bool verifyNextFolder;
    /// <summary>
    /// True once the page has announced it can show its own close confirmation; every local
    /// navigation resets it, so a page that is still loading falls back to the MessageBox prompt.
    /// </summary>
    private bool closePromptReady;
    /// <summary>
    /// Guards ExitApplication against re-entry while an exit is in progress; it is reset only when
    /// the exit fails.
    /// </summary>
    private bool exitRequested;
    /// <summary>
    /// Process id reported by the service's /health endpoint; together with serviceStarted (UTC
    /// ticks of that process's start time) it identifies the service, so a reused id belonging to
    /// another process is not mistaken for it.
    /// </summary>
    private int servicePid;
    private long serviceStarted;
    private string theme = "dark";
    private FormWindowState trayWindowState = FormWindowState.Normal;
    /// <summary>
    /// Last bounds seen in the Normal state. OnResize reapplies them after the window leaves
    /// Maximized, and restoringBounds keeps OnResize and OnMove from overwriting them while that
    /// restore is pending.
    /// </summary>
    private Rectangle normalBounds;
    private FormWindowState previousVisibleState = FormWindowState.Normal;
    private bool restoringBounds;
    /// <summary>
    /// True when DWM accepted the corner preference; UpdateCorners then drops the fallback rounded
    /// Region and reports "native" to the page.
    /// </summary>
    private bool nativeCorners;
    private const int WmNclButtonDown = 0xA1;
    private const int HtCaption = 2;
    private const int DwmwaUseImmersiveDarkMode = 20;
    private const int DwmwaWindowCornerPreference = 33;
    private const int DwmwaBorderColor = 34;
    private const int DwmwaCaptionColor = 35;
    private const int DwmwaTextColor = 36;
    private const int WsMinimizeBox = 0x00020000;
    private const int WsMaximizeBox = 0x00010000;
    private const int WsThickFrame = 0x00040000;
    private const int WsCaption = 0x00C00000;
    private const int WsSysMenu = 0x00080000;
    private const int WmNcHitTest = 0x0084;
    private const int WmClose = 0x0010;
    private const int HtLeft = 10;
    private const int HtRight = 11;
    private const int HtTop = 12;
    private const int HtTopLeft = 13;
    private const int HtTopRight = 14;
    private const int HtBottom = 15;
    private const int HtBottomLeft = 16;
    private const int HtBottomRight = 17;
    private const int SwRestore = 9;
    private const int GwOwner = 4;
    private const int GwEnabledPopup = 6;
    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int size);
    [DllImport("dwmapi.dll")]
    private static extern int DwmGetWindowAttribute(IntPtr hwnd, int attr, out int value, int size);
    [DllImport("dwmapi.dll")]
    private static extern int DwmIsCompositionEnabled(out bool enabled);
    [StructLayout(LayoutKind.Sequential)]
    private struct FrameMargins {
        public int Left;
        public int Right;
        public int Top;
        public int Bottom;
    }
    [DllImport("dwmapi.dll")]
    private static extern int DwmExtendFrameIntoClientArea(IntPtr hwnd, ref FrameMargins margins);
    [DllImport("user32.dll")]
    private static extern bool SetProcessDpiAwarenessContext(IntPtr value);
    [DllImport("user32.dll")]
    private static extern bool ReleaseCapture();
    [DllImport("user32.dll")]
    private static extern IntPtr SendMessage(IntPtr hwnd, int message, IntPtr wparam, IntPtr lparam);
    [DllImport("user32.dll")]
    private static extern bool PrintWindow(IntPtr hwnd, IntPtr dc, uint flags);
    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr hwnd);
    [DllImport("user32.dll")]
    private static extern bool ShowWindow(IntPtr hwnd, int command);
    [DllImport("user32.dll")]
    private static extern IntPtr GetWindow(IntPtr hwnd, uint command);
    [DllImport("user32.dll")]
    private static extern IntPtr GetForegroundWindow();
    [DllImport("user32.dll")]
    private static extern bool IsWindowEnabled(IntPtr hwnd);
    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(IntPtr hwnd, IntPtr process);
    [DllImport("user32.dll")]
    private static extern bool AttachThreadInput(uint from, uint to, bool attach);
    [DllImport("kernel32.dll")]
    private static extern uint GetCurrentThreadId();
    /// <summary>
    /// Raises another window, here an Explorer window or the folder dialog. The calling thread's
    /// input is attached to the current foreground window's thread for the duration of the calls,
    /// so SetForegroundWindow is not refused by the system's foreground rules. The attachment is
    /// skipped when the foreground thread is unknown (zero) or is this thread, and it is always
    /// undone in the finally block.
    /// </summary>
    private static void BringForward(IntPtr handle) {
        uint current = GetCurrentThreadId();
        uint target = GetWindowThreadProcessId(GetForegroundWindow(), IntPtr.Zero);
        bool attached = target != 0 && target != current && AttachThreadInput(current, target, true);
        try {
            ShowWindow(handle, SwRestore);
            SetForegroundWindow(handle);
        } finally {
            if (attached) AttachThreadInput(current, target, false);
        }
    }
    /// <summary>
    /// Packs a color as a Win32 COLORREF, red in the low byte and blue in the third. Example: (24,
    /// 24, 26) gives 24 + (24 &lt;&lt; 8) + (26 &lt;&lt; 16) = 24 + 6144 + 1703936 = 1710104.
    /// </summary>
    private static int NativeColor(Color color) {
        return color.R | (color.G << 8) | (color.B << 16);
    }

    /// <summary>
    /// Builds the window, tray icon, account window and a custom caption. The caption is then
    /// hidden at height 0, so the hosted page draws its own title bar and sends drag and window
    /// actions as messages. Initialization of the web view waits for Shown, because it needs a
    /// visible window.
    /// </summary>
    private DesktopWindow(string folder, Uri url, EventWaitHandle wake, bool check) {
        root = folder;
        address = url;
        activation = wake;
        verify = check;
        // The handler is async void; PollLogin guards itself against overlap with its loginPolling
        // flag.
        loginTimer.Tick += async delegate {
            await PollLogin();
        };
        Text = "映仓";
        Icon = new Icon(Path.Combine(root, "tools", "icon.ico"));
        trayIcon.Icon = Icon;
        trayIcon.Text = "映仓";
        trayMenu.Items.Add("打开映仓", null, delegate { RestoreFromTray(); });
        trayMenu.Items.Add(new ToolStripSeparator());
        // The window is restored and brought forward first, so the page prompt or MessageBox that
        // RequestClose shows has a visible owner. force is passed through to the page's close
        // prompt.
        trayMenu.Items.Add("退出软件", null, delegate {
            RestoreFromTray();
            Activate();
            SetForegroundWindow(Handle);
            RequestClose(true);
        });
        trayMenu.Configure(Path.Combine(root, "tools", "icon-32.png"));
        trayIcon.ContextMenuStrip = trayMenu;
        trayIcon.MouseClick += TrayMouseClick;
        trayIcon.Visible = true;
        // The border style removes the frame here, but the CreateParams override adds the caption,
        // frame and box styles back to the native window.
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterScreen;
        Size = new Size(1280, 900);
        MinimumSize = new Size(760, 620);
        BackColor = Color.FromArgb(16, 19, 27);
        web.Dock = DockStyle.Fill;
        web.DefaultBackgroundColor = BackColor;
        Controls.Add(web);
        // Forwards chat surface state changes to the page as "chat-state" messages; they are
        // dropped once closing starts or before the main WebView is ready.
        chatSurface = new ChatSurface(this, delegate(string account, bool error, bool canGoBack, bool awayFromList) {
            if (!closing && web.CoreWebView2 != null) web.CoreWebView2.PostWebMessageAsJson(json.Serialize(new {
                type = "chat-state",
                account,
                error,
                canGoBack,
                awayFromList
            }));
        });
        accountWindow = new AccountWindow(this);
        accountWindow.Text = "映仓 · 抖音账号";
        accountWindow.Icon = Icon;
        accountWindow.Size = new Size(1080, 800);
        accountWindow.MinimumSize = new Size(780, 620);
        accountWindow.StartPosition = FormStartPosition.CenterScreen;
        // The account window starts fully transparent. EnsureAccount shows it at opacity 0, so
        // account views get a live host without being seen, and only ShowAccount sets the opacity
        // to 1.
        accountWindow.Opacity = 0;
        // Until the app is exiting, closing the account window only ends the panel through
        // FinishAccount(false), so the window and its views survive for reuse.
        accountWindow.FormClosing += delegate(object s, FormClosingEventArgs e) {
            if (!exiting && !closing) { e.Cancel = true; FinishAccount(false); }
        };
        accountPanel.Dock = DockStyle.Fill;
        accountPanel.Visible = true;
        accountArea.Dock = DockStyle.Fill;
        accountPanel.Controls.Add(accountArea);
        Panel accountBar = new Panel { Dock = DockStyle.Top, Height = 58, Padding = new Padding(14, 10, 14, 10) };
        accountLabel.Text = "账号登录";
        accountLabel.Dock = DockStyle.Fill;
        accountLabel.TextAlign = ContentAlignment.MiddleLeft;
        accountLabel.Font = new Font("Microsoft YaHei UI", 9F);
        accountBar.Controls.Add(accountLabel);
        accountBack.Text = "返回下载器";
        accountBack.Dock = DockStyle.Right;
        accountBack.Width = 112;
        accountBack.FlatStyle = FlatStyle.Flat;
        accountDone.Text = "完成并继续";
        accountDone.Dock = DockStyle.Right;
        accountDone.Width = 132;
        accountDone.FlatStyle = FlatStyle.Flat;
        accountBack.Click += delegate { FinishAccount(false); };
        accountDone.Click += delegate { FinishAccount(true); };
        accountBar.Controls.Add(accountBack); accountBar.Controls.Add(accountDone);
        accountPanel.Controls.Add(accountBar);
        // Docking is laid out in reverse z-order, so the Fill area must be frontmost to be docked
        // last and take only the space left below the 58 px bar.
        accountArea.BringToFront();
        accountWindow.Controls.Add(accountPanel);
        caption.Dock = DockStyle.Top;
        caption.Height = 32;
        PictureBox icon = new PictureBox { Image = Image.FromFile(Path.Combine(root, "tools", "icon-32.png")), SizeMode = PictureBoxSizeMode.Zoom, Size = new Size(18, 18), Location = new Point(9, 7) };
        caption.Controls.Add(icon);
        captionText.Text = Text;
        captionText.AutoSize = false;
        captionText.TextAlign = ContentAlignment.MiddleLeft;
        captionText.Location = new Point(34, 0);
        captionText.Size = new Size(190, 32);
        captionText.Font = new Font("Microsoft YaHei UI", 9F, FontStyle.Regular);
        caption.Controls.Add(captionText);
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Right, Width = 138, FlowDirection = FlowDirection.LeftToRight, WrapContents = false, Margin = Padding.Empty, Padding = Padding.Empty };
        minimize.AccessibleName = "最小化窗口";
        maximize.AccessibleName = "最大化窗口";
        close.AccessibleName = "关闭窗口";
        minimize.Click += delegate { WindowState = FormWindowState.Minimized; };
        maximize.Click += delegate { ToggleMaximize(); };
        close.Click += delegate { Close(); };
        buttons.Controls.Add(minimize); buttons.Controls.Add(maximize); buttons.Controls.Add(close);
        caption.Controls.Add(buttons);
        // Releasing capture and sending a non-client left-button-down with the caption hit code
        // hands the drag to the system's own move loop. The page's "drag" action uses the same
        // pair of calls.
        MouseEventHandler drag = delegate(object s, MouseEventArgs e) { if (e.Button == MouseButtons.Left) { ReleaseCapture(); SendMessage(Handle, WmNclButtonDown, new IntPtr(HtCaption), IntPtr.Zero); } };
        caption.MouseDown += drag; captionText.MouseDown += drag; caption.DoubleClick += delegate { ToggleMaximize(); }; captionText.DoubleClick += delegate { ToggleMaximize(); };
        Controls.Add(caption);
        // The custom caption is kept but hidden at zero height; the page's title bar replaces it.
        caption.Visible = false;
        caption.Height = 0;
        // Keeps the WebView frontmost so its Fill docking is laid out after the zero-height
        // caption.
        web.BringToFront();
        // Stops itself on each tick, so VerifyWindow runs once for each restart of the timer.
        verifyTimer.Tick += async delegate {
            verifyTimer.Stop();
            if (!closing) await VerifyWindow();
        };
        Shown += async delegate { await Initialize(); };
        // User-initiated closes are cancelled and routed through RequestClose, which asks for
        // confirmation and shuts the service down first. This covers the system close command and
        // the caption button's Close(). Closes for other reasons, or with exiting set, go through.
        FormClosing += delegate(object s, FormClosingEventArgs e) {
            if (!exiting && e.CloseReason == CloseReason.UserClosing) {
                e.Cancel = true;
                RequestClose();
            }
        };
        // Teardown sets closing first so the loops and callbacks stop. activation.Set then wakes
        // the wake thread, which sees closing and returns instead of blocking forever.
        FormClosed += delegate {
            closing = true;
            trayIcon.Visible = false;
            trayIcon.Dispose();
            trayMenu.Dispose();
            verifyTimer.Stop();
            loginTimer.Stop();
            loginSync = null;
            activation.Set();
            chatSurface.Dispose();
            accountWindow.Dispose();
            web.Dispose();
        };
        // Blocks on the named auto-reset event that a second launch sets in Main, then marshals
        // RestoreFromTray to the UI thread. BeginInvoke throws InvalidOperationException once the
        // handle is gone, which ends the thread.
        new Thread(delegate() {
            Action restore = delegate { RestoreFromTray(); };
            while (!closing) {
                activation.WaitOne();
                if (closing) return;
                try { BeginInvoke(restore); } catch (InvalidOperationException) { return; }
            }
        }) { IsBackground = true }.Start();
    }
    protected override void OnHandleCreated(EventArgs e) {
        base.OnHandleCreated(e);
        // A recreated handle (ShowInTaskbar changes recreate it) keeps the current theme.
        ApplyTheme(theme);
        UpdateCorners();
    }
    /// <summary>
    /// Records normalBounds while the window is Normal. On a change from Maximized to Normal, the
    /// bounds saved before maximizing are reapplied through BeginInvoke, after the current resize
    /// completes. Example: a window at 100,100 sized 1280×900 is maximized, then restored; the
    /// first Normal resize posts Bounds = (100,100,1280,900). restoringBounds stops this handler
    /// and OnMove from recording the intermediate bounds meanwhile.
    /// </summary>
    protected override void OnResize(EventArgs e) {
        base.OnResize(e);
        if (!IsHandleCreated) return;
        if (WindowState != FormWindowState.Minimized) {
            if (WindowState == FormWindowState.Normal && previousVisibleState == FormWindowState.Maximized && !normalBounds.IsEmpty && !restoringBounds) {
                Rectangle saved = normalBounds;
                previousVisibleState = FormWindowState.Normal;
                restoringBounds = true;
                BeginInvoke((Action)(delegate() {
                    if (WindowState == FormWindowState.Normal) { Bounds = saved; normalBounds = saved; }
                    restoringBounds = false;
                    UpdateCorners();
                }));
            }
            previousVisibleState = WindowState;
            if (WindowState == FormWindowState.Normal && !restoringBounds) normalBounds = Bounds;
        }
        UpdateCorners();
    }
    /// <summary>
    /// Records position changes only in a steady Normal state, not during a pending restore or the
    /// move out of Maximized.
    /// </summary>
    protected override void OnMove(EventArgs e) {
        base.OnMove(e);
        if (IsHandleCreated && !restoringBounds && WindowState == FormWindowState.Normal && previousVisibleState == FormWindowState.Normal) normalBounds = Bounds;
    }
    /// <summary>
    /// Picks native or emulated rounded corners. If DWM composition is on and the corner attribute
    /// call succeeds (returns 0), the frame is extended by one pixel on each side and any custom
    /// Region is removed. Otherwise a rounded Region is built, except when maximized. The arc
    /// diameter is 32 device-independent pixels, capped at the window size; at 144 DPI it is 32 ×
    /// 144 / 96 = 48 px. The page is then told the maximized state and the corner mode.
    /// </summary>
    private void UpdateCorners() {
        if (Width < 1 || Height < 1 || WindowState == FormWindowState.Minimized) return;
        bool maximized = WindowState == FormWindowState.Maximized;
        // Maximized and normal windows ask DWM for different corner preference values.
        int corner = maximized ? 1 : 2;
        bool composited;
        nativeCorners = DwmIsCompositionEnabled(out composited) == 0 && composited && DwmSetWindowAttribute(Handle, DwmwaWindowCornerPreference, ref corner, 4) == 0;
        FrameMargins margins = new FrameMargins { Left = 1, Right = 1, Top = 1, Bottom = 1 };
        if (nativeCorners) DwmExtendFrameIntoClientArea(Handle, ref margins);
        // The previous Region is disposed only after the new one is assigned, so the form never
        // holds a disposed region.
        Region old = Region;
        if (maximized || nativeCorners) Region = null;
        else {
            using (GraphicsPath path = new GraphicsPath()) {
                float diameter = Math.Min(32 * DeviceDpi / 96f, Math.Min(Width, Height));
                path.AddArc(0, 0, diameter, diameter, 180, 90); path.AddArc(Width - diameter, 0, diameter, diameter, 270, 90);
                path.AddArc(Width - diameter, Height - diameter, diameter, diameter, 0, 90); path.AddArc(0, Height - diameter, diameter, diameter, 90, 90);
                path.CloseFigure(); Region = new Region(path);
            }
        }
        if (old != null) old.Dispose();
        if (web != null && web.CoreWebView2 != null) web.CoreWebView2.PostWebMessageAsJson("{\"type\":\"window-state\",\"maximized\":" + (maximized ? "true" : "false") + ",\"corner_mode\":\"" + (nativeCorners ? "native" : "fallback") + "\"}");
    }
    /// <summary>
    /// async void because it is called from event handlers. The page's own prompt is used when the
    /// page has said it is ready; otherwise a MessageBox with Cancel as the default button asks,
    /// and only OK continues to ExitApplication.
    /// </summary>
    private async void RequestClose(bool force = false) {
        if (closing || exiting || exitRequested) return;
        if (web.CoreWebView2 != null && closePromptReady) { web.CoreWebView2.PostWebMessageAsJson(json.Serialize(new { type = "close-requested", force })); return; }
        if (MessageBox.Show(this, "确认退出映仓？已保存的文件会保留。", "确认退出", MessageBoxButtons.OKCancel, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.OK) return;
        await ExitApplication();
    }
    /// <summary>
    /// Returns the service process only when every check passes: the id is still alive, its
    /// executable is python.exe or pythonw.exe under root\runtime (compared ignoring case), it has
    /// not exited, and its start time matches serviceStarted when one was recorded. The caller must
    /// dispose the result. Errors such as a missing process or denied module access yield null.
    /// </summary>
    private Process OwnedService() {
        if (servicePid <= 0) return null;
        try {
            Process candidate = Process.GetProcessById(servicePid);
            string path = Path.GetFullPath(candidate.MainModule.FileName);
            bool owned = string.Equals(path, Path.Combine(root, "runtime", "python.exe"), StringComparison.OrdinalIgnoreCase) || string.Equals(path, Path.Combine(root, "runtime", "pythonw.exe"), StringComparison.OrdinalIgnoreCase);
            if (owned && !candidate.HasExited && (serviceStarted == 0 || candidate.StartTime.ToUniversalTime().Ticks == serviceStarted)) return candidate;
            candidate.Dispose();
            return null;
        } catch (ArgumentException) { return null; } catch (Win32Exception) { return null; } catch (InvalidOperationException) { return null; }
    }
    /// <summary>
    /// Reads /health and accepts it only when the reported name matches the app's name. The
    /// reported pid is adopted only when none is known yet or it equals the known one, so a later,
    /// different pid never replaces the first. The start time is recorded only when OwnedService
    /// confirms the process.
    /// </summary>
    private async Task RememberService(HttpClient client) {
        string healthText = await client.GetStringAsync(new Uri(address, "/health"));
        Dictionary<string, object> health = json.Deserialize<Dictionary<string, object>>(healthText);
        if (health.ContainsKey("name") && (string)health["name"] == "映仓") {
            int pid = Convert.ToInt32(health["pid"]);
            if (servicePid == 0 || servicePid == pid) { servicePid = pid; using (Process owned = OwnedService()) if (owned != null) serviceStarted = owned.StartTime.ToUniversalTime().Ticks; }
        }
    }
    /// <summary>
    /// Runs the whole exit. If a known pid no longer matches a live service, the window closes at
    /// once. Otherwise it refreshes the service identity, optionally saves a "quit" config when
    /// remember is set, and sends quit. It then polls every 250 ms until the service process is
    /// gone. If no pid was ever learned, OwnedService returns null on the first pass and the window
    /// closes right away.
    /// </summary>
    private async Task ExitApplication(bool remember = false) {
        if (exitRequested || closing || exiting) return;
        exitRequested = true;
        try {
            using (Process running = OwnedService()) {
                // The service the window knew about is already gone, so there is nothing to wait
                // for.
                if (servicePid > 0 && running == null) { exiting = true; Close(); return; }
            }
            bool acknowledged = false;
            using (HttpClient client = new HttpClient(new HttpClientHandler { UseProxy = false })) {
                client.Timeout = TimeSpan.FromSeconds(3);
                try { await RememberService(client); } catch (HttpRequestException) { } catch (TaskCanceledException) { }
                if (remember) {
                    try { await SendExitRequest(client, "config", new { action = "quit" }); } catch (HttpRequestException) { } catch (TaskCanceledException) { }
                }
                // acknowledged records whether the service accepted the quit request; it selects
                // the longer wait below.
                try { await SendExitRequest(client, "quit", new { }); acknowledged = true; } catch (HttpRequestException) { } catch (TaskCanceledException) { }
            }
            Stopwatch waited = Stopwatch.StartNew();
            while (!closing && !IsDisposed) {
                using (Process service = OwnedService()) {
                    if (service == null) { exiting = true; Close(); return; }
                }
                // The force prompt appears after 5 s without an acknowledgement, or after 60 s
                // with one. Answering No restarts the stopwatch and counts as acknowledged, so
                // each later prompt comes another 60 s on.
                if (waited.ElapsedMilliseconds >= (acknowledged ? 60000 : 5000)) {
                    DialogResult result = MessageBox.Show(this, (acknowledged ? "后台还在处理退出。" : "未收到后台的退出确认。") + "强制退出可能中断正在保存的任务。是否强制退出？", "退出映仓", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
                    // The modal prompt pumps messages, so the form may have closed while it was
                    // open; this is checked again before acting.
                    if (closing || IsDisposed) return;
                    if (result == DialogResult.Yes) {
                        // Kills only a process that still passes the identity checks, then waits
                        // up to 3 s on a worker thread so the UI stays responsive.
                        using (Process kill = OwnedService()) { if (kill != null) { kill.Kill(); await Task.Run(delegate() { return kill.WaitForExit(3000); }); } }
                        if (!closing && !IsDisposed) { exiting = true; Close(); }
                        return;
                    }
                    waited.Restart(); acknowledged = true;
                }
                await Task.Delay(250);
            }
        } catch (Exception e) { exitRequested = false; File.AppendAllText(Path.Combine(root, "data", "ui.log"), DateTime.Now.ToString("s") + " Exit " + e.GetType().Name + Environment.NewLine); if (web.CoreWebView2 != null) web.CoreWebView2.PostWebMessageAsJson(json.Serialize(new { type = "exit-failed", message = "退出未完成，请再试一次。已保存的文件会保留。" })); }
    }
    /// <summary>
    /// Posts a JSON body to /api/&lt;route&gt; with the app token on the caller's short-timeout
    /// client rather than the shared one. A non-success status throws HttpRequestException.
    /// </summary>
    private async Task SendExitRequest(HttpClient client, string route, object body) {
        using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, new Uri(address, "/api/" + route))) {
            request.Headers.Add("X-App-Token", apiToken);
            request.Content = new StringContent(json.Serialize(body), Encoding.UTF8, "application/json");
            using (HttpResponseMessage response = await client.SendAsync(request)) response.EnsureSuccessStatusCode();
        }
    }
    private void TrayMouseClick(object sender, MouseEventArgs e) {
        if (e.Button == MouseButtons.Left) RestoreFromTray();
    }
    /// <summary>
    /// Remembers the state to come back to. When the window is already minimized, the last visible
    /// state is used instead, so the restore does not reopen it minimized. The account window is
    /// hidden too, but only if it is actually visible, meaning shown with opacity above 0.
    /// </summary>
    private void MinimizeToTray() {
        if (closing || exiting || inTray) return;
        trayWindowState = WindowState == FormWindowState.Minimized ? previousVisibleState : WindowState;
        accountHiddenForTray = accountShown && accountWindow.Visible && accountWindow.Opacity > 0;
        trayIcon.Visible = true;
        trayIcon.Text = "映仓 · 后台运行中";
        inTray = true;
        if (accountHiddenForTray) accountWindow.Hide();
        Hide();
        ShowInTaskbar = false;
        if (verify) {
            verifyTimer.Stop();
            verifyTimer.Start();
        }
    }
    /// <summary>
    /// Restores the saved state and puts the window back in the taskbar. The account window is
    /// reshown only if MinimizeToTray hid it and the panel is still open.
    /// </summary>
    private void RestoreFromTray() {
        if (closing || exiting) return;
        bool restoreAccount = accountHiddenForTray;
        accountHiddenForTray = false;
        if (inTray) {
            WindowState = trayWindowState;
            inTray = false;
        } else if (WindowState == FormWindowState.Minimized) WindowState = previousVisibleState;
        ShowInTaskbar = true;
        Show();
        Activate();
        SetForegroundWindow(Handle);
        trayIcon.Visible = true;
        trayIcon.Text = "映仓";
        if (restoreAccount && accountShown) { accountWindow.Show(); accountWindow.Activate(); }
        if (verify) {
            verifyTimer.Stop();
            verifyTimer.Start();
        }
    }
    /// <summary>
    /// Maximizing is limited to the working area of the screen the window is on, so the borderless
    /// window leaves the taskbar uncovered.
    /// </summary>
    private void ToggleMaximize() {
        MaximizedBounds = Screen.FromHandle(Handle).WorkingArea;
        WindowState = WindowState == FormWindowState.Maximized ? FormWindowState.Normal : FormWindowState.Maximized;
    }
    protected override CreateParams CreateParams {
        get {
            CreateParams parameters = base.CreateParams;
            parameters.Style |= WsCaption | WsSysMenu | WsThickFrame | WsMinimizeBox | WsMaximizeBox;
            return parameters;
        }
    }
    /// <summary>
    /// In the Normal state, hits within 6 px of the left, right and bottom edges and 5 px of the
    /// top are reported as resize borders, and corners combine two edges. Example: with a 1280×900
    /// client, (2,3) is top-left, (640,899) is bottom, and (640,400) falls through to the base
    /// procedure. lParam carries signed 16-bit screen x and y, so negative coordinates on monitors
    /// left of or above the primary one stay correct.
    /// </summary>
    protected override void WndProc(ref Message message) {
        if (message.Msg == 0x0083) {
            message.Result = IntPtr.Zero;
            return;
        }
        if (message.Msg == WmNcHitTest && WindowState == FormWindowState.Normal) {
            long coordinates = message.LParam.ToInt64();
            Point point = PointToClient(new Point(unchecked((short)(coordinates & 0xffff)), unchecked((short)((coordinates >> 16) & 0xffff))));
            bool left = point.X < 6;
            bool right = point.X >= ClientSize.Width - 6;
            bool top = point.Y < 5;
            bool bottom = point.Y >= ClientSize.Height - 6;
            int result = top ? (left ? HtTopLeft : right ? HtTopRight : HtTop) : bottom ? (left ? HtBottomLeft : right ? HtBottomRight : HtBottom) : left ? HtLeft : right ? HtRight : 0;
            if (result != 0) {
                message.Result = new IntPtr(result);
                return;
            }
        }
        base.WndProc(ref message);
    }
    /// <summary>
    /// Any value other than "light" becomes "dark". It sets the DWM dark mode, border, caption and
    /// text attributes (their results are ignored) and colors the caption, caption buttons and
    /// account bar. With preference "auto" the WebView profile follows the system scheme; otherwise
    /// it is forced. The profile is written only when the scheme changes.
    /// </summary>
    private void ApplyTheme(string value, string preference = "") {
        theme = value == "light" ? "light" : "dark";
        if (chatSurface != null) chatSurface.ApplyTheme(theme, preference);
        trayMenu.SetTheme(theme);
        Color surface = theme == "dark" ? Color.FromArgb(24, 24, 26) : Color.FromArgb(240, 240, 242);
        Color text = theme == "dark" ? Color.FromArgb(238, 238, 241) : Color.FromArgb(37, 37, 41);
        int immersive = theme == "dark" ? 1 : 0;
        int backgroundColor = NativeColor(surface);
        int textColor = NativeColor(text);
        DwmSetWindowAttribute(Handle, DwmwaUseImmersiveDarkMode, ref immersive, 4);
        int border = NativeColor(theme == "dark" ? Color.FromArgb(56, 56, 62) : Color.FromArgb(220, 220, 226));
        DwmSetWindowAttribute(Handle, DwmwaBorderColor, ref border, 4);
        DwmSetWindowAttribute(Handle, DwmwaCaptionColor, ref backgroundColor, 4);
        DwmSetWindowAttribute(Handle, DwmwaTextColor, ref textColor, 4);
        BackColor = surface;
        caption.BackColor = surface;
        captionText.ForeColor = text;
        foreach (CaptionButton button in new[] { minimize, maximize, close }) {
            button.BackColor = surface;
            button.ForeColor = text;
            button.FlatAppearance.MouseOverBackColor = button == close ? Color.FromArgb(181, 46, 58) : (theme == "dark" ? Color.FromArgb(48, 48, 52) : Color.FromArgb(233, 233, 237));
            button.FlatAppearance.MouseDownBackColor = button.FlatAppearance.MouseOverBackColor;
        }
        accountPanel.BackColor = surface; accountLabel.ForeColor = text;
        foreach (Button button in new[] { accountBack, accountDone }) {
            button.BackColor = surface; button.ForeColor = text;
            button.FlatAppearance.BorderColor = theme == "dark" ? Color.FromArgb(56, 56, 62) : Color.FromArgb(220, 220, 226);
        }
        if (web.CoreWebView2 != null) {
            var scheme = preference == "auto" ? CoreWebView2PreferredColorScheme.Auto : (theme == "dark" ? CoreWebView2PreferredColorScheme.Dark : CoreWebView2PreferredColorScheme.Light);
            if (web.CoreWebView2.Profile.PreferredColorScheme != scheme) web.CoreWebView2.Profile.PreferredColorScheme = scheme;
        }
        if (verify && web.CoreWebView2 != null) {
            verifyTimer.Stop();
            verifyTimer.Start();
        }
    }

    private bool Local(string url) {
        Uri uri;
        return Uri.TryCreate(url, UriKind.Absolute, out uri) && uri.Scheme == address.Scheme && uri.Host == address.Host && uri.Port == address.Port;
    }

    /// <summary>
    /// Sends a GET when body is null and a POST with a JSON body otherwise, always with the app
    /// token. A non-success status throws HttpRequestException; otherwise it returns the response
    /// text.
    /// </summary>
    private async Task<string> Request(string route, object body = null) {
        using (HttpRequestMessage request = new HttpRequestMessage(body == null ? HttpMethod.Get : HttpMethod.Post, new Uri(address, "/api/" + route))) {
            request.Headers.Add("X-App-Token", apiToken);
            if (body != null) request.Content = new StringContent(json.Serialize(body), Encoding.UTF8, "application/json");
            using (HttpResponseMessage response = await http.SendAsync(request)) {
                response.EnsureSuccessStatusCode();
                return await response.Content.ReadAsStringAsync();
            }
        }
    }
    /// <summary>
    /// Scrapes the app-token meta tag from the service's root page. The pattern needs name before
    /// content with double quotes; no match leaves an empty value and throws.
    /// </summary>
    private async Task RefreshToken() {
        string text = await http.GetStringAsync(address);
        Match match = Regex.Match(text, "name=\"app-token\" content=\"([^\"]+)\"");
        apiToken = match.Groups[1].Value;
        if (apiToken.Length == 0) throw new InvalidOperationException("本机服务未返回窗口凭据");
    }

    /// <summary>
    /// Polls desktop/commands about every 120 ms and runs the returned commands one at a time, in
    /// order. Each command's result is posted to desktop/result with its id, and error is true when
    /// the command threw or was unknown. After an HTTP or unexpected failure it re-reads the token
    /// and waits an extra 700 ms; a failed refresh is ignored and retried on the next round. A
    /// cancelled request ends the loop only when closing.
    /// </summary>
    private async Task BridgeLoop() {
        while (!closing) {
            bool failed = false;
            try {
                Dictionary<string, object> polled = json.Deserialize<Dictionary<string, object>>(await Request("desktop/commands"));
                foreach (Dictionary<string, object> command in (System.Collections.IEnumerable)polled["commands"]) {
                    string id = (string)command["id"], action = (string)command["action"];
                    var values = (Dictionary<string, object>)command["values"];
                    // Commands that return nothing, such as notify, release_account and shutdown,
                    // report this default.
                    object result = new { ok = true };
                    bool local = false;
                    try {
                        if (action == "ensure_account") result = await EnsureAccount((string)values["account"]);
                        else if (action == "open_chat") {
                            string account = (string)values["account"];
                            await EnsureAccount(account);
                            // Opens chat with the environment of that account's own view; the
                            // "reload" flag is optional and defaults to false.
                            await chatSurface.Open(account, accountViews[account].CoreWebView2.Environment, values.ContainsKey("reload") && (bool)values["reload"]);
                            result = new { ok = true, account };
                        }
                        else if (action == "show_account") { await ShowAccount((string)values["account"], (string)values["mode"]); result = new { message = "请在独立账号窗口完成后点击完成并继续" }; }
                        else if (action == "release_account") ReleaseAccount((string)values["account"]);
                        else if (action == "choose_folder") result = ChooseFolder((string)values["path"]);
                        else if (action == "open_folder") result = await OpenFolder((string)values["path"]);
                        else if (action == "update_info") result = new { pid = Process.GetCurrentProcess().Id };
                        else if (action == "notify") {
                            trayIcon.BalloonTipTitle = (string)values["title"];
                            trayIcon.BalloonTipText = (string)values["text"];
                            trayIcon.BalloonTipIcon = ToolTipIcon.Info;
                            trayIcon.ShowBalloonTip(6000);
                        }
                        else if (action != "shutdown") throw new InvalidOperationException("未知窗口命令");
                        // Reached only when the command completed, so an unknown action, which
                        // throws, is reported with error true.
                        local = true;
                    } catch (Exception e) { File.AppendAllText(Path.Combine(root, "data", "ui.log"), DateTime.Now.ToString("s") + " " + action + " " + e.GetType().Name + Environment.NewLine); }
                    await Request("desktop/result", new { id, result, error = !local });
                    // The shutdown result is posted before closing, and exiting skips the
                    // confirmation prompt.
                    if (action == "shutdown") { exiting = true; Close(); return; }
                }
            } catch (HttpRequestException) { failed = true; }
            catch (TaskCanceledException) { if (closing) return; }
            catch (Exception e) { File.AppendAllText(Path.Combine(root, "data", "ui.log"), DateTime.Now.ToString("s") + " bridge " + e.GetType().Name + Environment.NewLine); failed = true; }
            if (failed) {
                try { await RefreshToken(); } catch (Exception) { }
                await Task.Delay(700);
            }
            await Task.Delay(120);
        }
    }

    /// <summary>
    /// Requires an existing folder, opens it through the Shell.Application COM object, then
    /// searches for the matching Explorer window. It tries 35 rounds of 120 ms, about 4.2 s, and
    /// returns once that window is in the foreground; if it never is, it throws. Every COM object
    /// fetched is released in a finally block, and windows whose path cannot be read are skipped.
    /// </summary>
    private async Task<object> OpenFolder(string value) {
        string folder = Path.GetFullPath(value);
        if (!Directory.Exists(folder)) throw new DirectoryNotFoundException();
        RestoreFromTray();
        dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("Shell.Application"));
        try {
            shell.Open(folder);
            for (int attempt = 0; attempt < 35; attempt++) {
                dynamic windows = shell.Windows();
                try {
                    for (int index = 0; index < (int)windows.Count; index++) {
                        dynamic explorer = windows.Item(index);
                        try {
                            string target = Path.GetFullPath((string)explorer.Document.Folder.Self.Path);
                            // Paths are compared ignoring case, with trailing separators trimmed,
                            // so "D:\Videos\" matches "D:\videos".
                            if (!string.Equals(target.TrimEnd(Path.DirectorySeparatorChar), folder.TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase)) continue;
                            IntPtr handle = new IntPtr((long)explorer.HWND);
                            BringForward(handle);
                            if (GetForegroundWindow() == handle) return new { ok = true, foreground = true, path = folder, hwnd = handle.ToInt64() };
                        } catch (COMException) { } catch (ArgumentException) { } finally {
                            if (explorer != null && Marshal.IsComObject(explorer)) Marshal.ReleaseComObject(explorer);
                        }
                    }
                } finally {
                    if (Marshal.IsComObject(windows)) Marshal.ReleaseComObject(windows);
                }
                await Task.Delay(120);
            }
            throw new InvalidOperationException("文件夹已打开但无法切到前台");
        } finally {
            if (Marshal.IsComObject(shell)) Marshal.ReleaseComObject(shell);
        }
    }

    /// <summary>
    /// The id must be 1–64 ASCII letters or digits, so it names a single folder under
    /// data\native-accounts. A cached account returns its stored connection info. Otherwise a new
    /// environment and view are built on that folder. "--remote-debugging-port=0" lets the runtime
    /// pick a free port and write it to DevToolsActivePort, and the other two switches ask Chromium
    /// not to throttle hidden or occluded renderers.
    /// </summary>
    private async Task<object> EnsureAccount(string account) {
        if (!Regex.IsMatch(account, "^[a-zA-Z0-9]{1,64}$")) throw new ArgumentException("账号标识无效");
        if (accountViews.ContainsKey(account)) return accountConnections[account];
        // The window is shown, while still transparent, before the view is added, so the view is
        // created inside a live window.
        if (!accountWindow.Visible) accountWindow.Show();
        string profile = Path.Combine(root, "data", "native-accounts", account);
        Directory.CreateDirectory(profile);
        var options = new CoreWebView2EnvironmentOptions(null, null, null, false, null);
        options.AdditionalBrowserArguments = "--remote-debugging-port=0 --disable-backgrounding-occluded-windows --disable-renderer-backgrounding";
        CoreWebView2Environment environment = await CoreWebView2Environment.CreateAsync(null, profile, options);
        WebView2 view = new WebView2 { Dock = DockStyle.Fill, Visible = true, DefaultBackgroundColor = Color.White };
        accountArea.Controls.Add(view);
        try {
            await view.EnsureCoreWebView2Async(environment);
            view.CoreWebView2.IsMuted = true;
            view.CoreWebView2.Settings.IsStatusBarEnabled = false;
            view.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
            view.CoreWebView2.NewWindowRequested += delegate(object s, CoreWebView2NewWindowRequestedEventArgs e) {
                e.Handled = true; Uri uri;
                // Every popup request is handled here. Only https links on the site's own domain
                // or its subdomains load, in the same view; the leading dot stops a host that
                // merely ends in the same letters from matching.
                if (Uri.TryCreate(e.Uri, UriKind.Absolute, out uri) && uri.Scheme == "https" && (uri.Host == "douyin.com" || uri.Host.EndsWith(".douyin.com"))) view.CoreWebView2.Navigate(e.Uri);
            };
            // The DevTools target id identifies this view's page, so the connection info can point
            // at it.
            string targetText = await view.CoreWebView2.CallDevToolsProtocolMethodAsync("Target.getTargetInfo", "{}");
            Dictionary<string, object> info = json.Deserialize<Dictionary<string, object>>(targetText);
            string targetId = (string)((Dictionary<string, object>)info["targetInfo"])["targetId"];
            string portFile = Path.Combine(profile, "DevToolsActivePort");
            // The port file may be written either in the profile root or in its EBWebView subfolder.
            // The wait lasts up to 50 × 100 ms = 5 s. If the file never appears, ReadAllLines throws,
            // the account is not cached and its view is disposed.
            if (!File.Exists(portFile)) portFile = Path.Combine(profile, "EBWebView", "DevToolsActivePort");
            for (int attempt = 0; attempt < 50 && !File.Exists(portFile); attempt++) await Task.Delay(100);
            string[] lines = File.ReadAllLines(portFile);
            // The first line of the port file is the port and the second is the browser's path; a
            // non-numeric first line throws and the view is disposed.
            object result = new { port = int.Parse(lines[0]), path = lines[1], targetId };
            accountViews[account] = view;
            accountConnections[account] = result;
            return result;
        } catch (Exception) {
            view.Dispose();
            throw;
        }
    }
    /// <summary>
    /// Brings the main window back from the tray first, creates the view if needed and makes only
    /// the chosen account's view visible. In "login" mode a new LoginSync stamped with the current
    /// time starts login polling; any other mode uses the verification labels and no polling.
    /// </summary>
    private async Task ShowAccount(string account, string mode) {
        if (inTray) RestoreFromTray();
        await EnsureAccount(account);
        foreach (KeyValuePair<string, WebView2> pair in accountViews) pair.Value.Visible = pair.Key == account;
        activeAccount = account;
        accountMode = mode;
        loginTimer.Stop();
        loginSync = mode == "login" ? new LoginSync(LoginTime()) : null;
        if (loginSync != null) loginTimer.Start();
        accountLabel.Text = mode == "login" ? "账号登录 · 完成后返回作品列表" : "安全验证 · 完成后继续读取作品";
        accountDone.Text = mode == "login" ? "登录完成" : "已完成，继续读取";
        accountShown = true;
        accountWindow.Silent = false;
        accountWindow.Opacity = 1;
        accountWindow.Text = mode == "login" ? "映仓 · 抖音登录" : "映仓 · 安全验证";
        if (accountWindow.WindowState == FormWindowState.Minimized) accountWindow.WindowState = FormWindowState.Normal;
        accountWindow.Show();
        accountWindow.Activate();
        if (verify) {
            verifyTimer.Stop();
            verifyTimer.Start();
        }
    }
    /// <summary>
    /// async void because buttons and the window-closing handler call it. State is copied and
    /// cleared first, so a repeated call returns at the accountShown check. The window is hidden
    /// with opacity 0 rather than Hide, keeping the views hosted. In login mode one last sync-login
    /// runs; if the service reports finished but not confirmed, it also asks for a "check". The
    /// page is then told the panel closed and whether to resume.
    /// </summary>
    private async void FinishAccount(bool resume) {
        if (!accountShown) return;
        string account = activeAccount, mode = accountMode;
        LoginSync sync = loginSync;
        loginTimer.Stop(); loginSync = null; accountShown = false;
        accountWindow.Silent = true; accountWindow.Opacity = 0;
        RestoreFromTray();
        if (mode == "login" && sync != null) {
            try {
                string result = await Request("account", new { action = "sync-login", account, since = sync.Since });
                var data = json.Deserialize<Dictionary<string, object>>(result);
                if (data.ContainsKey("finished") && (bool)data["finished"] && !(data.ContainsKey("confirmed") && (bool)data["confirmed"])) await Request("account", new { action = "check", account });
            } catch (HttpRequestException) { } catch (TaskCanceledException) { }
        }
        if (closing || web.CoreWebView2 == null) return;
        web.CoreWebView2.PostWebMessageAsJson(json.Serialize(new { type = "account-panel-closed", account, mode, resume }));
        if (verify) { verifyTimer.Stop(); verifyTimer.Start(); }
    }
    /// <summary>
    /// Releases the chat and tells the page even when no view exists for the account. If the
    /// account is the active one, the panel is hidden without an "account-panel-closed" message.
    /// The view is disposed and removed from both dictionaries together.
    /// </summary>
    private void ReleaseAccount(string account) {
        chatSurface.Release(account);
        if (!closing && web.CoreWebView2 != null) web.CoreWebView2.PostWebMessageAsJson(json.Serialize(new { type = "chat-released", account }));
        if (!accountViews.ContainsKey(account)) return;
        if (activeAccount == account) {
            loginTimer.Stop(); loginSync = null; accountShown = false;
            accountWindow.Opacity = 0; accountWindow.Silent = true;
        }
        accountViews[account].Dispose();
        accountViews.Remove(account);
        accountConnections.Remove(account);
    }
    /// <summary>
    /// Seconds since the Unix epoch as a double; for example, 1970-01-02 00:00 UTC gives 86400.
    /// </summary>
    private static double LoginTime() { return (DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds; }
    /// <summary>
    /// Hashes the login session cookies and consults the service only when sync.Observe returns
    /// true for the new digest. After each await it checks that the same LoginSync is still current
    /// and the panel still shown, since FinishAccount or ShowAccount may have replaced it in the
    /// meantime. A "finished" reply completes the sync, and a "confirmed" reply updates the label
    /// and tells the page. Network, COM and state errors end this tick quietly, and the finally
    /// block always clears loginPolling.
    /// </summary>
    private async Task PollLogin() {
        if (loginPolling || closing || !accountShown || loginSync == null) return;
        string account = activeAccount;
        LoginSync sync = loginSync;
        WebView2 view;
        if (!accountViews.TryGetValue(account, out view) || view.CoreWebView2 == null) return;
        loginPolling = true;
        try {
            var cookies = await view.CoreWebView2.CookieManager.GetCookiesAsync("https://www.douyin.com/");
            if (closing || sync != loginSync || !accountShown) return;
            var pairs = new List<string>();
            foreach (CoreWebView2Cookie cookie in cookies) if ((cookie.Name == "sessionid" || cookie.Name == "sessionid_ss") && cookie.Value.Length > 0) pairs.Add(cookie.Name + "=" + cookie.Value);
            // Ordinal sorting gives a stable order: "sessionid=a" precedes "sessionid_ss=b"
            // because '=' sorts before '_'. The digest is then SHA-256 of
            // "sessionid=a;sessionid_ss=b" in Base64, or empty when neither cookie is set.
            pairs.Sort(StringComparer.Ordinal);
            string digest = "";
            if (pairs.Count > 0) using (SHA256 sha = SHA256.Create()) digest = Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(string.Join(";", pairs))));
            if (!sync.Observe(digest, LoginTime())) return;
            string result = await Request("account", new { action = "sync-login", account, since = sync.Since });
            var data = json.Deserialize<Dictionary<string, object>>(result);
            if (closing || sync != loginSync || !accountShown) return;
            if (data.ContainsKey("finished") && (bool)data["finished"]) sync.Complete();
            if (data.ContainsKey("confirmed") && (bool)data["confirmed"]) {
                accountLabel.Text = "登录成功 · 账号信息已同步，可返回下载器";
                web.CoreWebView2.PostWebMessageAsJson(json.Serialize(new { type = "account-updated", account }));
            }
        } catch (HttpRequestException) {
        } catch (TaskCanceledException) {
        } catch (InvalidOperationException) {
        } catch (COMException) {
        } finally {
            loginPolling = false;
        }
    }

    /// <summary>
    /// Creates the starting folder so the dialog can preselect it, and returns an empty path when
    /// the dialog is cancelled. ShowDialog runs a modal message loop, so the timers below tick
    /// while it is open. The focus timer checks every 120 ms, up to 10 times, for an enabled popup
    /// owned by this window and raises it, stopping once it is in the foreground.
    /// </summary>
    private object ChooseFolder(string initial) {
        RestoreFromTray();
        string folder = Path.GetFullPath(initial);
        Directory.CreateDirectory(folder);
        using (FolderBrowserDialog picker = new FolderBrowserDialog()) {
            picker.Description = "选择映仓下载目录";
            picker.ShowNewFolderButton = true;
            picker.SelectedPath = folder;
            using (Timer focusTimer = new Timer { Interval = 120 }) {
                using (Timer probe = new Timer { Interval = 1200 }) {
                    int attempts = 0;
                    focusTimer.Tick += delegate {
                        IntPtr window = GetWindow(Handle, GwEnabledPopup);
                        if (window != IntPtr.Zero && GetWindow(window, GwOwner) == Handle) {
                            BringForward(window);
                            if (GetForegroundWindow() == window) focusTimer.Stop();
                        }
                        if (++attempts >= 10) focusTimer.Stop();
                    };
                    focusTimer.Start();
                    // Verification hook for one call only: after 1.2 s it writes the dialog's
                    // ownership, focus and parent-disabled state to a JSON file, then closes the
                    // dialog, which makes ShowDialog return a non-OK result and an empty path.
                    if (verify && verifyNextFolder) {
                        verifyNextFolder = false;
                        probe.Tick += delegate {
                            probe.Stop();
                            IntPtr window = GetWindow(Handle, GwEnabledPopup);
                            string evidence = Path.Combine(root, "tests", "evidence", "search-fix");
                            Directory.CreateDirectory(evidence);
                            File.WriteAllText(Path.Combine(evidence, "folder-picker.json"), json.Serialize(new { initial, selected_path = picker.SelectedPath, picker_owned = window != IntPtr.Zero && GetWindow(window, GwOwner) == Handle, picker_foreground = window != IntPtr.Zero && GetForegroundWindow() == window, parent_disabled = !IsWindowEnabled(Handle) }), Encoding.UTF8);
                            if (window != IntPtr.Zero) SendMessage(window, WmClose, IntPtr.Zero, IntPtr.Zero);
                        };
                        probe.Start();
                    }
                    return new { path = picker.ShowDialog(this) == DialogResult.OK ? picker.SelectedPath : "" };
                }
            }
        }
    }

    /// <summary>
    /// Hides the chat first and shows it again only when every field is present, finite, within
    /// ±32768 and inside the page viewport (1 px of slack is allowed). Page pixels are scaled to
    /// the WebView's client pixels. Example: viewport 1000×800, client 1500×1200, rect
    /// (100,50,400,300) gives LTRB (150,75,750,525), offset by the WebView's position and clipped
    /// to its bounds.
    /// </summary>
    private void UpdateChatLayout(Dictionary<string, object> data) {
        chatSurface.SetLayout("", false, Rectangle.Empty);
        if (!data.ContainsKey("visible") || !(bool)data["visible"]) return;
        if (!data.ContainsKey("account") || !data.ContainsKey("rect") || !data.ContainsKey("viewport")) return;
        var rect = data["rect"] as Dictionary<string, object>;
        var viewport = data["viewport"] as Dictionary<string, object>;
        if (rect == null || viewport == null) return;
        string[] fields = { "x", "y", "width", "height" };
        foreach (string field in fields) if (!rect.ContainsKey(field)) return;
        if (!viewport.ContainsKey("width") || !viewport.ContainsKey("height")) return;
        double viewportWidth = Convert.ToDouble(viewport["width"]);
        double viewportHeight = Convert.ToDouble(viewport["height"]);
        double left = Convert.ToDouble(rect["x"]);
        double top = Convert.ToDouble(rect["y"]);
        double width = Convert.ToDouble(rect["width"]);
        double height = Convert.ToDouble(rect["height"]);
        double[] numbers = { viewportWidth, viewportHeight, left, top, width, height };
        foreach (double number in numbers)
            if (double.IsNaN(number) || double.IsInfinity(number) || Math.Abs(number) > 32768) return;
        if (viewportWidth <= 0 || viewportHeight <= 0 || left < 0 || top < 0 || width <= 0 || height <= 0 || left + width > viewportWidth + 1 || top + height > viewportHeight + 1) return;
        double scaleX = web.ClientSize.Width / viewportWidth;
        double scaleY = web.ClientSize.Height / viewportHeight;
        Rectangle target = Rectangle.FromLTRB(web.Left + (int)Math.Round(left * scaleX), web.Top + (int)Math.Round(top * scaleY), web.Left + (int)Math.Round((left + width) * scaleX), web.Top + (int)Math.Round((top + height) * scaleY));
        target = Rectangle.Intersect(target, web.Bounds);
        chatSurface.SetLayout((string)data["account"], true, target);
    }

    private async Task Initialize() {
        try {
            var environmentOptions = new CoreWebView2EnvironmentOptions(null, null, null, false, null);
            if (verify) environmentOptions.AdditionalBrowserArguments = "--remote-debugging-port=0";
            CoreWebView2Environment environment = await CoreWebView2Environment.CreateAsync(null, Path.Combine(root, "data", "ui-webview"), environmentOptions);
            await web.EnsureCoreWebView2Async(environment);
            web.CoreWebView2.Settings.IsStatusBarEnabled = false;
            web.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
            // Off-origin navigations are cancelled. Each allowed navigation resets the
            // close-prompt flag and hides the chat, because a reloading page must announce both
            // again.
            EventHandler<CoreWebView2NavigationStartingEventArgs> navigationAllowed = delegate(object s, CoreWebView2NavigationStartingEventArgs e) {
                if (!Local(e.Uri)) e.Cancel = true;
                else {
                    closePromptReady = false;
                    chatSurface.SetLayout("", false, Rectangle.Empty);
                }
            };
            web.CoreWebView2.NavigationStarting += navigationAllowed;
            // No popup ever opens inside the WebView; user-initiated http or https links open
            // through the shell's default handler instead.
            EventHandler<CoreWebView2NewWindowRequestedEventArgs> blockPopup = delegate(object s, CoreWebView2NewWindowRequestedEventArgs e) {
                e.Handled = true;
                Uri uri;
                if (e.IsUserInitiated && Uri.TryCreate(e.Uri, UriKind.Absolute, out uri) && (uri.Scheme == "https" || uri.Scheme == "http")) Process.Start(new ProcessStartInfo(e.Uri) { UseShellExecute = true });
            };
            web.CoreWebView2.NewWindowRequested += blockPopup;
            // Ignores messages whose source is off-origin. Malformed messages that raise argument,
            // format, cast or overflow errors are dropped silently. One message may match several
            // type checks below, because each check is a separate if.
            EventHandler<CoreWebView2WebMessageReceivedEventArgs> messageReceived = async delegate(object s, CoreWebView2WebMessageReceivedEventArgs e) {
                if (!Local(e.Source)) return;
                try {
                    Dictionary<string, object> message = json.Deserialize<Dictionary<string, object>>(e.WebMessageAsJson);
                    if (message.ContainsKey("type") && (string)message["type"] == "chat-layout") UpdateChatLayout(message);
                    if (message.ContainsKey("type") && (string)message["type"] == "chat-navigate" && message.ContainsKey("account") && message.ContainsKey("action")) chatSurface.Navigate((string)message["account"], (string)message["action"]);
                    if (message.ContainsKey("type") && (string)message["type"] == "theme" && message.ContainsKey("theme")) ApplyTheme((string)message["theme"], message.ContainsKey("preference") ? (string)message["preference"] : "");
                    if (message.ContainsKey("type") && (string)message["type"] == "close-confirmation-ready") {
                        closePromptReady = true;
                        UpdateCorners();
                    }
                    if (message.ContainsKey("type") && (string)message["type"] == "window-action" && message.ContainsKey("action")) {
                        string action = (string)message["action"];
                        if (action == "minimize") WindowState = FormWindowState.Minimized;
                        else if (action == "minimize-to-tray") MinimizeToTray();
                        else if (action == "quit") await ExitApplication(message.ContainsKey("remember") && (bool)message["remember"]);
                        else if (action == "toggle_maximize") ToggleMaximize();
                        else if (action == "close") Close();
                        else if (action == "drag") {
                            ReleaseCapture();
                            SendMessage(Handle, WmNclButtonDown, new IntPtr(HtCaption), IntPtr.Zero);
                        }
                    }
                    if (verify && message.ContainsKey("type") && (string)message["type"] == "verify-window") {
                        verifyTimer.Stop();
                        verifyTimer.Start();
                    }
                    if (verify && message.ContainsKey("type") && (string)message["type"] == "verify-next-folder") verifyNextFolder = true;
                    // Verification hooks that drive the tray menu and tray click as if the user
                    // had used them.
                    if (verify && message.ContainsKey("type") && (string)message["type"] == "verify-tray-action") {
                        string action = (string)message["action"];
                        if (action == "open") trayMenu.OpenItem.PerformClick();
                        else if (action == "exit") trayMenu.ExitItem.PerformClick();
                        else if (action == "left-click") TrayMouseClick(trayIcon, new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0));
                        else if (action == "menu") { trayMenu.Show(new Point(Left + Width - 270, Top + Height - 210)); verifyTimer.Stop(); verifyTimer.Start(); }
                        else if (action == "hide-menu") trayMenu.Close();
                    }
                } catch (ArgumentException) { }
                catch (FormatException) { }
                catch (InvalidCastException) { }
                catch (OverflowException) { }
            };
            web.CoreWebView2.WebMessageReceived += messageReceived;
            EventHandler<CoreWebView2NavigationCompletedEventArgs> navigationReady = delegate(object s, CoreWebView2NavigationCompletedEventArgs e) {
                if (e.IsSuccess && verify) {
                    verifyTimer.Stop();
                    verifyTimer.Start();
                }
            };
            web.CoreWebView2.NavigationCompleted += navigationReady;
            web.CoreWebView2.Navigate(address.ToString());
            await RefreshToken();
            using (HttpClient controlHttp = new HttpClient(new HttpClientHandler { UseProxy = false }) { Timeout = TimeSpan.FromSeconds(3) }) {
                try {
                    await RememberService(controlHttp);
                } catch (HttpRequestException) { }
                catch (TaskCanceledException) { }
            }
            // Fire-and-forget: BridgeLoop handles its own errors and ends when closing is set.
            _ = BridgeLoop();
        } catch (Exception e) {
            File.AppendAllText(Path.Combine(root, "data", "ui.log"), DateTime.Now.ToString("s") + " " + e.GetType().Name + ": " + e.Message + Environment.NewLine);
            MessageBox.Show(this, "桌面窗口启动失败，详情已写入 data/ui.log。请确认系统已安装 Microsoft Edge WebView2 运行时。", "映仓", MessageBoxButtons.OK, MessageBoxIcon.Error);
            exiting = true;
            Close();
        }
    }

    [STAThread]
    private static void Main(string[] args) {
        string folder = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", ".."));
        Uri url;
        if (args.Length == 0 || !Uri.TryCreate(args[0], UriKind.Absolute, out url) || url.Scheme != "http" || url.Host != "127.0.0.1") return;
        string suffix;
        using (SHA256 sha = SHA256.Create()) {
            suffix = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(folder))).Replace("-", "").Substring(0, 24);
        }
        bool created;
        using (new Mutex(true, "Local\\YingcangWindow" + suffix, out created)) {
            using (EventWaitHandle wake = new EventWaitHandle(false, EventResetMode.AutoReset, "Local\\YingcangWake" + suffix)) {
                if (!created) {
                    wake.Set();
                    return;
                }
                try {
                    // Asks for a fixed DPI awareness context; when user32 lacks this export the
                    // call throws EntryPointNotFoundException and the default awareness stays.
                    SetProcessDpiAwarenessContext(new IntPtr(-4));
                } catch (EntryPointNotFoundException) { }
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                try {
                    Application.Run(new DesktopWindow(folder, url, wake, Array.IndexOf(args, "--verify") >= 0));
                } catch (Exception e) {
                    File.AppendAllText(Path.Combine(folder, "data", "ui.log"), DateTime.Now.ToString("s") + " " + e.ToString() + Environment.NewLine);
                    MessageBox.Show("窗口启动失败，请查看 data/ui.log。", "映仓", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }
    }
}
