// Stand-in for the Chorus server: the web app's page with its bridge side, an avatar picture and
// the Windows update feed. `ChorusServer.exe --port N [--releases DIR]`.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;

namespace ChorusServer {
    static class Server {
        static void Main(string[] args) {
            string port = "8080", releases = null;
            for (int i = 0; i + 1 < args.Length; i++) {
                if (args[i] == "--port") port = args[++i];
                else if (args[i] == "--releases") releases = args[++i];
            }
            byte[] page;
            using (Stream s = typeof(Server).Assembly.GetManifestResourceStream("index.html"))
            using (var copy = new MemoryStream()) {
                s.CopyTo(copy);
                page = copy.ToArray();
            }
            byte[] avatar = Avatar();
            var http = new HttpListener();
            http.Prefixes.Add("http://localhost:" + port + "/");
            http.Prefixes.Add("http://127.0.0.1:" + port + "/");
            http.Start();
            Console.WriteLine("Chorus server on http://localhost:" + port);
            while (true) {
                HttpListenerContext c = http.GetContext();
                string path = c.Request.Url.AbsolutePath;
                // The releases folder is read only for the feed, so a new file counts at once.
                FileInfo latest = path.StartsWith("/download/windows/") ? Latest(releases) : null;
                try {
                    if (path == "/") Reply(c, "text/html; charset=utf-8", page);
                    else if (path == "/icons/icon-192.png") Reply(c, "image/png", avatar);
                    else if (path == "/download/windows/latest.json" && latest != null)
                        Reply(c, "application/json", Encoding.UTF8.GetBytes(
                            "{\"version\":\"" + VersionOf(latest) + "\",\"notes\":\"Chorus " + VersionOf(latest)
                            + " for Windows.\",\"url\":\"/download/windows/" + latest.Name + "\"}"));
                    else if (latest != null && path == "/download/windows/" + latest.Name)
                        Reply(c, "application/octet-stream", File.ReadAllBytes(latest.FullName));
                    else {
                        c.Response.StatusCode = 404;
                        c.Response.Close();
                    }
                } catch (HttpListenerException) { }   // the client went away
            }
        }

        static void Reply(HttpListenerContext c, string type, byte[] body) {
            c.Response.ContentType = type;
            c.Response.ContentLength64 = body.Length;
            c.Response.OutputStream.Write(body, 0, body.Length);
            c.Response.Close();
        }

        // The version in "ChorusSetup-<version>.exe", or null.
        static Version VersionOf(FileInfo f) {
            Version v;
            return System.Version.TryParse(f.Name.Substring(12, f.Name.Length - 16), out v) ? v : null;
        }

        // The newest ChorusSetup-<version>.exe in the releases folder, or null.
        static FileInfo Latest(string releases) {
            if (releases == null || !Directory.Exists(releases)) return null;
            return new DirectoryInfo(releases).GetFiles("ChorusSetup-*.exe")
                .Where(f => VersionOf(f) != null).OrderByDescending(VersionOf).FirstOrDefault();
        }

        // A face for the avatar: a coloured disc with a smile.
        static byte[] Avatar() {
            using (var bmp = new Bitmap(192, 192))
            using (var png = new MemoryStream()) {
                using (Graphics g = Graphics.FromImage(bmp)) {
                    g.Clear(Color.FromArgb(35, 165, 90));
                    g.FillEllipse(Brushes.White, 60, 56, 20, 20);
                    g.FillEllipse(Brushes.White, 112, 56, 20, 20);
                    using (var smile = new Pen(Color.White, 10))
                        g.DrawArc(smile, 52, 60, 88, 80, 20, 140);
                }
                bmp.Save(png, ImageFormat.Png);
                return png.ToArray();
            }
        }
    }
}
