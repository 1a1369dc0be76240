using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace Chorus {
    static class Updater {
        // Periodic (silent) or manual check: a found release goes to the form, and a manual
        // check also says when there is nothing newer or the check failed.
        public static async Task CheckAsync(MainForm form, string server, bool manual) {
            Release r;
            try {
                r = await FindAsync(server);
            } catch (Exception e) {
                if (manual)
                    MessageBox.Show(form, "Chorus couldn't check for updates: " + e.Message, "Chorus",
                                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            if (r != null) form.UpdateReady(r, manual);
            else if (manual)
                MessageBox.Show(form, "Chorus " + AppInfo.Version + " is up to date.", "Chorus",
                                MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        // The newest release from the server's feed, downloaded; null when there is none newer.
        public static async Task<Release> FindAsync(string server) {
            using (var web = new WebClient()) {
                string json;
                try {
                    json = await web.DownloadStringTaskAsync(server + "/download/windows/latest.json");
                } catch (WebException e) when (e.Response is HttpWebResponse response
                        && response.StatusCode == HttpStatusCode.NotFound) {
                    return null;
                }
                var feed = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(json);
                var version = Convert.ToString(feed["version"]);
                if (new Version(version) <= new Version(AppInfo.Version)) return null;
                // The url may be relative to the server.
                var url = new Uri(new Uri(server + "/"), Convert.ToString(feed["url"]));
                string dir = Path.Combine(AppInfo.DataDir, "Updates");
                Directory.CreateDirectory(dir);
                string file = Path.Combine(dir, Path.GetFileName(url.LocalPath));
                if (!File.Exists(file)) {
                    // Downloaded beside its final name first, so a broken download is never taken
                    // for a finished one.
                    await web.DownloadFileTaskAsync(url, file + ".part");
                    File.Move(file + ".part", file);
                }
                object notes;
                return new Release {
                    Version = version, File = file,
                    Notes = feed.TryGetValue("notes", out notes) ? Convert.ToString(notes) : null,
                };
            }
        }

        // Runs the downloaded installer and quits, so it can replace this build.
        public static void Install(MainForm form, Release r) {
            if (r == null || !File.Exists(r.File)) return;
            try {
                System.Diagnostics.Process.Start(r.File);
            } catch (Exception e) {
                MessageBox.Show(form, "Chorus couldn't start the update: " + e.Message, "Chorus",
                                MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            form.Quit();
        }
    }
}
