using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Chorus {
    sealed class MainForm : Form {
        readonly WebView2 web = new WebView2();
        readonly NotifyIcon tray = new NotifyIcon();
        /// <summary>
        /// The plain app icon; the tray goes back to it whenever the unread count drops to zero.
        /// </summary>
        readonly Icon baseIcon;
        /// <summary>
        /// Owned composite of the icon and a count; SetUnread disposes the previous one only after
        /// the tray holds its replacement.
        /// </summary>
        Icon badgeIcon;
        /// <summary>
        /// Last count applied, so a repeated "badge" message with the same count redraws nothing.
        /// </summary>
        int unread;
        Dictionary<string, object> lastNotice;   // the notification a balloon click opens

        /// <summary>
        /// Prefix used both to build the start URL and, in IsOurs, to recognise the app's own
        /// pages.
        /// </summary>
        string server;
        /// <summary>
        /// Non-null turns on smoke mode: no tray icon, no hide-to-tray, no update checks, and the
        /// report is written to this path.
        /// </summary>
        readonly string smokeFile;
        readonly bool startHidden;
        bool started;                 // Start() has run (once only)
        bool fullscreen;
        /// <summary>
        /// These three are captured when the page enters fullscreen and put back when it leaves.
        /// </summary>
        FormBorderStyle savedBorder;
        FormWindowState savedState;
        Rectangle savedBounds;
        /// <summary>
        /// Set only by Quit; lets OnClosing tell a real exit from a title-bar close.
        /// </summary>
        bool quitting;
        /// <summary>
        /// The first successful load of an own page starts the update checks; later loads must not
        /// register them again.
        /// </summary>
        bool loadedOnce;
        /// <summary>
        /// The "still running" balloon is shown at most once per process.
        /// </summary>
        bool toldAboutTray;

        /// <summary>
        /// Matches the Win32 FLASHWINFO layout passed to FlashWindowEx; cbSize must hold its
        /// marshalled size.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct FLASHWINFO { public uint cbSize; public IntPtr hwnd; public uint dwFlags, uCount, dwTimeout; }
        [DllImport("user32.dll")]
        static extern bool FlashWindowEx(ref FLASHWINFO pwfi);
        /// <summary>
        /// Frees the HICON that Bitmap.GetHicon creates in MakeBadge.
        /// </summary>
        [DllImport("user32.dll")]
        static extern bool DestroyIcon(IntPtr icon);

        /// <summary>
        /// Only sets fields and window state; WebView2 setup waits for Start, which needs a window
        /// handle.
        /// </summary>
        public MainForm(string server, string smokeFile, bool background) {
            this.server = server;
            this.smokeFile = smokeFile;
            // The launch-at-login start is silent; a smoke run must never be hidden.
            startHidden = background && smokeFile == null;
            Text = "Chorus";
            baseIcon = Ui.AppIcon;
            Icon = baseIcon;
            BackColor = Ui.Bg;
            MinimumSize = new Size(640, 420);

            // Restore the last window size/position.
            Rectangle? bounds = Config.Bounds;
            // A saved rectangle is only reused if it still touches some monitor's working area;
            // otherwise the window is centred at 1280x820.
            if (bounds.HasValue && IsOnScreen(bounds.Value)) {
                StartPosition = FormStartPosition.Manual;
                Bounds = bounds.Value;
            } else {
                StartPosition = FormStartPosition.CenterScreen;
                Size = new Size(1280, 820);
            }
            // The maximised flag is kept apart from the bounds, which SaveBounds stores as the
            // restored (normal) rectangle.
            if (Config.Get("maximised", null) == "1") {
                WindowState = FormWindowState.Maximized;
            }

            web.Dock = DockStyle.Fill;
            web.DefaultBackgroundColor = Ui.Bg;
            Controls.Add(web);

            SetUpTray();
            // Start can be reached both from Load and from the hidden-start path in
            // SetVisibleCore; the started flag makes whichever comes second a no-op.
            Load += async (s, e) => await Start();
            FormClosing += OnClosing;
            // Clears the taskbar flashing that Notify starts through Flash.
            Activated += (s, e) => StopFlashing();
        }

        // Create the handle hidden (tray-only start) without ever showing the window:
        // overriding SetVisibleCore keeps the launch-at-login launch genuinely silent.
        protected override void SetVisibleCore(bool value) {
            // Acts only on the first call, before any handle exists: CreateHandle gives the tray,
            // taskbar overlay and BeginInvoke a handle, and forcing value false keeps the window
            // unseen. Later calls, such as from ShowWindow, pass straight through.
            if (startHidden && !IsHandleCreated) {
                CreateHandle();
                value = false;
                BeginInvoke(new Action(async () => await Start()));
            }
            base.SetVisibleCore(value);
        }

        /// <summary>
        /// Any overlap with any screen's working area counts, even a few pixels.
        /// </summary>
        static bool IsOnScreen(Rectangle r) {
            foreach (Screen s in Screen.AllScreens)
                if (s.WorkingArea.IntersectsWith(r)) return true;
            return false;
        }

        async Task Start() {
            // Guards against the second of the two entry paths (Load and SetVisibleCore).
            if (started) return;
            started = true;
            try {
                // The user-data folder under DataDir holds the profile, including permissions
                // saved with SavesInProfile; the browser argument lets media play without a user
                // gesture.
                CoreWebView2Environment env = await CoreWebView2Environment.CreateAsync(
                    null, Path.Combine(AppInfo.DataDir, "WebView"),
                    new CoreWebView2EnvironmentOptions("--autoplay-policy=no-user-gesture-required"));
                await web.EnsureCoreWebView2Async(env);
            } catch (WebView2RuntimeNotFoundException) {
                var r = MessageBox.Show(this,
                    "Chorus needs Microsoft's WebView2 Runtime, which this PC doesn't have. Open the download page?",
                    "Chorus", MessageBoxButtons.YesNo, MessageBoxIcon.Information);
                if (r == DialogResult.Yes)
                    OpenExternal("https://go.microsoft.com/fwlink/p/?LinkId=2124703");
                Quit();
                return;
            }

            CoreWebView2 cw = web.CoreWebView2;
            cw.Settings.IsStatusBarEnabled = false;
            cw.Settings.IsZoomControlEnabled = true;
            // Developer tools are on only when the CHORUS_DEVTOOLS environment variable is exactly
            // "1".
            cw.Settings.AreDevToolsEnabled =
                Environment.GetEnvironmentVariable("CHORUS_DEVTOOLS") == "1";
            // Appends an app and version marker to the browser's default user agent, so every
            // request carries the Windows build number.
            cw.Settings.UserAgent = cw.Settings.UserAgent + " ChorusWindows/" + AppInfo.Version;

            cw.DocumentTitleChanged += (s, e) => {
                string t = cw.DocumentTitle;
                // An empty page title falls back to the app name.
                Text = string.IsNullOrEmpty(t) ? "Chorus" : t;
            };
            cw.ContainsFullScreenElementChanged += (s, e) => SetFullscreen(cw.ContainsFullScreenElement);
            // target="_blank" links: open them in the browser rather than a silent no-op.
            cw.NewWindowRequested += (s, e) => { e.Handled = true; OpenExternal(e.Uri); };
            // Never leave the Chorus app: any other page goes to the browser instead.
            cw.NavigationStarting += (s, e) => {
                // about: and data: pass IsOurs, so blank pages and the offline page stay in the
                // window; anything else is cancelled and handed to OpenExternal, which drops
                // schemes other than http, https and mailto.
                if (!IsOurs(e.Uri)) { e.Cancel = true; OpenExternal(e.Uri); }
            };
            // Camera / microphone: allowed for our own server only, and remembered
            // in the profile.
            cw.PermissionRequested += (s, e) => {
                // Requests from other origins are left untouched, so WebView2's default handling
                // applies to them.
                if (!IsOurs(e.Uri)) return;
                e.State = CoreWebView2PermissionState.Allow;
                e.SavesInProfile = true;
            };
            cw.NavigationCompleted += (s, e) => {
                // A failed load shows the offline page, but not when the current source is already
                // the data: offline page, so it isn't regenerated over itself.
                if (!e.IsSuccess && !IsOfflinePage(cw.Source))
                    ShowOffline(e.WebErrorStatus.ToString());
                else if (e.IsSuccess && IsOurs(cw.Source) && !loadedOnce) {
                    loadedOnce = true;
                    if (smokeFile == null) {
                        // Runs once - the timer and listener are one-shot, not
                        // re-registered on every navigation.
                        BeginInvoke(new Action(async () => await Updater.CheckAsync(this, server, false)));
                        // The first check is queued right away; after that the timer repeats it
                        // every 6 hours.
                        updateTimer.Tick += async (s3, e3) => await Updater.CheckAsync(this, server, false);
                        updateTimer.Start();
                    }
                }
                // Every load of our page: re-arm the game watch and re-send what the
                // page keeps from us.
                if (e.IsSuccess && IsOurs(cw.Source)) {
                    // StartGameWatch is idempotent, so calling it on every load only starts the
                    // scan once.
                    StartGameWatch();
                    if (currentGame != null)
                        SendGame();
                    if (pendingUpdate != null)
                        SendUpdateToPage();
                }
                // Smoke runs once (smokeDone) on the first completed navigation, passing the
                // WebView2 error status when that load failed.
                if (smokeFile != null) Smoke(e.IsSuccess, e.IsSuccess ? "" : e.WebErrorStatus.ToString());
            };
            cw.WebMessageReceived += OnMessage;

            Open();
        }

        void Open() {
            // The query flag is appended to the server root; IsOurs accepts the result because it
            // begins with server + "/".
            web.CoreWebView2.Navigate(server + "/?app=windows");
        }

        bool IsOurs(string uri) {
            return uri.StartsWith(server + "/", StringComparison.OrdinalIgnoreCase)
                   || uri == server
                   || uri.StartsWith("about:", StringComparison.OrdinalIgnoreCase)
                   || uri.StartsWith("data:", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Any data: URI counts as the offline page; unlike IsOurs, this comparison is
        /// case-sensitive.
        /// </summary>
        static bool IsOfflinePage(string uri) {
            return uri != null && uri.StartsWith("data:", StringComparison.Ordinal);
        }

        /// <summary>
        /// Only http, https and mailto URIs are passed to the shell; others return silently, and
        /// shell launch failures are swallowed.
        /// </summary>
        static void OpenExternal(string uri) {
            if (!uri.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                && !uri.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
                && !uri.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase)) return;
            try {
                System.Diagnostics.Process.Start(
                    new System.Diagnostics.ProcessStartInfo(uri) { UseShellExecute = true });
            } catch (Exception) { }
        }

        // The offline page; its Try again button posts 'retry' back to us.
        void ShowOffline(string why) {
            // The server address and error reason are HTML-encoded before being placed in the
            // markup; the button's "retry" message reaches OnMessage, which calls Open.
            string html = "<!doctype html><html><body style=\"margin:0;height:100vh;display:grid;"
                + "place-items:center;background:#121318;color:#e6e7eb;font-family:'Segoe UI'"
                + ",sans-serif\"><div style=\"text-align:center;max-width:460px;padding:24px\">"
                + "<h1 style=\"font-size:22px\">Can't reach Chorus</h1><p style=\"color:#a3a6b1\">"
                + WebUtility.HtmlEncode(server) + " isn't answering (" + WebUtility.HtmlEncode(why)
                + "). Check your internet connection.</p>"
                + "<p><button onclick=\"chrome.webview.postMessage({type:'retry'})\" style=\""
                + "background:#6b5cff;color:#fff;border:0;border-radius:6px;padding:10px 22px"
                + ";font-weight:700;font-size:15px;cursor:pointer\">Try again</button></p>"
                + "</div></body></html>";
            web.CoreWebView2.NavigateToString(html);
        }

        /// <summary>
        /// Fire-and-forget: the script's result isn't awaited, and before CoreWebView2 exists the
        /// call does nothing.
        /// </summary>
        void Run(string script) {
            if (web.CoreWebView2 != null) web.CoreWebView2.ExecuteScriptAsync(script);
        }

        /// <summary>
        /// Messages that aren't a JSON object are dropped, and unknown or missing types fall
        /// through the switch untouched.
        /// </summary>
        void OnMessage(object sender, CoreWebView2WebMessageReceivedEventArgs e) {
            Dictionary<string, object> m;
            try {
                m = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(e.WebMessageAsJson);
            } catch (Exception) { return; }
            // In smoke mode every message type is recorded, in arrival order and with duplicates,
            // for the report.
            if (smokeFile != null) smokeSeen.Add(Str(m, "type"));
            switch (Str(m, "type")) {
                case "retry": Open(); break;   // back online - take the user back to Chorus
                case "notify": Notify(m); break;          // web app: notification fired
                case "badge":                              // web app: unread counter changed
                    // An unparsable or missing count becomes 0, which clears the badge; a JSON 3
                    // arrives as "3" through Str and parses to 3.
                    SetUnread(int.TryParse(Str(m, "count"), out int n) ? n : 0);
                    break;
                // A pttVk of 0 means no push-to-talk key; EnsureHook then removes the hook if no
                // keybinds remain either.
                case "ptt": SetPttKey(Str(m, "code")); break;
                case "keybinds": SetKeybinds(m); break;
                case "update":                            // manual update check from the page
                    BeginInvoke(new Action(async () =>
                        await Updater.CheckAsync(this, server, true)));
                    break;
                case "install_update": Updater.Install(this, pendingUpdate); break;
                case "overlay": SetOverlay(m); break;     // in-call overlay over a fullscreen game
                case "games":                             // which programs count as a game
                    // Each games change rescans so the page receives a list that reflects both the
                    // registry and what is running now.
                    ScanGames(sendList: true);
                    break;
                case "game_add":                          // "Add this program": always counts
                    Games.Add(Str(m, "exe"), Str(m, "name"), off: false);
                    ScanGames(sendList: true);
                    break;
                case "game_rename":
                    Games.Rename(Str(m, "exe"), Str(m, "name"));
                    ScanGames(sendList: true);
                    break;
                case "game_remove":
                    Games.Remove(Str(m, "exe"));
                    ScanGames(sendList: true);
                    break;
                case "game_ignore":                       // the running row: never a game -
                    string exe = Str(m, "exe");           // added switched off
                    // If the ignored program is the one currently detected, its detected name is
                    // stored with it; otherwise the name is empty.
                    Games.Add(exe,
                        currentGame != null && string.Equals(currentGame.Exe, exe,
                                StringComparison.OrdinalIgnoreCase)
                            ? currentGame.Name : "",      // known name: later matches get it too
                        off: true);
                    ScanGames(sendList: true);
                    break;
            }
        }

        // JSON numbers arrive as different CLR types; read any of them as a string.
        static string Str(Dictionary<string, object> m, string k) {
            object v;
            if (!m.TryGetValue(k, out v) || v == null) return null;
            return Convert.ToString(v);
        }

        /// <summary>
        /// The latest message replaces all overlay state. The 1 s timer is wired once and keeps
        /// re-evaluating visibility until the form closes, even after the page turns the overlay
        /// off.
        /// </summary>
        void SetOverlay(Dictionary<string, object> m) {
            overlayData = m;
            if (!overlayTimerWired) {
                overlayTimerWired = true;
                overlayTimer.Tick += (s, e) => UpdateOverlay(false);
                overlayTimer.Start();
            }
            UpdateOverlay(true);
        }

        /// <summary>
        /// Only a real JSON true counts; a string "true" or the number 1 reads as false, as does a
        /// null map.
        /// </summary>
        static bool Flag(Dictionary<string, object> m, string k) {
            object v;
            return m != null && m.TryGetValue(k, out v) && v is bool b && b;
        }

        /// <summary>
        /// Missing or non-integer values give 0; for example 2.5 becomes "2.5", which long.TryParse
        /// rejects.
        /// </summary>
        static long Number(Dictionary<string, object> m, string k) {
            object v;
            return m.TryGetValue(k, out v) && v != null
                   && long.TryParse(Convert.ToString(v), out long n) ? n : 0;
        }

        /// Show/position the overlay window, or hide it. Shown when: enabled, in a
        /// call with participants, (game-only mode) a game is running, and Chorus
        /// isn't in front.
        void UpdateOverlay(bool redraw) {
            // overlayData is still null when a game change calls this before any overlay message;
            // Flag reads null as false, so show is false and the method returns before Str touches
            // m.
            Dictionary<string, object> m = overlayData;
            var people = new List<OverlayForm.Person>();
            object ps;
            // Entries that aren't objects are skipped, and a person without a name is shown as
            // "Someone".
            if (m != null && m.TryGetValue("people", out ps) && ps is System.Collections.ArrayList list) {
                foreach (object o in list) {
                    Dictionary<string, object> p = o as Dictionary<string, object>;
                    if (p != null)
                        people.Add(new OverlayForm.Person {
                            Id = Number(p, "id"), Name = Str(p, "name") ?? "Someone",
                            Avatar = Str(p, "avatar"), Speaking = Flag(p, "speaking"),
                            Muted = Flag(p, "muted"), Deafened = Flag(p, "deafened"),
                            Me = Flag(p, "me"),
                        });
                }
            }
            // smokeIgnoreFocus forces "not in front" so the smoke run can see the overlay while
            // Chorus is active.
            bool inFront = !smokeIgnoreFocus && ActiveForm == this
                           && WindowState != FormWindowState.Minimized;
            // Example: on true with two people, onlyGames true and no game detected gives show
            // false, so a visible overlay is hidden.
            bool show = Flag(m, "on") && people.Count > 0
                        && !(Flag(m, "onlyGames") && currentGame == null)
                        && !inFront;
            if (!show) {
                if (overlay != null && !overlay.IsDisposed && overlay.Visible)
                    overlay.Hide();
                return;
            }
            // A closed overlay is rebuilt, and a new one is always given its content.
            if (overlay == null || overlay.IsDisposed) {
                overlay = new OverlayForm(server);
                redraw = true;
            }
            // Timer ticks pass redraw false, so an overlay already on screen is only re-set when a
            // message or a game change asks for it or it was hidden.
            if (redraw || !overlay.Visible)
                overlay.Set(Str(m, "channel"), Str(m, "corner"), people);
            if (!overlay.Visible) overlay.Show();
        }

        // --- updates ---

        Release pendingUpdate;
        /// <summary>
        /// Version last announced by balloon, so automatic checks don't repeat the balloon for the
        /// same build.
        /// </summary>
        string announcedUpdate;
        /// <summary>
        /// All tray balloons share one click handler; this flag marks the current balloon as the
        /// update one, and every other balloon clears it.
        /// </summary>
        bool balloonIsUpdate;
        /// <summary>
        /// Hidden tray entry that UpdateReady reveals and relabels.
        /// </summary>
        ToolStripMenuItem updateItem;
        readonly System.Windows.Forms.Timer updateTimer =
            new System.Windows.Forms.Timer { Interval = 21600000 };   // every 6 hours

        // A newer build was found - from the periodic check, or "Check for
        // updates" pressed from the app or the tray (manual).
        public void UpdateReady(Release r, bool manual) {
            pendingUpdate = r;
            updateItem.Text = "Update to " + r.Version + " (restarts Chorus)";
            updateItem.Visible = true;
            SendUpdateToPage();
            if (manual) {
                string notes = string.IsNullOrEmpty(r.Notes) ? "" : "\n\n" + r.Notes;
                if (MessageBox.Show(this, "Chorus " + r.Version + " for Windows is ready (you have "
                        + AppInfo.Version + ")." + notes + "\n\nUpdate now? Chorus restarts afterwards.",
                        "Chorus", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
                    Updater.Install(this, r);
                return;
            }
            if (announcedUpdate == r.Version) return;   // the balloon only appears once per build
            announcedUpdate = r.Version;
            balloonIsUpdate = true;
            // Cleared so the update balloon can never be mistaken for a notification when clicked.
            lastNotice = null;
            tray.ShowBalloonTip(10000, "Chorus " + r.Version + " is ready",
                "Click here to update. Chorus restarts on the new version.", ToolTipIcon.Info);
        }

        /// <summary>
        /// Also re-run after each load of an own page, so a reload still learns about an update
        /// found earlier.
        /// </summary>
        void SendUpdateToPage() {
            if (pendingUpdate == null) return;
            var payload = new Dictionary<string, object> {
                { "version", pendingUpdate.Version },
                { "notes", pendingUpdate.Notes },
                { "current", AppInfo.Version },
            };
            Run("window.chorusApp && window.chorusApp.updateReady && window.chorusApp.updateReady("
                + new JavaScriptSerializer().Serialize(payload) + ")");
        }

        // --- tray, balloon, autostart ---

        void SetUpTray() {
            tray.Icon = baseIcon;
            tray.Text = "Chorus";
            tray.Visible = smokeFile == null;   // a smoke run must never leave a tray icon behind
            var menu = new ContextMenuStrip();
            // Hidden and bold at the top of the menu until an update is found.
            updateItem = new ToolStripMenuItem("Update Chorus") {
                Visible = false, Font = new Font(menu.Font, FontStyle.Bold)
            };
            updateItem.Click += (s, e) => Updater.Install(this, pendingUpdate);
            menu.Items.Add(updateItem);
            menu.Items.Add("Open Chorus", null, (s, e) => ShowWindow());
            var autostart = new ToolStripMenuItem("Start with Windows") {
                Checked = Config.StartWithWindows, CheckOnClick = true
            };
            // Each check or uncheck writes the setting straight away.
            autostart.CheckedChanged += (s, e) => Config.StartWithWindows = autostart.Checked;
            menu.Items.Add(autostart);
            menu.Items.Add("Check for updates", null,
                (s, e) => BeginInvoke(new Action(async () => await Updater.CheckAsync(this, server, true))));
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("Quit Chorus", null, (s, e) => Quit());
            tray.ContextMenuStrip = menu;
            // Only the left button opens the window; the right button is left to show the context
            // menu.
            tray.MouseClick += (s, e) => { if (e.Button == MouseButtons.Left) ShowWindow(); };
            // An update balloon installs on click; any other balloon opens the window and, when it
            // came from Notify, hands the original message back to the page's open function.
            tray.BalloonTipClicked += (s, e) => {
                if (balloonIsUpdate) { balloonIsUpdate = false; Updater.Install(this, pendingUpdate); return; }
                ShowWindow();
                if (lastNotice != null)
                    Run("window.chorusApp && window.chorusApp.open(" + new JavaScriptSerializer().Serialize(lastNotice) + ")");
            };
        }

        // A message notification arrived; skipped while the window is visible,
        // not minimised and focused.
        void Notify(Dictionary<string, object> m) {
            // The balloon is skipped only when the window is visible, not minimised and holds
            // focus.
            if (Visible && WindowState != FormWindowState.Minimized && ContainsFocus) return;
            lastNotice = m;
            balloonIsUpdate = false;
            string title = Str(m, "title") ?? "Chorus";
            string body = Str(m, "body") ?? "";
            // Example: a 100-character title is cut to 62 characters plus "…", 63 in all; a body
            // over 250 becomes 249 plus "…", and an empty body becomes a space because
            // ShowBalloonTip rejects empty text.
            tray.ShowBalloonTip(5000,
                title.Length > 63 ? title.Substring(0, 62) + "…" : title,
                body.Length > 250 ? body.Substring(0, 249) + "…" : (body.Length == 0 ? " " : body),
                ToolTipIcon.None);
            // A tray-only (hidden) window isn't flashed.
            if (Visible) Flash();
        }

        void SetUnread(int count) {
            // Equal counts return early, so repeated badge messages cost no icon work.
            if (count == unread) return;
            unread = count;
            tray.Text = count > 0 ? "Chorus (" + count + " unread)" : "Chorus";
            // The badge is composited onto the tray icon and set as the taskbar overlay.
            Icon old = badgeIcon;
            badgeIcon = count > 0 ? MakeBadge(baseIcon, count) : null;
            tray.Icon = badgeIcon ?? baseIcon;
            // A standalone full-size badge for the taskbar overlay, separate from the tray
            // composite.
            Icon mark = count > 0 ? MakeBadge(null, count) : null;
            Taskbar.SetOverlay(Handle, mark, count > 0 ? count + " unread" : "");
            // The taskbar keeps its own copy of the overlay.
            if (mark != null) mark.Dispose();
            if (old != null) old.Dispose();
        }

        /// <summary>
        /// With an icon, the icon fills 32x32 and an 18x18 red circle sits at (14,14) in the
        /// lower-right corner; with null, the circle fills the whole bitmap. Counts over 99 show
        /// "99+".
        /// </summary>
        static Icon MakeBadge(Icon icon, int count) {
            using (var bmp = new Bitmap(32, 32)) {
                using (Graphics g = Graphics.FromImage(bmp)) {
                    g.SmoothingMode = SmoothingMode.AntiAlias;
                    g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
                    if (icon != null) g.DrawIcon(new Icon(icon, 32, 32), new Rectangle(0, 0, 32, 32));
                    Rectangle r = icon != null ? new Rectangle(14, 14, 18, 18)
                                               : new Rectangle(0, 0, 32, 32);
                    using (var red = new SolidBrush(Color.FromArgb(242, 63, 67)))
                        g.FillEllipse(red, r);
                    string text = count > 99 ? "99+" : count.ToString();
                    // Font size follows the text length: on the icon, one digit gets 9 px and more
                    // get 7 px; standalone, up to two characters get 14 px and "99+" gets 10 px.
                    // Example: count 5 on the icon draws "5" at 9 px.
                    using (var font = new Font("Segoe UI", icon != null
                            ? (text.Length > 1 ? 7f : 9f) : (text.Length > 2 ? 10f : 14f),
                        FontStyle.Bold, GraphicsUnit.Pixel))
                    using (var sf = new StringFormat { Alignment = StringAlignment.Center,
                                                       LineAlignment = StringAlignment.Center })
                        g.DrawString(text, font, Brushes.White, r, sf);
                }
                // Icon.FromHandle never frees the handle, so the icon handed out is an owned copy
                // that Dispose frees, and the handle itself is destroyed here.
                IntPtr handle = bmp.GetHicon();
                Icon badge;
                using (Icon unowned = Icon.FromHandle(handle)) badge = (Icon)unowned.Clone();
                DestroyIcon(handle);
                return badge;
            }
        }

        /// <summary>
        /// With a count of 0 and the timer-until-foreground flag, the caption and taskbar button
        /// keep flashing until the window comes to the foreground.
        /// </summary>
        void Flash() {
            var fw = new FLASHWINFO {
                cbSize = (uint)Marshal.SizeOf(typeof(FLASHWINFO)), hwnd = Handle,
                dwFlags = 0x0000000F,   // FLASHW_ALL | FLASHW_TIMERNOFG
                uCount = 0, dwTimeout = 0,
            };
            FlashWindowEx(ref fw);
        }

        /// <summary>
        /// dwFlags 0 is the stop request, ending any flashing Flash began.
        /// </summary>
        void StopFlashing() {
            var fw = new FLASHWINFO {
                cbSize = (uint)Marshal.SizeOf(typeof(FLASHWINFO)), hwnd = Handle, dwFlags = 0
            };
            FlashWindowEx(ref fw);
        }

        // --- push-to-talk ---

        int pttVk;
        /// <summary>
        /// True between a reported press and its release, so auto-repeat keydowns don't re-send a
        /// press and each press gets one release.
        /// </summary>
        bool pttDown;
        /// <summary>
        /// Zero when no hook is installed; one hook serves both push-to-talk and keybinds.
        /// </summary>
        IntPtr hook = IntPtr.Zero;
        KeyboardHook.Proc hookProc;

        void SetPttKey(string code) {
            pttVk = KeyboardHook.VirtualKey(code);
            EnsureHook();
        }

        /// <summary>
        /// The hook is installed when either a push-to-talk key or at least one keybind exists, and
        /// removed when neither does.
        /// </summary>
        void EnsureHook() {
            bool need = pttVk != 0 || keybinds.Count > 0;
            if (need && hook == IntPtr.Zero) {
                hookProc = OnKey;                 // keep a delegate alive for the hook's lifetime
                hook = KeyboardHook.Install(hookProc);
            } else if (!need && hook != IntPtr.Zero) {
                KeyboardHook.Remove(hook);
                hook = IntPtr.Zero;
            }
        }

        // === Global keybinds ===
        // What each action does lives in the page; this side only reports
        // keydown/keyup per bound key with the held modifiers, outside of focus.
        // Every bind fires on keydown; hold actions fire again on keyup.
        // PTT stays on its own message.

        sealed class Keybind { public string Id; public int Vk; public bool Ctrl, Shift, Alt, Hold; }
        /// <summary>
        /// Replaced as a whole by SetKeybinds, holding at most 32 entries.
        /// </summary>
        List<Keybind> keybinds = new List<Keybind>();
        readonly HashSet<string> keybindsDown = new HashSet<string>();   // ids whose bound key is down
        int smokeKeybindsAtLoad;     // diagnostic: how many keybinds the page sent at load
        int smokeHookCalls;          // diagnostic: keystrokes the WH_KEYBOARD_LL hook saw
        int smokeFired;              // keybind actions dispatched to the page

        /// <summary>
        /// Entries with an unknown key, a missing id or beyond the 32nd are skipped. Clearing
        /// keybindsDown means a key held across a replacement gets no keyup report.
        /// </summary>
        void SetKeybinds(Dictionary<string, object> m) {   // "keybinds" message from the web app
            var list = new List<Keybind>();
            object binds;
            if (m.TryGetValue("binds", out binds) && binds is System.Collections.IEnumerable entries) {
                foreach (object o in entries) {
                    var d = o as Dictionary<string, object>;
                    if (d == null) continue;
                    int vk = KeyboardHook.VirtualKey(Str(d, "code"));
                    string id = Str(d, "id");
                    if (vk == 0 || string.IsNullOrEmpty(id) || list.Count >= 32) continue;
                    list.Add(new Keybind {
                        Id = id, Vk = vk,
                        Ctrl = Str(d, "ctrl") == "True", Shift = Str(d, "shift") == "True",
                        Alt = Str(d, "alt") == "True", Hold = Str(d, "hold") == "True",
                    });
                }
            }
            keybinds = list;
            keybindsDown.Clear();
            EnsureHook();
        }

        /// <summary>
        /// Runs on the hook callback, so the script call is marshalled to the form's thread; the id
        /// is serialized as a JSON string, so quotes in it are escaped.
        /// </summary>
        void FireKeybind(string id, bool down) {
            smokeFired++;
            BeginInvoke(new Action(() => Run("window.chorusApp && window.chorusApp.keybind && "
                + "window.chorusApp.keybind(" + new JavaScriptSerializer().Serialize(id)
                + ", " + (down ? "true" : "false") + ")")));
        }

        /// <summary>
        /// Low-level keyboard callback: lParam points at a structure whose first 32-bit field is
        /// the virtual-key code, hence the read at offset 0. Negative nCode values are only passed
        /// on.
        /// </summary>
        IntPtr OnKey(int nCode, IntPtr wParam, IntPtr lParam) {
            if (nCode >= 0) smokeHookCalls++;   // hook measurement (smoke diagnostics)
            if (nCode >= 0 && keybinds.Count > 0) {
                int vk = Marshal.ReadInt32(lParam);
                bool down = wParam == (IntPtr)0x0100 || wParam == (IntPtr)0x0104;   // WM_KEYDOWN / WM_SYSKEYDOWN
                // WM_KEYUP / WM_SYSKEYUP.
                bool up = wParam == (IntPtr)0x0101 || wParam == (IntPtr)0x0105;
                if (down) {
                    if (!ContainsFocus || smokeIgnoreFocus) {   // a focused Chorus window owns its own keyboard
                        // Modifiers must match exactly: a Ctrl+F20 bind fires on Ctrl+F20 but not
                        // on Ctrl+Shift+F20 or plain F20.
                        bool ctrl = KeyboardHook.IsDown(0x11), shift = KeyboardHook.IsDown(0x10),
                             alt = KeyboardHook.IsDown(0x12);
                        foreach (Keybind b in keybinds)
                            if (b.Vk == vk && b.Ctrl == ctrl && b.Shift == shift && b.Alt == alt
                                && !keybindsDown.Contains(b.Id)) {   // an auto-repeat keydown is no new press
                                keybindsDown.Add(b.Id);
                                FireKeybind(b.Id, true);
                            }
                    }
                } else if (up) {
                    // Hold actions release on the bound key itself; never gated on focus,
                    // so releasing with Chorus focused can't leave an action stuck.
                    foreach (Keybind b in keybinds)
                        if (b.Vk == vk && keybindsDown.Remove(b.Id) && b.Hold)
                            FireKeybind(b.Id, false);
                }
            }
            // Runs independently of the keybind branch, so a key can act as both push-to-talk and
            // a keybind.
            if (nCode >= 0 && pttVk != 0
                && Marshal.ReadInt32(lParam) == pttVk) {
                bool down = wParam == (IntPtr)0x0100 || wParam == (IntPtr)0x0104;   // WM_KEYDOWN / WM_SYSKEYDOWN
                bool up = wParam == (IntPtr)0x0101 || wParam == (IntPtr)0x0105;
                if (down && !pttDown) {
                    if (!ContainsFocus) {           // while Chorus has focus the DOM listener handles it
                        pttDown = true;
                        BeginInvoke(new Action(() => Run("window.chorusApp && window.chorusApp.ptt(true)")));
                    }
                } else if (up && pttDown) {
                    pttDown = false;               // release always reaches the app, even with Chorus focused
                    BeginInvoke(new Action(() => Run("window.chorusApp && window.chorusApp.ptt(false)")));
                }
            }
            // The event is always passed on, so Chorus never swallows a key from other programs.
            return KeyboardHook.Next(hook, nCode, wParam, lParam);
        }

        // === In-call overlay ===
        // A separate window carrying the call participants, fed by the page's
        // "overlay" messages; the 1 s timer below re-checks whether to show it.
        Dictionary<string, object> overlayData;
        /// <summary>
        /// Ensures the overlay timer's Tick handler is added only once.
        /// </summary>
        bool overlayTimerWired;
        /// <summary>
        /// Created lazily by UpdateOverlay and rebuilt if it has been disposed.
        /// </summary>
        OverlayForm overlay;
        string smokeOverlay;
        readonly System.Windows.Forms.Timer overlayTimer =
            new System.Windows.Forms.Timer { Interval = 1000 };

        // === Games (which programs count as one) ===
        // A periodic scan for a running game; the result reaches the page through
        // window.chorusApp.game, and the program list through window.chorusApp.gamesList.
        readonly System.Windows.Forms.Timer gameTimer =
            new System.Windows.Forms.Timer { Interval = 15000 };
        /// <summary>
        /// Programs seen by the last scan, reported to the page by SendGamesList.
        /// </summary>
        List<RunningProgram> lastRunning = new List<RunningProgram>();
        /// <summary>
        /// Null while no game is detected; UpdateOverlay's game-only mode and SendGame both read
        /// it.
        /// </summary>
        Game currentGame;
        /// <summary>
        /// At most one scan runs at a time; a list request during a scan sets listWanted, so the
        /// running scan's result sends the list.
        /// </summary>
        bool scanning, listWanted;
        bool smokeIgnoreFocus;   // smoke: treat Chorus as unfocused
        readonly List<string> smokeSeen = new List<string>();
        bool smokeDone;          // the smoke run happens once
        string smokeGame;        // game-detection probe
        string gamesPage;        // what the page received through gamesList
        string smokeKeybind;     // global-keybind delivery
        string smokeUpdate;      // banner + tray "Update to X" probe

        void StartGameWatch() {
            // The Enabled check keeps the Tick handler from being added again on every page load.
            if (gameTimer.Enabled) return;
            gameTimer.Tick += (s, e) => ScanGames(false);
            gameTimer.Start();
            ScanGames(false);
        }

        /// Game detection runs on a worker thread, never on this form's thread;
        /// the result is handed back with BeginInvoke.
        void ScanGames(bool sendList) {
            if (sendList) listWanted = true;
            if (scanning) return;
            scanning = true;
            Task.Run(() => {
                List<RunningProgram> running;
                Game g;
                try {
                    g = Games.Detect(out running);
                } catch (Exception) {
                    g = null;
                    running = new List<RunningProgram>();
                }
                try {
                    BeginInvoke(new Action(() => {
                        scanning = false;
                        lastRunning = running;
                        // Example: both null is the same; one null and one not differs; two games
                        // compare by name and by exe, ignoring case in the exe.
                        bool same = (g == null) == (currentGame == null)
                                    && (g == null || (g.Name == currentGame.Name
                                        && string.Equals(g.Exe, currentGame.Exe,
                                            StringComparison.OrdinalIgnoreCase)));
                        currentGame = g;
                        if (!same) {
                            SendGame();
                            UpdateOverlay(true);   // game-only overlay reacts to the edge
                        }
                        if (listWanted) { listWanted = false; SendGamesList(); }
                    }));
                } catch (InvalidOperationException) { }
            });
        }

        /// <summary>
        /// Null serializes as JSON null, which the page receives as "no game".
        /// </summary>
        static Dictionary<string, object> GameJson(Game g) {
            return g == null ? null : new Dictionary<string, object> {
                { "name", g.Name }, { "exe", g.Exe },
            };
        }

        void SendGame() {
            Run("window.chorusApp && window.chorusApp.game && window.chorusApp.game("
                + new JavaScriptSerializer().Serialize(GameJson(currentGame)) + ")");
        }

        /// <summary>
        /// The page gets the current game, every registered program with its off flag, and the
        /// running programs with their window titles.
        /// </summary>
        void SendGamesList() {
            var payload = new Dictionary<string, object> {
                { "current", GameJson(currentGame) },
                { "registered", Games.Registered.Select(g => new Dictionary<string, object> {
                    { "exe", g.Exe }, { "name", g.Name }, { "off", g.Off } }).ToList() },
                { "running", lastRunning.Select(r => new Dictionary<string, object> {
                    { "exe", r.Exe }, { "name", r.Name }, { "title", r.Title } }).ToList() },
            };
            Run("window.chorusApp && window.chorusApp.gamesList && window.chorusApp.gamesList("
                + new JavaScriptSerializer().Serialize(payload) + ")");
        }

        void SetFullscreen(bool on) {
            // Repeated notifications with the same state change nothing, so the saved values
            // aren't overwritten.
            if (on == fullscreen) return;
            fullscreen = on;
            if (on) {
                savedBorder = FormBorderStyle;
                savedState = WindowState;
                savedBounds = Bounds;
                FormBorderStyle = FormBorderStyle.None;
                WindowState = FormWindowState.Normal;   // can't go fullscreen from maximised
                // Covers the whole monitor the window is on, taskbar included.
                Bounds = Screen.FromControl(this).Bounds;
                TopMost = true;
            } else {
                TopMost = false;
                FormBorderStyle = savedBorder;
                // Border and bounds come back before the window state, so a window that was
                // maximised regains its normal rectangle underneath.
                Bounds = savedBounds;
                WindowState = savedState;
            }
        }

        /// <summary>
        /// Also brings back a hidden tray-only window and un-minimises it before activating.
        /// </summary>
        public void ShowWindow() {
            Show();
            if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
            Activate();
        }

        public void Quit() {
            quitting = true;
            Close();
        }

        void OnClosing(object sender, FormClosingEventArgs e) {
            // Only a user close outside smoke mode hides; Windows shutdown, an application exit or
            // Quit fall through to the real close.
            if (!quitting && e.CloseReason == CloseReason.UserClosing && smokeFile == null) {
                // The title-bar X is not Quit: hide to the tray, so notifications
                // always have somewhere to open.
                e.Cancel = true;
                SaveBounds();
                Hide();
                if (!toldAboutTray) {
                    toldAboutTray = true;
                    lastNotice = null;
                    balloonIsUpdate = false;
                    tray.ShowBalloonTip(4000, "Chorus is still running",
                        "It keeps going in the tray so you get messages. Right-click the icon to quit.",
                        ToolTipIcon.None);
                }
                return;
            }
            // Real close: save the window placement, stop all three timers, close the overlay,
            // remove the hook and take the tray icon away.
            SaveBounds();
            gameTimer.Stop();
            updateTimer.Stop();
            overlayTimer.Stop();
            if (overlay != null && !overlay.IsDisposed) overlay.Close();
            if (hook != IntPtr.Zero) KeyboardHook.Remove(hook);
            tray.Visible = false;
            tray.Dispose();
        }

        void SaveBounds() {
            // Nothing is saved while fullscreen or hidden, so the last visible placement is kept.
            if (fullscreen || !Visible) return;
            Config.Set("maximised", WindowState == FormWindowState.Maximized ? "1" : "0");
            // When maximised or minimised, RestoreBounds gives the normal-state rectangle, so a
            // later restore gets a sensible size.
            Config.Bounds = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
        }

        // === Smoke test ===

        async void Smoke(bool ok, string error) {
            if (smokeDone) return;
            smokeDone = true;
            string page = null, app = null;
            try {
                await Task.Delay(4000);   // let the app render and its effects wire up
                page = await web.CoreWebView2.ExecuteScriptAsync(
                    "JSON.stringify({ title: document.title, root: !!document.querySelector('#root'),"
                    + " bridge: typeof window.chorusApp, app: document.documentElement.classList.contains('in-windows-app') })");
                // These messages travel the real WebView2 path into OnMessage, so the report's
                // seen list, unread count, tray text and pttKey show whether they arrived.
                await web.CoreWebView2.ExecuteScriptAsync(
                    "const w = window.chrome.webview;"
                    + " w.postMessage({ type: 'badge', count: 3 });"
                    + " w.postMessage({ type: 'ptt', code: 'KeyV' });"
                    + " w.postMessage({ type: 'notify', title: 'Test', body: 'Hello' });");
                await Task.Delay(1000);
                List<RunningProgram> smokeRunning;
                // Detect runs directly here to record what the scanner finds, separate from the
                // page-facing list below.
                Game smokeFound = Games.Detect(out smokeRunning);
                smokeGame = "{\"name\":" + new JavaScriptSerializer().Serialize(
                    smokeFound == null ? null : smokeFound.Name)
                    + ",\"windows\":" + smokeRunning.Count + "}";
                // The games list end to end through the real WebView2: the 'games'
                // message and the page's window.chorusApp.gamesList feed.
                await web.CoreWebView2.ExecuteScriptAsync(
                    "window.__games = null;"
                    + " if (window.chorusApp) window.chorusApp.gamesList = (d) => { window.__games = d; };"
                    + " window.chrome.webview.postMessage({ type: 'games' });");
                await Task.Delay(3000);   // the worker scans on a thread and replies via BeginInvoke
                gamesPage = await web.CoreWebView2.ExecuteScriptAsync(
                    "JSON.stringify(window.__games && { current: window.__games.current && window.__games.current.name,"
                    + " registered: window.__games.registered.map((g) => g.name + (g.off ? ' (off)' : '')),"
                    + " running: window.__games.running.length })");
                // Taken before the test bind below replaces the page's own list.
                smokeKeybindsAtLoad = keybinds.Count;   // the page's keybinds push on load
                string mutedBefore = await web.CoreWebView2.ExecuteScriptAsync(
                    "localStorage.getItem('chorus.muted')");
                // A single toggleMute bind on F20; the muted value in localStorage before and
                // after the keypress shows whether the action reached the page.
                await web.CoreWebView2.ExecuteScriptAsync(
                    "window.chrome.webview.postMessage({ type: 'keybinds', binds: [{"
                    + " id: 'toggleMute', code: 'F20', ctrl: false, shift: false, alt: false,"
                    + " hold: false }] })");   // F20: a key nothing else is bound to
                await Task.Delay(500);         // let the message land before pressing
                Hide();                        // tray-only window
                await Task.Delay(300);         // hook install / focus transition settle
                // Runs on a worker thread; 0x83 is VK_F20.
                await Task.Run(() => KeyboardHook.Tap(0x83));   // F20 through SendInput, Chorus unfocused
                await Task.Delay(1000);        // SendInput -> hook -> BeginInvoke -> web post
                // SendInput can be eaten by UIPI in some shells (no hook call at all).
                // Fall back to driving the hook procedure directly - the full
                // WH_KEYBOARD_LL path (Marshal struct read, focus gate, key table,
                // modifier check, FireKeybind, Run/BeginInvoke) runs; only the OS
                // delivery step is bypassed.
                bool direct = smokeHookCalls == 0;
                bool focusedWhileHidden = ContainsFocus;
                if (direct) {
                    smokeIgnoreFocus = true;   // the fallback models an unfocused app
                    // Zeroed so every field other than the key code reads as 0 in OnKey.
                    IntPtr buf = Marshal.AllocHGlobal(24);
                    for (int i = 0; i < 24; i += 4)
                        Marshal.WriteInt32(buf, i, 0);
                    Marshal.WriteInt32(buf, 0x83);   // VK_F20
                    // nCode 0 makes OnKey treat the call as a normal event; the keydown fires the
                    // bind and the keyup clears its down state.
                    OnKey(0, (IntPtr)0x0100, buf);   // WM_KEYDOWN
                    OnKey(0, (IntPtr)0x0101, buf);   // WM_KEYUP
                    Marshal.FreeHGlobal(buf);
                    await Task.Delay(1000);
                }
                string mutedAfter = await web.CoreWebView2.ExecuteScriptAsync(
                    "localStorage.getItem('chorus.muted')");
                // Only with CHORUS_SMOKE_UPDATE set to "1": looks for a real release and feeds it
                // to UpdateReady as an automatic find, then reads back the tray entry, balloon
                // flag and page banner.
                if (Environment.GetEnvironmentVariable("CHORUS_SMOKE_UPDATE") == "1") {
                    // Update banner + tray entry, driven the same way a found
                    // update is: UpdateReady() on the loaded page.
                    Show();
                    Release probe = await Updater.FindAsync(server);
                    if (probe != null) UpdateReady(probe, false);
                    await Task.Delay(1500);
                    string banner = await web.CoreWebView2.ExecuteScriptAsync(
                        "JSON.stringify({ text: document.querySelector('.update-banner') && document.querySelector('.update-banner').textContent })");
                    smokeUpdate = "{\"found\":" + new JavaScriptSerializer().Serialize(probe == null ? null : probe.Version)
                        + ",\"file\":" + (probe != null && File.Exists(probe.File) ? "true" : "false")
                        + ",\"tray\":" + new JavaScriptSerializer().Serialize(updateItem.Available ? updateItem.Text : null)
                        + ",\"balloon\":" + (balloonIsUpdate ? "true" : "false")
                        + ",\"page\":" + banner + "}";
                }
                // Only with CHORUS_SMOKE_OVERLAY set to "1"; focus is ignored so the overlay can
                // appear while Chorus is active.
                if (Environment.GetEnvironmentVariable("CHORUS_SMOKE_OVERLAY") == "1") {
                    smokeIgnoreFocus = true;
                    // The overlay path end to end with synthetic people, through the
                    // same 'overlay' message the page sends.
                    await web.CoreWebView2.ExecuteScriptAsync(
                        "window.chrome.webview.postMessage({ type: 'overlay', on: true,"
                        + " onlyGames: false, corner: 'tl', channel: 'Lounge', people: ["
                        + "{ id: 1, name: 'Amy', avatar: '/icons/icon-192.png', speaking: true, muted: false, deafened: false, me: true },"
                        + "{ id: 2, name: 'Ben the Builder', avatar: null, speaking: false, muted: true, deafened: false },"
                        + "{ id: 3, name: 'Cara', avatar: null, speaking: false, muted: true, deafened: true },"
                        + "{ id: 4, name: 'Dev', avatar: null, speaking: true, muted: false, deafened: false }] })");
                    await Task.Delay(3000);   // avatar images download, then the overlay composes
                    // The composed overlay frame is saved beside the report file for inspection.
                    string png = smokeFile + ".overlay.png";
                    if (overlay != null && overlay.LastFrame != null)
                        overlay.LastFrame.Save(png, ImageFormat.Png);
                    bool shownBefore = overlay != null && overlay.Visible;
                    int rows = overlay == null ? 0 : overlay.Rows;
                    string size = overlay == null || overlay.LastFrame == null ? ""
                        : overlay.LastFrame.Width + "x" + overlay.LastFrame.Height;
                    string at = overlay == null ? "" : overlay.Left + "," + overlay.Top;
                    // Game-only mode: hidden until a game is running.
                    await web.CoreWebView2.ExecuteScriptAsync(
                        "window.chrome.webview.postMessage({ type: 'overlay', on: true, onlyGames: true,"
                        + " corner: 'tl', channel: 'Lounge', people: [{ id: 1, name: 'Amy', speaking: false }] })");
                    await Task.Delay(500);
                    // A game detected at this moment also makes this value true.
                    bool hiddenNoGame = currentGame != null || overlay == null || !overlay.Visible;
                    await web.CoreWebView2.ExecuteScriptAsync(
                        "window.chrome.webview.postMessage({ type: 'overlay', on: false, people: [] })");
                    await Task.Delay(500);
                    smokeOverlay = "{\"visible\":" + (shownBefore ? "true" : "false")
                        + ",\"rows\":" + rows + ",\"size\":\"" + size + "\",\"at\":\"" + at + "\""
                        + ",\"png\":" + (File.Exists(png) ? "true" : "false")
                        + ",\"hiddenWithoutGame\":" + (hiddenNoGame ? "true" : "false")
                        + ",\"hiddenAfterCall\":" + (overlay == null || !overlay.Visible ? "true" : "false")
                        + "}";
                }
                // Combines the keybind read-backs, whether a hook is installed, how many bindings
                // the page sent at load, the hook and fire counters, and whether the direct
                // fallback was used.
                smokeKeybind = "{\"before\":" + mutedBefore + ",\"after\":" + mutedAfter
                    + ",\"hook\":" + (hook != IntPtr.Zero ? "true" : "false")
                    + ",\"atLoad\":" + smokeKeybindsAtLoad
                    + ",\"hookCalls\":" + smokeHookCalls + ",\"fired\":" + smokeFired
                    + ",\"direct\":" + (direct ? "true" : "false")
                    + ",\"focusedWhileHidden\":" + (focusedWhileHidden ? "true" : "false") + "}";
            } catch (Exception e) {
                error = e.Message;
            }
            // The seen types, unread count and tray text come from the messages posted earlier;
            // the tray text embeds the unread count.
            app = "{\"seen\":[" + string.Join(",", smokeSeen.Select(t => "\"" + t + "\"")) + "]"
                + ",\"unread\":" + unread + ",\"tray\":\"" + tray.Text + "\""
                + ",\"pttKey\":" + pttVk
                + ",\"hook\":" + (hook != IntPtr.Zero ? "true" : "false") + "}";
            // The fragments are already JSON, so they are concatenated as they are, with missing
            // ones written as null.
            File.WriteAllText(smokeFile, "{\"ok\":" + (ok ? "true" : "false")
                + ",\"error\":" + new JavaScriptSerializer().Serialize(error)
                + ",\"page\":" + (page ?? "null")
                + ",\"app\":" + app
                + ",\"game\":" + (smokeGame ?? "null")
                + ",\"gamesPage\":" + (gamesPage ?? "null")
                + ",\"keybind\":" + (smokeKeybind ?? "null")
                + ",\"update\":" + (smokeUpdate ?? "null")
                + ",\"overlay\":" + (smokeOverlay ?? "null")
                + ",\"webview\":\"" + web.CoreWebView2.Environment.BrowserVersionString + "\"}");
            // In smoke mode OnClosing never hides, so this ends the process's window for real.
            Quit();
        }
    }
}
