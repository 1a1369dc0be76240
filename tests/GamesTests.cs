/*
 * Exercises Games: the registered list, which is kept in a file, and Detect, which picks the
 * running program that counts as a game. The detection test starts xclock windows on the X display
 * and polls Detect until xclock appears among the running programs. A 1280x1024 window at the
 * origin, which the test treats as filling the screen, counts unless it is registered as off. A
 * 100x100 window counts only once it is registered.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Xunit;

namespace Chorus.Tests {
    public class GamesTests {
        [Fact]
        public void ListChangesAreKeptInTheFile() {
            Run.FreshData();
            Games.Add("Game.exe", "Game", off: false);
            Games.Add("tool.exe", "Tool", off: true);
            Games.Rename("game.exe", "The Game");     // exe compared ignoring case
            Games.Add("TOOL.EXE", "", off: false);    // an empty name keeps the old one
            Games.Add("gone.exe", "Gone", off: false);
            Games.Remove("gone.exe");
            // Each line reads "Exe Name Off". Adding TOOL.EXE replaced the exe's spelling and
            // cleared Off but kept the name Tool, and gone.exe no longer appears.
            Assert.Equal(new[] { "Game.exe The Game False", "TOOL.EXE Tool False" },
                         Games.Registered.Select(g => g.Exe + " " + g.Name + " " + g.Off).OrderBy(s => s));
        }

        // Detect once xclock's window is up.
        static Game DetectWith(out List<RunningProgram> running) {
            // Polls up to 51 times, 100 ms apart, which is about five seconds. If xclock never
            // appears it returns the last result anyway, so the asserts that follow report the
            // failure.
            for (int i = 0; ; i++) {
                Game g = Games.Detect(out running);
                if (running.Any(r => r.Exe == "xclock") || i == 50) return g;
                Thread.Sleep(100);
            }
        }

        [Fact]
        public void ScreenFillingOrRegisteredProgramsCountUnlessOff() {
            Run.FreshData();
            List<RunningProgram> running;
            using (Process full = Process.Start("xclock", "-geometry 1280x1024+0+0")) {
                try {
                    Game g = DetectWith(out running);
                    Assert.Equal("xclock", g.Exe);
                    Assert.Equal("xclock", g.Name);
                    Assert.Equal("xclock", running.Single(r => r.Exe == "xclock").Title);
                    // Registering the exe as off, with an empty name, makes Detect ignore the
                    // screen-filling window.
                    Games.Add("xclock", "", off: true);
                    Assert.Null(DetectWith(out running));
                } finally {
                    // Waiting for the exit makes sure the full-size window is gone before the
                    // small one starts, so Detect cannot still see it.
                    full.Kill();
                    full.WaitForExit();
                }
            }
            // Removing the entry lets the small window be judged without the off flag.
            Games.Remove("xclock");
            using (Process small = Process.Start("xclock", "-geometry 100x100+0+0")) {
                try {
                    // The small window is listed among the running programs but is not chosen,
                    // because it neither fills the screen nor is registered.
                    Assert.Null(DetectWith(out running));
                    Assert.Contains(running, r => r.Exe == "xclock");
                    Games.Add("xclock", "Clock", off: false);
                    Assert.Equal("Clock", DetectWith(out running).Name);
                } finally {
                    small.Kill();
                }
            }
        }
    }
}
