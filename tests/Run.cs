using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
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
    
        public static void WaitFor(Func<bool> done) {
            for (int i = 0; ; i++) {
                try {
                    if (done()) return;
                } catch (Exception) when (i < 300) { }   // not up yet
                Assert.True(i < 300, "timed out");
                Thread.Sleep(100);
            }
        }

        // The X server's description of the top-level window with this title, or null.
        public static string Window(string title) {
            var info = new ProcessStartInfo("xwininfo", "-name \"" + title + "\"") {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true,
            };
            using (Process p = Process.Start(info)) {
                string text = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return p.ExitCode == 0 ? text : null;
            }
        }

        // Runs a script in the page of a running Chorus, through the DevTools port its browser
        // writes into the profile, as a user's click would (with a user gesture).
        public static object Evaluate(string data, string script) {
            string port = File.ReadAllLines(Path.Combine(data, "Chorus", "WebView", "DevToolsActivePort"))[0];
            var json = new JavaScriptSerializer();
            string page;
            using (var web = new WebClient())
                page = (string)json.Deserialize<List<Dictionary<string, object>>>(
                    web.DownloadString("http://127.0.0.1:" + port + "/json/list")).Find(t => (string)t["type"] == "page")["webSocketDebuggerUrl"];
            using (var socket = new ClientWebSocket()) {
                socket.ConnectAsync(new Uri(page), CancellationToken.None).Wait();
                byte[] call = Encoding.UTF8.GetBytes(json.Serialize(new {
                    id = 1, method = "Runtime.evaluate",
                    @params = new { expression = script, returnByValue = true, userGesture = true, awaitPromise = true },
                }));
                socket.SendAsync(new ArraySegment<byte>(call), WebSocketMessageType.Text, true, CancellationToken.None).Wait();
                var buffer = new byte[1 << 16];
                while (true) {
                    WebSocketReceiveResult got = socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None).Result;
                    var answer = json.Deserialize<Dictionary<string, object>>(
                        Encoding.UTF8.GetString(buffer, 0, got.Count));
                    object result;
                    if (answer.TryGetValue("result", out result))
                        return ((Dictionary<string, object>)
                                ((Dictionary<string, object>)result)["result"])["value"];
                }
            }
        }
    }
}
