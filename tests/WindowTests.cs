using System.Diagnostics;
using System.Threading;
using Xunit;

namespace Chorus.Tests {
    // Chorus started as a user starts it, its page driven through DevTools and its window seen
    // from the X server.
    public class WindowTests {
        [Fact]
        public void TheWindowKeepsTheAppTakesItsTitleAndGoesFullscreen() {
            string data = Run.FreshData();
            int port = Run.FreePort();
            string app = "http://localhost:" + port + "/?app=windows";
            using (Process server = Run.Server(port, data))
            using (Process chorus = Run.Start("Chorus.exe", "--server http://localhost:" + port, data)) {
                try {
                    Run.WaitFor(() => (string)Run.Evaluate(data, "location.href") == app);
                    Run.Evaluate(data, "document.title = 'Chorus - #general'");
                    Run.WaitFor(() => Run.Window("Chorus - #general") != null);
                    // Another site goes to the browser, and the window keeps the app.
                    Run.Evaluate(data, "location.href = 'http://example.invalid/'");
                    Thread.Sleep(1000);
                    Assert.Equal(app, Run.Evaluate(data, "location.href"));
                    Assert.Equal("in", Run.Evaluate(data, "document.documentElement.requestFullscreen().then(() => 'in')"));
                    Run.WaitFor(() => Run.Window("Chorus - #general").Contains("Width: 1280\n  Height: 1024"));
                    Assert.Equal("out", Run.Evaluate(data, "document.exitFullscreen().then(() => 'out')"));
                    Run.WaitFor(() => !Run.Window("Chorus - #general").Contains("Width: 1280\n  Height: 1024"));
                } finally {
                    chorus.Kill();
                    server.Kill();
                    Process.Start("pkill", "-f " + data).WaitForExit();   // the browser the kill left behind
                }
            }
        }
    }
}
