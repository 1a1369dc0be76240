/*
 * Drives Updater.FindAsync against a local server that serves a releases folder, adding installers
 * one at a time. With no release, 1.3.10 or 1.4.0 present, nothing is found. Once 1.10.0 is added,
 * a Release comes back with that version, and its file, saved under the Updates folder in
 * AppInfo.DataDir, holds the served bytes. After the server is killed, the call throws
 * WebException.
 */
using System;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using Xunit;

namespace Chorus.Tests {
    public class UpdaterTests {
        [Fact]
        public async Task OnlyANewerReleaseIsFoundAndDownloaded() {
            string releases = Path.Combine(Run.FreshData(), "releases");
            Directory.CreateDirectory(releases);
            int port = Run.FreePort();
            string server = "http://localhost:" + port;
            using (var host = Run.Server(port, releases)) {
                try {
                    Assert.Null(await Updater.FindAsync(server));   // nothing released: 404
                    File.WriteAllText(Path.Combine(releases, "ChorusSetup-1.3.10.exe"), "old");
                    Assert.Null(await Updater.FindAsync(server));
                    File.WriteAllText(Path.Combine(releases, "ChorusSetup-1.4.0.exe"), "same");
                    Assert.Null(await Updater.FindAsync(server));
                    // 1.10.0 is newer than 1.4.0 as a version, though not as text.
                    File.WriteAllText(Path.Combine(releases, "ChorusSetup-1.10.0.exe"), "new");
                    Release r = await Updater.FindAsync(server);
                    Assert.Equal("1.10.0", r.Version);
                    // The download path is built from AppInfo.DataDir, so it follows whatever data
                    // folder the test process uses.
                    Assert.Equal(Path.Combine(AppInfo.DataDir, "Updates", "ChorusSetup-1.10.0.exe"), r.File);
                    Assert.Equal("new", File.ReadAllText(r.File));
                } finally {
                    host.Kill();
                }
            }
            // The server has already been killed, so nothing answers at this address.
            await Assert.ThrowsAsync<WebException>(() => Updater.FindAsync(server));   // server down
        }
    }
}
