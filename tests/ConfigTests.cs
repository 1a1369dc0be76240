/*
 * Checks that Config reads every value back from settings.json in the data folder instead of
 * keeping it in memory, and that StartWithWindows adds and removes a Chorus value under the
 * current user's Run registry key.
 */
using System.Drawing;
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace Chorus.Tests {
    public class ConfigTests {
        [Fact]
        public void SettingsAreReadBackFromTheFile() {
            // Run.FreshData points XDG_DATA_HOME at a new, empty temporary folder, so settings
            // written by an earlier test cannot leak into this one.
            Run.FreshData();
            Config.Set("server", "http://localhost:9000");
            Config.Set("maximised", "1");
            Config.Bounds = new Rectangle(10, 20, 800, 600);
            Assert.Equal("http://localhost:9000", Config.Get("server", null));
            Assert.Equal("1", Config.Get("maximised", null));
            Assert.Equal(new Rectangle(10, 20, 800, 600), Config.Bounds);
            // Nothing is kept in memory: without the file the defaults come back.
            File.Delete(Path.Combine(AppInfo.DataDir, "settings.json"));
            Assert.Equal("none", Config.Get("server", "none"));
            Assert.Null(Config.Bounds);
        }

        [Fact]
        public void StartWithWindowsWritesAndRemovesTheRunValue() {
            const string run = @"Software\Microsoft\Windows\CurrentVersion\Run";
            Config.StartWithWindows = true;
            Assert.True(Config.StartWithWindows);
            // The value must be a quoted program path followed by --background, and the property
            // must read back as true from the registry.
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(run))
                Assert.Matches("^\".+\" --background$", (string)k.GetValue("Chorus"));
            Config.StartWithWindows = false;
            Assert.False(Config.StartWithWindows);
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(run))
                Assert.Null(k.GetValue("Chorus"));
        }
    }
}
