using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

// The tests share the X display, the data folder variable and the registry: one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Chorus.Tests {
    static class Run {
        // A new, empty data folder for this process: AppInfo.DataDir follows XDG_DATA_HOME under Mono.
        public static string FreshData() {
            string dir = Path.Combine(Path.GetTempPath(), "chorus-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", dir);
            return dir;
        }

        public static int FreePort() {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        // A program beside the tests, run by Mono with the given data folder.
        public static Process Start(string exe, string args, string data) {
            var start = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, exe)
                                                     + "\" " + args) { UseShellExecute = false };
            start.EnvironmentVariables["XDG_DATA_HOME"] = data;
            return Process.Start(start);
        }

        // The stand-in server, once it answers.
        public static Process Server(int port, string releases) {
            Process server = Start("ChorusServer.exe", "--port " + port + " --releases \"" + releases + "\"", Path.GetTempPath());
            for (int i = 0; i < 100; i++) {
                try {
                    using (var web = new WebClient()) web.DownloadString("http://localhost:" + port + "/");
                    return server;
                } catch (WebException) {
                    Thread.Sleep(100);
                }
            }
            server.Kill();
            throw new TimeoutException("the stand-in server did not start");
        }
    }
}
