/*
 * Runs the program as a child process under mono with its smoke flag, then checks the JSON report
 * it writes. Smoke points the child's XDG data directory at a fresh per-test folder, optionally
 * sets the two probe variables, waits for exit and parses the report file. Nested parts of the
 * report arrive as JSON text and go through Page for a second parse. One test serves a releases
 * folder holding a 1.5.0 installer and expects every section to pass. The other targets a port
 * with no server and expects the run to report CannotConnect.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using Xunit;

namespace Chorus.Tests {
    // The program's own start-to-finish run: `Chorus.exe --server URL --smoke FILE`.
    public class SmokeTests {
        static Dictionary<string, object> Smoke(string server, string data, bool probes) {
            string report = Path.Combine(data, "smoke.json");
            // All arguments travel as one string, so the report path is quoted to keep spaces in
            // the data folder from splitting it; the server URL is not quoted.
            var start = new ProcessStartInfo("mono", "Chorus.exe --server " + server + " --smoke \"" + report + "\"") {
                UseShellExecute = false, WorkingDirectory = System.AppDomain.CurrentDomain.BaseDirectory,
            };
            start.EnvironmentVariables["XDG_DATA_HOME"] = data;
            if (probes) {
                start.EnvironmentVariables["CHORUS_SMOKE_UPDATE"] = "1";
                start.EnvironmentVariables["CHORUS_SMOKE_OVERLAY"] = "1";
            }
            using (Process chorus = Process.Start(start)) {
                // The wait is 120000 ms, two minutes. After a kill the report is still read, and
                // if none was written File.ReadAllText throws FileNotFoundException.
                if (!chorus.WaitForExit(120000)) chorus.Kill();
            }
            // JavaScriptSerializer yields bool for booleans, int for numbers that fit, ArrayList
            // for arrays and Dictionary<string, object> for objects, which is why the asserts
            // compare boxed ints and cast to ArrayList.
            return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(report));
        }

        // Parts that come back from the page as JSON text.
        static Dictionary<string, object> Page(object json) {
            // The cast throws InvalidCastException if the part is not a string.
            return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>((string)json);
        }

        [Fact]
        public void EveryPartPassesAgainstTheServer() {
            string data = Run.FreshData();
            string releases = Path.Combine(data, "releases");
            Directory.CreateDirectory(releases);
            // Only the version in the file name matters here: 1.5.0 is the version the update
            // section is later expected to report.
            File.WriteAllText(Path.Combine(releases, "ChorusSetup-1.5.0.exe"), "installer");
            int port = Run.FreePort();
            Dictionary<string, object> r;
            using (Process server = Run.Server(port, releases)) {
                try {
                    r = Smoke("http://localhost:" + port, data, probes: true);
                } finally {
                    // Killing the server in finally keeps it from outliving a Smoke call that
                    // throws.
                    server.Kill();
                }
            }
            Assert.Equal(true, r["ok"]);
            Assert.Equal("", r["error"]);
            var page = Page(r["page"]);
            Assert.Equal(true, page["root"]);
            Assert.Equal("object", page["bridge"]);
            Assert.Equal(true, page["app"]);
            var app = (Dictionary<string, object>)r["app"];
            // Subset passes when all four names appear in seen; extra names are allowed.
            Assert.Subset(new HashSet<string>(((System.Collections.ArrayList)app["seen"]).Cast<string>()),
                          new HashSet<string> { "badge", "ptt", "notify", "keybinds" });
            Assert.Equal(3, app["unread"]);
            Assert.Equal("Chorus (3 unread)", app["tray"]);
            Assert.Equal(86, app["pttKey"]);
            Assert.NotNull(Page(r["gamesPage"]));
            var keybind = (Dictionary<string, object>)r["keybind"];
            Assert.NotEqual(keybind["before"], keybind["after"]);
            Assert.True((int)keybind["hookCalls"] > 0);
            Assert.Equal(false, keybind["direct"]);
            Assert.True((int)keybind["fired"] > 0);
            var update = (Dictionary<string, object>)r["update"];
            Assert.Equal("1.5.0", update["found"]);
            Assert.Equal(true, update["file"]);
            Assert.Equal("Update to 1.5.0 (restarts Chorus)", update["tray"]);
            Assert.Equal(true, update["balloon"]);
            Assert.Contains("1.5.0", (string)Page(update["page"])["text"]);
            var overlay = (Dictionary<string, object>)r["overlay"];
            Assert.Equal(true, overlay["visible"]);
            Assert.Equal(4, overlay["rows"]);
            Assert.Equal(true, overlay["png"]);
            Assert.Equal(true, overlay["hiddenWithoutGame"]);
            Assert.Equal(true, overlay["hiddenAfterCall"]);
        }

        [Fact]
        public void ADeadServerShowsTheOfflinePage() {
            string data = Run.FreshData();
            // No server is started on the free port, so the program's connection attempt finds
            // nothing listening.
            Dictionary<string, object> r = Smoke("http://localhost:" + Run.FreePort(), data, probes: false);
            Assert.Equal(false, r["ok"]);
            Assert.Equal("CannotConnect", r["error"]);
        }
    }
}
