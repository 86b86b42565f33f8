/*
 * Builds a throwaway update setup for the tests. The src folder gets a compiled game.exe from
 * stubs/GameClient.cs plus two data files. A free port is picked, and update_server.py publishes
 * src into cdn and then serves cdn. The constructor returns only once the server accepts
 * connections, and Dispose kills the server and deletes the whole folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace GallaLia.Launcher.Tests
{
    /// <summary>
    /// A temporary folder with a client (the game stand-in and two data files), published by
    /// stubs/update_server.py and served by it on a free port of 127.0.0.1.
    /// </summary>
    sealed class Stand : IDisposable
    {
        /// <summary>
        /// Walks up from the test output folder to the first folder that has a stubs folder.
        /// </summary>
        public static readonly string Root = FindRoot(AppDomain.CurrentDomain.BaseDirectory);
        public static readonly string Exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MT2Launcher.exe");
        /// <summary>
        /// A fresh Guid per instance keeps parallel or leftover folders apart.
        /// </summary>
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "mt2test_" + Guid.NewGuid().ToString("N"));
        public readonly int Port;
        private readonly Process server;
        private readonly StringBuilder log = new StringBuilder();

        public string Src { get { return Path.Combine(Dir, "src"); } }
        public string Cdn { get { return Path.Combine(Dir, "cdn"); } }
        public string Client { get { return Path.Combine(Dir, "client"); } }
        /// <summary>
        /// Loaded again on each access, so a new Publish shows up in the next Patcher.
        /// </summary>
        public LauncherConfig Config { get { return LauncherConfig.Load(Path.Combine(Cdn, "launcher.json")); } }
        /// <summary>
        /// Locked because the server's stderr lines arrive on another thread.
        /// </summary>
        public string Log { get { lock (log) return log.ToString(); } }

        public Stand(params string[] publish)
        {
            Directory.CreateDirectory(Path.Combine(Src, "data"));
            Run("mcs", "-out:" + Path.Combine(Src, "game.exe") + " " + Path.Combine(Root, "stubs", "GameClient.cs"));
            File.WriteAllText(Path.Combine(Src, "data", "a.txt"), "hallo");
            var big = new byte[300000];
            // Seed 1 gives the same 300000 bytes every run, large enough for a partial 100000-byte
            // .part file.
            new Random(1).NextBytes(big);
            File.WriteAllBytes(Path.Combine(Src, "data", "big.bin"), big);
            // Port 0 lets the system pick a free port. The listener is stopped again so the server
            // can bind it.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            Port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            Publish(publish);
            server = Process.Start(new ProcessStartInfo("python3", Server("serve " + Cdn))
            { UseShellExecute = false, RedirectStandardError = true });
            // The server's stderr holds its request lines, which tests search through Log.
            server.ErrorDataReceived += (o, e) => { lock (log) log.AppendLine(e.Data); };
            server.BeginErrorReadLine();
            // Retries every 100 ms. The attempt after i passes 100 rethrows, so it waits about 10
            // s at most.
            for (int i = 0; ; i++)
            {
                try { new TcpClient("127.0.0.1", Port).Close(); break; }
                catch (SocketException) { if (i > 100) throw; System.Threading.Thread.Sleep(100); }
            }
        }

        /// <summary>
        /// Extra options go after the src and cdn folders. Publish() with none republishes the
        /// plain setup.
        /// </summary>
        public void Publish(params string[] extra)
        {
            Run("python3", Server("publish " + Src + " " + Cdn + " " + string.Join(" ", extra)));
        }

        private string Server(string command)
        {
            return Path.Combine(Root, "stubs", "update_server.py") + " " + command + " --port " + Port;
        }

        /// <summary>Runs the built launcher, or a copy of it, with stubs/ first on PATH, and gives its exit code.</summary>
        public static int Launcher(string args, string exe = null)
        {
            var psi = new ProcessStartInfo(exe ?? Exe, args) { UseShellExecute = false };
            // Programs that the launcher starts by name are looked up in stubs before the rest of
            // PATH.
            psi.EnvironmentVariables["PATH"] = Path.Combine(Root, "stubs") + Path.PathSeparator + psi.EnvironmentVariables["PATH"];
            using (var p = Process.Start(psi))
            {
                // A launcher still running after 60 s is killed and the test fails with a timeout.
                if (!p.WaitForExit(60000)) { p.Kill(); throw new TimeoutException("launcher " + args); }
                return p.ExitCode;
            }
        }

        public static void Run(string file, string args)
        {
            using (var p = Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false }))
            {
                p.WaitForExit();
                // Any nonzero exit throws, naming the command that failed.
                if (p.ExitCode != 0) throw new Exception(file + " " + args + " gave " + p.ExitCode);
            }
        }

        private static string FindRoot(string d)
        {
            while (!Directory.Exists(Path.Combine(d, "stubs"))) d = Path.GetDirectoryName(d.TrimEnd(Path.DirectorySeparatorChar));
            return d;
        }

        public void Dispose()
        {
            // Kill throws InvalidOperationException if the server already exited.
            try { server.Kill(); } catch (InvalidOperationException) { }
            server.Dispose();
            Directory.Delete(Dir, true);
        }
    }
}
