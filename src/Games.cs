using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace Chorus {
    // Which running program is a game, and the user's list of programs that do or never count.
    static class Games {
        [StructLayout(LayoutKind.Sequential)]
        struct RECT { public int Left, Top, Right, Bottom; }
        delegate bool EnumWindowsProc(IntPtr hwnd, IntPtr lParam);
        [DllImport("user32.dll")]
        static extern bool EnumWindows(EnumWindowsProc proc, IntPtr lParam);
        [DllImport("user32.dll")]
        static extern bool IsWindowVisible(IntPtr hwnd);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        static extern int GetWindowTextW(IntPtr hwnd, StringBuilder text, int max);
        [DllImport("user32.dll")]
        static extern uint GetWindowThreadProcessId(IntPtr hwnd, out uint pid);
        [DllImport("user32.dll")]
        static extern bool GetWindowRect(IntPtr hwnd, out RECT rect);

        static string FilePath { get { return Path.Combine(AppInfo.DataDir, "games.json"); } }

        // Read from the file on each use, so the list is always what the next start will see.
        public static List<Game> Registered {
            get {
                try {
                    return new JavaScriptSerializer().Deserialize<List<Game>>(File.ReadAllText(FilePath));
                } catch (IOException) {   // no list yet
                    return new List<Game>();
                }
            }
        }

        static void Save(List<Game> list) {
            File.WriteAllText(FilePath, new JavaScriptSerializer().Serialize(list));
        }

        static Game Find(List<Game> list, string exe) {
            return list.FirstOrDefault(g => string.Equals(g.Exe, exe, StringComparison.OrdinalIgnoreCase));
        }

        // Adds exe, or replaces its entry; an empty name keeps the old one.
        public static void Add(string exe, string name, bool off) {
            if (string.IsNullOrEmpty(exe)) return;
            List<Game> list = Registered;
            Game old = Find(list, exe);
            if (old != null) list.Remove(old);
            list.Add(new Game {
                Exe = exe, Off = off,
                Name = string.IsNullOrEmpty(name) && old != null ? old.Name : name ?? "",
            });
            Save(list);
        }

        public static void Rename(string exe, string name) {
            List<Game> list = Registered;
            Game g = Find(list, exe);
            if (g == null) return;
            g.Name = name ?? "";
            Save(list);
        }

        public static void Remove(string exe) {
            List<Game> list = Registered;
            list.RemoveAll(g => string.Equals(g.Exe, exe, StringComparison.OrdinalIgnoreCase));
            Save(list);
        }

        // The running game, or null; running gets one row per program with a visible titled
        // window, Chorus itself left out.
        public static Game Detect(out List<RunningProgram> running) {
            List<Game> registered = Registered;
            var rows = new List<RunningProgram>();
            var byPid = new Dictionary<uint, RunningProgram>();
            RunningProgram fullscreen = null;
            int self = Process.GetCurrentProcess().Id;
            EnumWindows((hwnd, l) => {
                var title = new StringBuilder(256);
                uint pid;
                if (!IsWindowVisible(hwnd) || GetWindowTextW(hwnd, title, title.Capacity) == 0) return true;
                GetWindowThreadProcessId(hwnd, out pid);
                if (pid == self || pid == 0) return true;
                RunningProgram p;
                if (!byPid.TryGetValue(pid, out p)) {
                    string path;
                    try {
                        path = Process.GetProcessById((int)pid).MainModule.FileName;
                    } catch (Exception) {
                        return true;   // gone, or not ours to read
                    }
                    string description = FileVersionInfo.GetVersionInfo(path).FileDescription;
                    p = byPid[pid] = new RunningProgram {
                        Exe = Path.GetFileName(path), Title = title.ToString(),
                        Name = string.IsNullOrWhiteSpace(description)
                            ? Path.GetFileNameWithoutExtension(path) : description,
                    };
                    rows.Add(p);
                }
                Game known = Find(registered, p.Exe);
                RECT r;
                if (fullscreen == null && (known == null || !known.Off) && GetWindowRect(hwnd, out r)
                    && Screen.AllScreens.Any(s => Rectangle.FromLTRB(r.Left, r.Top, r.Right, r.Bottom)
                                                      .Contains(s.Bounds)))
                    fullscreen = p;
                return true;
            }, IntPtr.Zero);
            running = rows;
            // A registered program wins; failing that, a screen-filling one not switched off.
            RunningProgram found = rows.FirstOrDefault(p => Find(registered, p.Exe) is Game g && !g.Off)
                                   ?? fullscreen;
            if (found == null) return null;
            Game known = Find(registered, found.Exe);
            return new Game {
                Exe = found.Exe,
                Name = known != null && !string.IsNullOrEmpty(known.Name) ? known.Name : found.Name,
            };
        }
    }
}
