using System;
using System.Windows.Forms;

namespace Chorus {
    static class Program {
        [STAThread]
        static void Main(string[] args) {
            string server = null, smokeFile = null;
            bool background = false;
            for (int i = 0; i < args.Length; i++) {
                if (args[i] == "--server" && i + 1 < args.Length) server = args[++i];
                else if (args[i] == "--smoke" && i + 1 < args.Length) smokeFile = args[++i];
                else if (args[i] == "--background") background = true;   // the launch-at-login start
            }
            // The login start passes no --server, so it uses the last one given. MainForm.IsOurs
            // appends "/", so the server never ends with one.
            server = (server ?? Config.Get("server", "http://localhost:8080")).TrimEnd('/');
            Config.Set("server", server);
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm(server, smokeFile, background));
        }
    }
}
