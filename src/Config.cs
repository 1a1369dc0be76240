using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Chorus {
    static class Config {
        const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

        static string FilePath { get { return Path.Combine(AppInfo.DataDir, "settings.json"); } }

        // The file is read on every call, so what a setting holds is always what is on disk.
        static Dictionary<string, string> Load() {
            try {
                return new JavaScriptSerializer().Deserialize<Dictionary<string, string>>(
                    File.ReadAllText(FilePath));
            } catch (IOException) {   // no settings yet
                return new Dictionary<string, string>();
            }
        }

        public static string Get(string key, string fallback) {
            string v;
            return Load().TryGetValue(key, out v) ? v : fallback;
        }

        public static void Set(string key, string value) {
            Dictionary<string, string> all = Load();
            all[key] = value;
            File.WriteAllText(FilePath, new JavaScriptSerializer().Serialize(all));
        }

        // The normal-window rectangle as "x,y,width,height".
        public static Rectangle? Bounds {
            get {
                string[] p = Get("bounds", "").Split(',');
                int x, y, w, h;
                if (p.Length == 4 && int.TryParse(p[0], out x) && int.TryParse(p[1], out y)
                    && int.TryParse(p[2], out w) && int.TryParse(p[3], out h))
                    return new Rectangle(x, y, w, h);
                return null;
            }
            set {
                Set("bounds", value.HasValue
                    ? value.Value.X + "," + value.Value.Y + "," + value.Value.Width + "," + value.Value.Height
                    : "");
            }
        }

        // The login start: HKCU Run "Chorus" = "<exe>" --background.
        public static bool StartWithWindows {
            get {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(RunKey))
                    return k != null && k.GetValue("Chorus") != null;
            }
            set {
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(RunKey)) {
                    if (value) k.SetValue("Chorus", "\"" + Application.ExecutablePath + "\" --background");
                    else k.DeleteValue("Chorus", false);
                }
            }
        }
    }
}
