// Stand-in for the Edge WebView2 runtime (a renderer) behind the Microsoft.Web.WebView2 package's
// Core types, compiled into the window off Windows only, with only the members the window calls.
// Nothing is rendered and no script runs: navigation loads about:blank and loopback addresses with
// a GET (every other host counts as unreachable, nothing is sent), and the page side is a pair of
// files in the environment's user data folder: each line appended to page-to-host.txt is raised as
// WebMessageReceived, and each PostWebMessageAsJson appends one line to host-to-page.txt.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace Microsoft.Web.WebView2.Core {
    public enum CoreWebView2PreferredColorScheme { Auto, Light, Dark }

    public class CoreWebView2EnvironmentOptions {
        /// <summary>
        /// Only additionalBrowserArguments is kept. The language, target version, single-sign-on
        /// flag and scheme registrations are ignored, whereas the real options pass them on to the
        /// browser.
        /// </summary>
        public CoreWebView2EnvironmentOptions(string additionalBrowserArguments, string language, string targetCompatibleBrowserVersion, bool allowSingleSignOnUsingOSPrimaryAccount, object customSchemeRegistrations) {
            AdditionalBrowserArguments = additionalBrowserArguments;
        }

        public string AdditionalBrowserArguments { get; set; }
    }

    public class CoreWebView2Environment {
        // DevTools listeners stay open for as long as the process runs, as the browser's do.
        static readonly List<TcpListener> devTools = new List<TcpListener>();
        readonly List<CoreWebView2> views = new List<CoreWebView2>();
        readonly System.Windows.Forms.Timer pageWatch = new System.Windows.Forms.Timer { Interval = 100 };
        long pageRead;

        public string UserDataFolder { get; private set; }

        /// <summary>
        /// Creates the user data folder with an empty page side; with --remote-debugging-port=0 it
        /// listens on a free loopback port and writes DevToolsActivePort there.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder, CoreWebView2EnvironmentOptions options) {
            var environment = new CoreWebView2Environment { UserDataFolder = Path.GetFullPath(userDataFolder) };
            Directory.CreateDirectory(environment.UserDataFolder);
            File.WriteAllText(environment.PagePath("page-to-host.txt"), "");
            File.WriteAllText(environment.PagePath("host-to-page.txt"), "");
            // Only the exact port 0 opens a listener here, while the real browser honours any port
            // given.
            if (options != null && options.AdditionalBrowserArguments != null && options.AdditionalBrowserArguments.Contains("--remote-debugging-port=0")) {
                var listener = new TcpListener(IPAddress.Loopback, 0);
                listener.Start();
                devTools.Add(listener);
                File.WriteAllText(environment.PagePath("DevToolsActivePort"), ((IPEndPoint)listener.LocalEndpoint).Port + "\n/devtools/browser/" + Guid.NewGuid() + "\n");
            }
            environment.pageWatch.Tick += delegate { environment.ReadPage(); };
            environment.pageWatch.Start();
            // browserExecutableFolder is ignored, and the task is already complete when returned.
            return Task.FromResult(environment);
        }

        internal string PagePath(string name) {
            return Path.Combine(UserDataFolder, name);
        }

        internal void Attach(CoreWebView2 view) { views.Add(view); }

        internal void Detach(CoreWebView2 view) { views.Remove(view); }

        internal void Post(string message) {
            File.AppendAllText(PagePath("host-to-page.txt"), message + "\n");
        }

        /// <summary>Raises each complete new line of page-to-host.txt on the UI thread.</summary>
        void ReadPage() {
            string text;
            using (var stream = new FileStream(PagePath("page-to-host.txt"), FileMode.OpenOrCreate, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)) {
                if (stream.Length < pageRead) pageRead = 0;
                stream.Position = pageRead;
                var bytes = new byte[stream.Length - pageRead];
                int read = stream.Read(bytes, 0, bytes.Length);
                int end = Array.LastIndexOf(bytes, (byte)'\n', read - 1);
                if (read == 0 || end < 0) return;
                pageRead += end + 1;
                text = Encoding.UTF8.GetString(bytes, 0, end);
            }
            foreach (string line in text.Split('\n'))
                if (line.Trim().Length > 0) foreach (CoreWebView2 view in views.ToArray()) view.Receive(line.Trim());
        }
    }

    public class CoreWebView2 {
        static readonly HttpClient http = new HttpClient(new HttpClientHandler { UseProxy = false }) { Timeout = TimeSpan.FromSeconds(10) };
        readonly List<string> history = new List<string>();
        readonly List<string> scripts = new List<string>();
        readonly string targetId = Guid.NewGuid().ToString("N").ToUpperInvariant();
        int current = -1;

        internal CoreWebView2(CoreWebView2Environment environment) {
            Environment = environment;
            Settings = new CoreWebView2Settings();
            Profile = new CoreWebView2Profile();
            CookieManager = new CoreWebView2CookieManager(environment.PagePath("cookies.txt"));
        }

        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        public event EventHandler<CoreWebView2SourceChangedEventArgs> SourceChanged;
        public event EventHandler<object> HistoryChanged;
        public event EventHandler<CoreWebView2ProcessFailedEventArgs> ProcessFailed;

        public CoreWebView2Environment Environment { get; private set; }
        public CoreWebView2Settings Settings { get; private set; }
        public CoreWebView2Profile Profile { get; private set; }
        public CoreWebView2CookieManager CookieManager { get; private set; }
        public bool IsMuted { get; set; }
        public string Source { get { return current < 0 ? "about:blank" : history[current]; } }
        public bool CanGoBack { get { return current > 0; } }

        public async void Navigate(string uri) {
            await Task.Yield();
            var starting = new CoreWebView2NavigationStartingEventArgs { Uri = uri };
            if (NavigationStarting != null) NavigationStarting(this, starting);
            if (starting.Cancel) return;
            bool success = await Load(uri);
            history.RemoveRange(current + 1, history.Count - current - 1);
            history.Add(uri);
            current = history.Count - 1;
            Arrive(success);
        }

        public async void GoBack() {
            if (!CanGoBack) return;
            current--;
            Arrive(await Load(Source));
        }

        static async Task<bool> Load(string uri) {
            Uri address;
            if (uri == "about:blank") return true;
            if (!Uri.TryCreate(uri, UriKind.Absolute, out address) || !address.IsLoopback) return false;
            try {
                using (HttpResponseMessage response = await http.GetAsync(address)) return response.IsSuccessStatusCode;
            } catch (HttpRequestException) { return false; } catch (TaskCanceledException) { return false; }
        }

        void Arrive(bool success) {
            if (SourceChanged != null) SourceChanged(this, new CoreWebView2SourceChangedEventArgs());
            if (HistoryChanged != null) HistoryChanged(this, null);
            if (NavigationCompleted != null) NavigationCompleted(this, new CoreWebView2NavigationCompletedEventArgs { IsSuccess = success });
        }

        internal void Receive(string message) {
            if (Settings.IsWebMessageEnabled && WebMessageReceived != null) WebMessageReceived(this, new CoreWebView2WebMessageReceivedEventArgs { Source = Source, WebMessageAsJson = message });
        }

        public void PostWebMessageAsJson(string webMessageAsJson) {
            Environment.Post(webMessageAsJson);
        }

        public Task<string> CallDevToolsProtocolMethodAsync(string methodName, string parametersAsJson) {
            // Any other method throws ArgumentException, whereas the real control forwards any
            // DevTools method to the browser.
            if (methodName != "Target.getTargetInfo") throw new ArgumentException("Unsupported DevTools method " + methodName);
            return Task.FromResult(new JavaScriptSerializer().Serialize(new { targetInfo = new { targetId, type = "page", url = Source } }));
        }

        /// <summary>Scripts are kept but never run: there is no script engine.</summary>
        public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript) {
            scripts.Add(javaScript);
            return Task.FromResult(scripts.Count.ToString());
        }

        public Task<string> ExecuteScriptAsync(string javaScript) {
            // Always "null" and nothing runs, unlike the real call, which answers the script's
            // result as JSON.
            return Task.FromResult("null");
        }
    }

    public class CoreWebView2Settings {
        public CoreWebView2Settings() { IsWebMessageEnabled = true; }
        /// <summary>
        /// These two default to false here, while the real settings default both to true.
        /// </summary>
        public bool IsStatusBarEnabled { get; set; }
        public bool AreDefaultContextMenusEnabled { get; set; }
        public bool IsWebMessageEnabled { get; set; }
    }

    public class CoreWebView2Profile {
        public CoreWebView2PreferredColorScheme PreferredColorScheme { get; set; }
    }

    public class CoreWebView2Cookie {
        public string Name { get; internal set; }
        public string Value { get; internal set; }
    }

    /// <summary>Reads the profile's cookies.txt, one name=value pair a line.</summary>
    public class CoreWebView2CookieManager {
        readonly string file;

        internal CoreWebView2CookieManager(string path) { file = path; }

        /// <summary>
        /// The uri is ignored and every pair in the file is returned, whereas the real manager
        /// returns only the cookies that match the URI.
        /// </summary>
        public Task<List<CoreWebView2Cookie>> GetCookiesAsync(string uri) {
            var cookies = new List<CoreWebView2Cookie>();
            if (File.Exists(file))
                foreach (string line in File.ReadAllLines(file)) {
                    int split = line.IndexOf('=');
                    if (split > 0) cookies.Add(new CoreWebView2Cookie { Name = line.Substring(0, split).Trim(), Value = line.Substring(split + 1).Trim() });
                }
            return Task.FromResult(cookies);
        }
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs {
        public string Uri { get; internal set; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs {
        public bool IsSuccess { get; internal set; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs {
        public string Uri { get; internal set; }
        public bool IsUserInitiated { get; internal set; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs {
        public string Source { get; internal set; }
        public string WebMessageAsJson { get; internal set; }
    }

    public class CoreWebView2SourceChangedEventArgs : EventArgs { }

    public class CoreWebView2ProcessFailedEventArgs : EventArgs { }
}
