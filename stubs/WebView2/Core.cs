// Stand-in for Microsoft.Web.WebView2.Core (Microsoft's WebView2 runtime, Windows only), for
// builds off Windows: only the members Chorus calls, handing the browser work on to Debian's
// Chromium, run headless and driven over its DevTools protocol.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace Microsoft.Web.WebView2.Core {
    public class WebView2RuntimeNotFoundException : Exception {
        public WebView2RuntimeNotFoundException(string message) : base(message) { }
    }

    public class CoreWebView2EnvironmentOptions {
        public CoreWebView2EnvironmentOptions(string additionalBrowserArguments = null) {
            AdditionalBrowserArguments = additionalBrowserArguments;
        }

        public string AdditionalBrowserArguments { get; set; }
    }

    public class CoreWebView2Environment {
        internal string Browser, UserDataFolder, Arguments;

        public string BrowserVersionString { get; internal set; }

        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null,
                string userDataFolder = null, CoreWebView2EnvironmentOptions options = null) {
            IEnumerable<string> folders = browserExecutableFolder != null ? new[] { browserExecutableFolder }
                : (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator);
            string browser = folders.SelectMany(f => new[] { "chromium", "chromium-browser" }
                .Select(n => Path.Combine(f, n))).FirstOrDefault(File.Exists);
            if (browser == null) throw new WebView2RuntimeNotFoundException("chromium was not found");
            return Task.FromResult(new CoreWebView2Environment {
                Browser = browser,
                UserDataFolder = userDataFolder ?? Path.Combine(Path.GetTempPath(), "WebView2"),
                Arguments = options == null ? null : options.AdditionalBrowserArguments,
            });
        }
    }

    public enum CoreWebView2PermissionState { Default, Allow, Deny }

    public enum CoreWebView2WebErrorStatus {
        Unknown, Timeout, ServerUnreachable, ConnectionAborted, ConnectionReset, Disconnected,
        CannotConnect, HostNameNotResolved, OperationCanceled,
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs {
        public string Uri { get; internal set; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs {
        public bool IsSuccess { get; internal set; }
        public CoreWebView2WebErrorStatus WebErrorStatus { get; internal set; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs {
        public string Uri { get; internal set; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2PermissionRequestedEventArgs : EventArgs {
        public string Uri { get; internal set; }
        public CoreWebView2PermissionState State { get; set; }
        public bool SavesInProfile { get; set; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs {
        public string WebMessageAsJson { get; internal set; }
    }

    public class CoreWebView2Settings {
        internal CoreWebView2 Owner;
        internal string Agent;

        public bool IsStatusBarEnabled { get; set; }
        public bool IsZoomControlEnabled { get; set; }
        public bool AreDevToolsEnabled { get; set; }

        public string UserAgent {
            get { return Agent; }
            set {
                Agent = value;
                Owner.Send("Emulation.setUserAgentOverride", new { userAgent = value });
            }
        }
    }

    public class CoreWebView2 {
        // Runs in every document before its own scripts: chrome.webview.postMessage, and the page
        // events that DevTools doesn't report (title, fullscreen, new windows, camera and
        // microphone requests), all through one binding as "kind\njson".
        const string Bridge = @"(() => {
  const send = (kind, value) => __webview(kind + '\n' + JSON.stringify(value));
  window.chrome = window.chrome || {};
  window.chrome.webview = { postMessage: (message) => send('message', message) };
  let title = null;
  const watch = () => { if (document.title !== title) send('title', title = document.title); };
  new MutationObserver(watch).observe(document, { subtree: true, childList: true, characterData: true });
  addEventListener('DOMContentLoaded', watch);
  document.addEventListener('fullscreenchange', () => send('fullscreen', !!document.fullscreenElement));
  window.open = (url) => { send('window', new URL(url, location.href).href); return null; };
  document.addEventListener('click', (e) => {
    const a = e.target.closest && e.target.closest('a[target=_blank]');
    if (a) { e.preventDefault(); send('window', a.href); }
  }, true);
  const media = navigator.mediaDevices, ask = media && media.getUserMedia.bind(media), asks = {};
  let asked = 0;
  window.__webviewPermission = (id, allowed) => { asks[id](allowed); delete asks[id]; };
  if (media) media.getUserMedia = (c) => new Promise((answer) => {
      asks[++asked] = answer;
      send('permission', { id: asked, uri: location.href });
    }).then((allowed) => allowed ? ask(c) : Promise.reject(new DOMException('Permission denied', 'NotAllowedError')));
})();";

        readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        readonly ConcurrentDictionary<int, TaskCompletionSource<Dictionary<string, object>>> calls =
            new ConcurrentDictionary<int, TaskCompletionSource<Dictionary<string, object>>>();
        readonly SemaphoreSlim sending = new SemaphoreSlim(1);
        readonly ClientWebSocket socket = new ClientWebSocket();
        SynchronizationContext ui;
        Process browser;
        int lastId;
        string mainFrame, lastError;
        bool failed;

        CoreWebView2() {
            Settings = new CoreWebView2Settings { Owner = this };
            Source = "about:blank";
            DocumentTitle = "";
        }

        public CoreWebView2Settings Settings { get; private set; }
        public CoreWebView2Environment Environment { get; private set; }
        public string Source { get; private set; }
        public string DocumentTitle { get; private set; }
        public bool ContainsFullScreenElement { get; private set; }

        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        public event EventHandler<object> DocumentTitleChanged;
        public event EventHandler<object> ContainsFullScreenElementChanged;

        internal static async Task<CoreWebView2> StartAsync(CoreWebView2Environment env) {
            var web = new CoreWebView2 { Environment = env, ui = SynchronizationContext.Current };
            Directory.CreateDirectory(env.UserDataFolder);
            string portFile = Path.Combine(env.UserDataFolder, "DevToolsActivePort");
            File.Delete(portFile);
            EndLeftover(env.UserDataFolder);
            web.browser = Process.Start(new ProcessStartInfo(env.Browser,
                "--headless --no-sandbox --disable-gpu --no-first-run --disable-background-networking"
                + " --disable-component-update --disable-sync --remote-debugging-port=0"
                // The camera and microphone prompt is answered by PermissionRequested instead.
                + " --use-fake-ui-for-media-stream --use-fake-device-for-media-stream"
                + " \"--user-data-dir=" + env.UserDataFolder + "\" " + env.Arguments + " about:blank") {
                UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true,
            });
            // Chromium's log is read and dropped: it is not ours to show.
            web.browser.BeginErrorReadLine();
            web.browser.BeginOutputReadLine();
            AppDomain.CurrentDomain.ProcessExit += (s, e) => web.Stop();

            // Chromium writes the port it chose into the profile, then lists its page over HTTP.
            string page = null;
            for (int tries = 0; page == null; tries++) {
                if (tries == 300 || web.browser.HasExited)
                    throw new WebView2RuntimeNotFoundException("chromium did not start");
                await Task.Delay(100);
                try {
                    string port = File.ReadAllLines(portFile)[0];
                    using (var http = new WebClient())
                        page = web.json.Deserialize<List<Dictionary<string, object>>>(
                                await http.DownloadStringTaskAsync("http://127.0.0.1:" + port + "/json/list"))
                            .Where(t => (string)t["type"] == "page")
                            .Select(t => (string)t["webSocketDebuggerUrl"]).FirstOrDefault();
                } catch (Exception e) when (e is IOException || e is WebException || e is IndexOutOfRangeException) { }
            }
            await web.socket.ConnectAsync(new Uri(page), CancellationToken.None);
            Task.Run(web.Receive);

            await web.Send("Runtime.addBinding", new { name = "__webview" });
            await web.Send("Runtime.enable", new { });   // for bindingCalled
            await web.Send("Page.enable", new { });
            await web.Send("Page.addScriptToEvaluateOnNewDocument", new { source = Bridge });
            // Every document request of the page stops for NavigationStarting.
            await web.Send("Fetch.enable", new {
                patterns = new[] { new { urlPattern = "*", resourceType = "Document", requestStage = "Request" } }
            });
            Dictionary<string, object> tree = await web.Send("Page.getFrameTree", new { });
            web.mainFrame = (string)Get(Get(tree, "frameTree"), "frame")["id"];
            Dictionary<string, object> version = await web.Send("Browser.getVersion", new { });
            web.Settings.Agent = (string)version["userAgent"];
            env.BrowserVersionString = ((string)version["product"]).Split('/').Last();
            return web;
        }

        [DllImport("libc")]
        static extern int readlink(string path, byte[] buffer, int size);

        // A browser left behind by a host that was killed still holds the profile, and a new one
        // would hand over to it and quit; the lock names its process, which is ended first.
        static void EndLeftover(string userDataFolder) {
            var target = new byte[256];
            int n = readlink(Path.Combine(userDataFolder, "SingletonLock"), target, target.Length);
            if (n <= 0) return;
            string owner = Encoding.UTF8.GetString(target, 0, n);
            try {
                Process old = Process.GetProcessById(int.Parse(owner.Substring(owner.LastIndexOf('-') + 1)));
                if (old.ProcessName.StartsWith("chrom")) {
                    old.Kill();
                    old.WaitForExit(5000);
                }
            } catch (Exception) { }   // already gone
        }

        internal void Stop() {
            try {
                if (!browser.HasExited) browser.Kill();
            } catch (InvalidOperationException) { }
        }

        static Dictionary<string, object> Get(Dictionary<string, object> m, string key) {
            object v;
            return m != null && m.TryGetValue(key, out v) ? v as Dictionary<string, object> : null;
        }

        static string Text(Dictionary<string, object> m, string key) {
            object v;
            return m != null && m.TryGetValue(key, out v) ? v as string : null;
        }

        internal async Task<Dictionary<string, object>> Send(string method, object args) {
            int id = Interlocked.Increment(ref lastId);
            var call = new TaskCompletionSource<Dictionary<string, object>>();
            calls[id] = call;
            byte[] bytes = Encoding.UTF8.GetBytes(json.Serialize(new { id, method, @params = args }));
            await sending.WaitAsync();
            try {
                await socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true,
                                       CancellationToken.None);
            } finally {
                sending.Release();
            }
            return await call.Task;
        }

        async Task Receive() {
            var buffer = new byte[1 << 16];
            var message = new MemoryStream();
            while (socket.State == WebSocketState.Open) {
                WebSocketReceiveResult got;
                try {
                    got = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                } catch (WebSocketException) {
                    break;   // the browser has gone
                }
                message.Write(buffer, 0, got.Count);
                if (!got.EndOfMessage) continue;
                var m = json.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(message.ToArray()));
                message.SetLength(0);
                object id;
                TaskCompletionSource<Dictionary<string, object>> call;
                if (m.TryGetValue("id", out id) && calls.TryRemove((int)id, out call)) {
                    if (m.ContainsKey("error")) call.SetException(new InvalidOperationException(Text(Get(m, "error"), "message")));
                    else call.SetResult(Get(m, "result"));
                } else if (m.ContainsKey("method")) {
                    // Events reach the page's owner in order, on its own thread, as in WebView2.
                    ui.Post(_ => OnEvent(Text(m, "method"), Get(m, "params")), null);
                }
            }
        }

        void OnEvent(string method, Dictionary<string, object> args) {
            switch (method) {
                case "Fetch.requestPaused":
                    OnRequest(args);
                    break;
                case "Page.frameNavigated":
                    Dictionary<string, object> frame = Get(args, "frame");
                    if (Text(frame, "parentId") != null) break;
                    // A failed load commits an error page; Source stays the address that failed.
                    string unreachable = Text(frame, "unreachableUrl");
                    failed = unreachable != null;
                    Source = unreachable ?? Text(frame, "url") + Text(frame, "urlFragment");
                    break;
                case "Page.navigatedWithinDocument":
                    if (Text(args, "frameId") == mainFrame) Source = Text(args, "url");
                    break;
                case "Page.loadEventFired":
                    if (NavigationCompleted != null)
                        NavigationCompleted(this, new CoreWebView2NavigationCompletedEventArgs {
                            IsSuccess = !failed, WebErrorStatus = failed ? Status(lastError) : 0,
                        });
                    break;
                case "Runtime.bindingCalled":
                    string payload = Text(args, "payload");
                    int cut = payload.IndexOf('\n');
                    OnPage(payload.Substring(0, cut), payload.Substring(cut + 1));
                    break;
            }
        }

        // A document request: the page's own navigations stop here for NavigationStarting.
        void OnRequest(Dictionary<string, object> args) {
            var e = new CoreWebView2NavigationStartingEventArgs { Uri = Text(Get(args, "request"), "url") };
            if (Text(args, "frameId") == mainFrame && NavigationStarting != null) NavigationStarting(this, e);
            if (e.Cancel) Send("Fetch.failRequest", new { requestId = Text(args, "requestId"), errorReason = "Aborted" });
            else Send("Fetch.continueRequest", new { requestId = Text(args, "requestId") });
        }

        void OnPage(string kind, string value) {
            switch (kind) {
                case "message":
                    if (WebMessageReceived != null)
                        WebMessageReceived(this, new CoreWebView2WebMessageReceivedEventArgs { WebMessageAsJson = value });
                    break;
                case "title":
                    DocumentTitle = json.Deserialize<string>(value);
                    if (DocumentTitleChanged != null) DocumentTitleChanged(this, null);
                    break;
                case "fullscreen":
                    ContainsFullScreenElement = value == "true";
                    if (ContainsFullScreenElementChanged != null) ContainsFullScreenElementChanged(this, null);
                    break;
                case "window":
                    if (NewWindowRequested != null)
                        NewWindowRequested(this, new CoreWebView2NewWindowRequestedEventArgs { Uri = json.Deserialize<string>(value) });
                    break;
                case "permission":
                    var ask = json.Deserialize<Dictionary<string, object>>(value);
                    var e = new CoreWebView2PermissionRequestedEventArgs { Uri = Text(ask, "uri") };
                    if (PermissionRequested != null) PermissionRequested(this, e);
                    ExecuteScriptAsync("window.__webviewPermission(" + ask["id"] + ", "
                        + (e.State == CoreWebView2PermissionState.Allow ? "true" : "false") + ")");
                    break;
            }
        }

        // Chromium's net error names, as WebView2 reports them.
        static CoreWebView2WebErrorStatus Status(string error) {
            switch (error) {
                case "net::ERR_CONNECTION_REFUSED": return CoreWebView2WebErrorStatus.CannotConnect;
                case "net::ERR_NAME_NOT_RESOLVED": return CoreWebView2WebErrorStatus.HostNameNotResolved;
                case "net::ERR_TIMED_OUT":
                case "net::ERR_CONNECTION_TIMED_OUT": return CoreWebView2WebErrorStatus.Timeout;
                case "net::ERR_ADDRESS_UNREACHABLE": return CoreWebView2WebErrorStatus.ServerUnreachable;
                case "net::ERR_CONNECTION_ABORTED": return CoreWebView2WebErrorStatus.ConnectionAborted;
                case "net::ERR_CONNECTION_RESET": return CoreWebView2WebErrorStatus.ConnectionReset;
                case "net::ERR_INTERNET_DISCONNECTED": return CoreWebView2WebErrorStatus.Disconnected;
                case "net::ERR_ABORTED": return CoreWebView2WebErrorStatus.OperationCanceled;
                default: return CoreWebView2WebErrorStatus.Unknown;
            }
        }

        public async void Navigate(string uri) {
            // The error text comes before the load event of the error page it belongs to.
            lastError = Text(await Send("Page.navigate", new { url = uri }), "errorText");
        }

        public void NavigateToString(string html) {
            Navigate("data:text/html;charset=utf-8;base64," + Convert.ToBase64String(Encoding.UTF8.GetBytes(html)));
        }

        // The script's result as JSON; "null" for undefined.
        public async Task<string> ExecuteScriptAsync(string script) {
            Dictionary<string, object> r = await Send("Runtime.evaluate", new { expression = script, returnByValue = true });
            object value;
            if (r.ContainsKey("exceptionDetails") || !Get(r, "result").TryGetValue("value", out value)) return "null";
            return json.Serialize(value);
        }
    }
}
