using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace RalteVio.Launcher.Tests
{
    /// <summary>
    /// A temporary folder with a release tree published by stubs/updateserver.py, that server on a
    /// free port and a game folder; the launcher runs in-process (Updater) or as a child process.
    /// </summary>
    public sealed class Env : IDisposable
    {
        public static readonly string Bin = Path.GetDirectoryName(new Uri(typeof(Env).Assembly.CodeBase).LocalPath);
        public static readonly string Repo = FindRepo();
        public readonly string Root = Path.Combine(Path.GetTempPath(), "raltevio-test-" + Guid.NewGuid().ToString("N"));
        public string Tree { get { return Path.Combine(Root, "tree"); } }
        public string GameDir { get { return Path.Combine(Root, "game"); } }
        public int Port;
        public string LatestUrl { get { return "http://127.0.0.1:" + Port + "/latest.json"; } }
        private Process server;
        private Thread serverLog;
        /// <summary>The server's request log (http.server writes one line per request to stderr).</summary>
        public readonly StringBuilder Requests = new StringBuilder();

        public Env()
        {
            Directory.CreateDirectory(Root);
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }

        private static string FindRepo()
        {
            string dir = Bin;
            while (!File.Exists(Path.Combine(dir, "stubs", "updateserver.py"))) dir = Path.GetDirectoryName(dir);
            return dir;
        }

        /// <summary>Publishes the game stand-in plus files (path → text) as version into Tree.</summary>
        public void Publish(string version, IDictionary<string, string> files, params string[] options)
        {
            string src = Path.Combine(Root, "src-" + version);
            Directory.CreateDirectory(src);
            File.Copy(Path.Combine(Bin, "game", "RalteVio.exe"), Path.Combine(src, "RalteVio.exe"), true);
            foreach (KeyValuePair<string, string> f in files)
            {
                string path = Path.Combine(src, f.Key);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, f.Value);
            }
            Python(false, new[] { "publish", src, version, Tree }.Concat(options).ToArray()).WaitForExit();
        }

        public void Serve(params string[] options)
        {
            server = Python(true, new[] { "serve", Tree, Port.ToString() }.Concat(options).ToArray());
            serverLog = Pump(server.StandardError, Requests);
            server.StandardOutput.ReadLine();   // "serving …": the port is open
        }

        public void StopServer()
        {
            if (server == null) return;
            server.Kill();
            server.WaitForExit();
            serverLog.Join();
            server = null;
        }

        private static Process Python(bool keep, string[] args)
        {
            ProcessStartInfo psi = new ProcessStartInfo("python3", ProcessUtil.Quote(new[] { Path.Combine(Repo, "stubs", "updateserver.py") }.Concat(args).ToList()))
            { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = keep };
            Process p = Process.Start(psi);
            if (!keep) p.StandardOutput.ReadToEnd();
            return p;
        }

        /// <summary>The options a user gives, with this folder's game dir and server added.</summary>
        public string[] Args(params string[] extra)
        {
            return new[] { "--game-dir", GameDir, "--latest-url", LatestUrl, "--api-url", "http://127.0.0.1:" + Port + "/v1/version" }.Concat(extra).ToArray();
        }

        /// <summary>One update run as the program joins it: LaunchArgs → UpdateOptions → Updater.</summary>
        public UpdateResult Update(params string[] extra)
        {
            return new Updater(LaunchArgs.Parse(Args(extra)).ToOptions(Path.Combine(Bin, "RalteVioLauncher.exe")), new NoUi()).Run();
        }

        /// <summary>A launcher exe as a child process: exit code and stdout.</summary>
        public static KeyValuePair<int, string> LaunchExe(string exe, params string[] args)
        {
            ProcessStartInfo psi = new ProcessStartInfo("mono", ProcessUtil.Quote(new[] { exe }.Concat(args).ToList()))
            { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            using (Process p = Process.Start(psi))
            {
                // A game started with --then-play inherits stdout and keeps it open, so after the
                // launcher has exited the output is read until nothing more comes for 200 ms.
                StringBuilder output = new StringBuilder();
                Thread reader = Pump(p.StandardOutput, output);
                Pump(p.StandardError, new StringBuilder());
                p.WaitForExit();
                for (int seen = -1; reader.IsAlive && seen != output.Length; Thread.Sleep(200)) lock (output) seen = output.Length;
                lock (output) return new KeyValuePair<int, string>(p.ExitCode, output.ToString());
            }
        }

        /// <summary>Reads lines into a buffer on a thread of its own, so a busy thread pool cannot delay it.</summary>
        private static Thread Pump(TextReader from, StringBuilder into)
        {
            Thread t = new Thread(delegate()
            {
                string line;
                while ((line = from.ReadLine()) != null) lock (into) into.AppendLine(line);
            });
            t.IsBackground = true;
            t.Start();
            return t;
        }

        public static KeyValuePair<int, string> Launch(params string[] args)
        {
            return LaunchExe(Path.Combine(Bin, "RalteVioLauncher.exe"), args);
        }

        public string Game(string relative)
        {
            return Path.Combine(GameDir, relative);
        }

        public void Dispose()
        {
            StopServer();
            try { Directory.Delete(Root, true); } catch (Exception) { }
        }

        public sealed class NoUi : IUpdateUi
        {
            public void Status(string text) { }
            public void Detail(string text) { }
            public void Progress(double fraction) { }
            public void Busy(bool critical) { }
            public void Transfer(long done, long total, double bytesPerSecond, double secondsLeft) { }
        }
    }
}
