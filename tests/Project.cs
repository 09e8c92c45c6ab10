using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace ProjectRename.Tests {
    // a project folder named "app" in a temp dir, with the built program beside its config.nge, as a user sets it up
    class Project {
        /// <summary>
        /// each Project gets its own temp folder, so sibling outputs like app-export and out stay
        /// inside it
        /// </summary>
        public readonly string Root = Path.Combine(Directory.CreateTempSubdirectory("nge").FullName, "app");
        public string Export => Root + "-export";

        public Project(params string[] pathsAndTexts) {
            Directory.CreateDirectory(Root);
            // the program runs from the project folder, so its files sit there and Run has to
            // ignore them
            foreach (var f in new[] { "ng-exporter.dll", "ng-exporter.runtimeconfig.json", "ng-exporter.deps.json" }) {
                File.Copy(Path.Combine(AppContext.BaseDirectory, f), Path.Combine(Root, f));
            }
            // texts come in path, content pairs
            for (int i = 0; i < pathsAndTexts.Length; i += 2) {
                Write(pathsAndTexts[i], pathsAndTexts[i + 1]);
            }
        }

        public void Write(string path, string text) {
            path = Path.Combine(Root, path);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
        }

        public string Read(string path) => File.ReadAllText(Path.Combine(Export, path));

        // writes config.nge (ignoring the program's own files) unless config is null, runs the program there with stubs/ first on PATH, and returns what it printed
        public string Run(string config) {
            if (config != null) {
                Write("config.nge", "ignore: ng-exporter.\n" + config);
            }
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            // walks up from the test output folder to the one holding stubs
            while (!Directory.Exists(Path.Combine(dir.FullName, "stubs"))) {
                dir = dir.Parent;
            }
            var start = new ProcessStartInfo("dotnet", "ng-exporter.dll") { WorkingDirectory = Root, RedirectStandardOutput = true };
            start.Environment["PATH"] = Path.Combine(dir.FullName, "stubs") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH");
            using var p = Process.Start(start);
            // output is read while waiting so a full pipe cannot stall the child; the run gets 60
            // s
            var output = p.StandardOutput.ReadToEndAsync();
            Assert.True(p.WaitForExit(60000));
            return output.Result;
        }

        // answers every GET on 127.0.0.1 with text; url is the server's address, ending in '/'
        public static HttpListener Serve(string text, out string url) {
            // port 0 lets the system pick a free port, which is released before HttpListener binds
            // it
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            url = "http://127.0.0.1:" + ((IPEndPoint)free.LocalEndpoint).Port + "/";
            free.Stop();
            var server = new HttpListener();
            server.Prefixes.Add(url);
            server.Start();
            Task.Run(() => {
                try {
                    while (true) {
                        // GetContext throws once the listener is disposed, ending the loop; that
                        // exception is swallowed
                        var c = server.GetContext();
                        c.Response.OutputStream.Write(Encoding.UTF8.GetBytes(text));
                        c.Response.Close();
                    }
                }
                catch (Exception) {
                }
            });
            return server;
        }
    }
}
