using System;
using System.IO;

namespace Chorus {
    static class AppInfo {
        // This build's version, as Chorus.csproj stamps it, for the update check, the user agent
        // and the update texts.
        public static readonly string Version = typeof(AppInfo).Assembly.GetName().Version.ToString(3);

        // The WebView profile, the settings, the games list and downloaded updates all live here.
        // Read on each use, so a run (or a test) that points XDG_DATA_HOME elsewhere under Mono
        // gets its own folder.
        public static string DataDir {
            get {
                string dir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Chorus");
                Directory.CreateDirectory(dir);
                return dir;
            }
        }
    }
}
