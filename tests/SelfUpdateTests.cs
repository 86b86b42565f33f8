/*
 * Tests the launcher's self-update end to end. A copy of the built launcher runs from a temporary
 * app folder whose launcher.json points at a Stand that publishes a newer launcher. The old
 * process must exit with SelfUpdateStarted. The exe must then be replaced, and the restarted
 * launcher must patch the client beside it. Processes are found through /proc, and every launcher
 * tied to the test folder is killed afterwards.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace GallaLia.Launcher.Tests
{
    public class SelfUpdateTests
    {
        [Fact]
        public void UpdateReplacesTheLauncherWhichRestartsWithTheLauncherJsonBesideIt()
        {
            string update = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "update", "MT2Launcher.exe");
            // "--launcher" publishes that file as the newer launcher.
            using (var s = new Stand("--launcher", update))
            {
                string app = Path.Combine(s.Dir, "app"), exe = Path.Combine(app, "MT2Launcher.exe");
                Directory.CreateDirectory(app);
                File.Copy(Stand.Exe, exe);
                File.Copy(Path.Combine(s.Cdn, "launcher.json"), Path.Combine(app, "launcher.json"));
                var psi = new ProcessStartInfo(exe) { UseShellExecute = false };
                psi.EnvironmentVariables["TMPDIR"] = s.Dir;   // the download lands in the test's folder
                try
                {
                    using (var old = Process.Start(psi))
                    {
                        Assert.True(old.WaitForExit(60000));
                        Assert.Equal((int)PatchResult.SelfUpdateStarted, old.ExitCode);
                    }
                    // The restarted launcher, started with no options, patches the client beside it.
                    string game = Path.Combine(app, "client", "game.exe");
                    // Polls up to 300 × 100 ms, about 30 s, for the restarted launcher's patch to
                    // create game.exe.
                    for (int i = 0; i < 300 && !File.Exists(game); i++) Thread.Sleep(100);
                    Assert.Equal(File.ReadAllBytes(update), File.ReadAllBytes(exe));
                    Assert.True(File.Exists(game));
                    // Some running launcher with this exe on its command line has no --replace
                    // option, so it is the restarted one.
                    Assert.Contains(Launchers(exe), cmd => !cmd.Contains("--replace"));
                }
                finally
                {
                    // The first field of each entry is the pid. Processes that already exited are
                    // ignored.
                    foreach (string pid in Launchers(s.Dir).Select(cmd => cmd.Split(' ')[0]))
                        try { Process.GetProcessById(int.Parse(pid)).Kill(); } catch (Exception) { }
                }
            }
        }

        /// <summary>"pid command line" of each running launcher whose command line holds text.</summary>
        private static string[] Launchers(string text)
        {
            // /proc/<pid>/cmdline separates arguments with NUL bytes, which become spaces. A
            // process that vanishes mid-read gives "", which the filter then drops.
            return Directory.GetDirectories("/proc").Select(Path.GetFileName).Where(n => n.All(char.IsDigit))
                .Select(n => { try { return n + " " + File.ReadAllText("/proc/" + n + "/cmdline").Replace('\0', ' '); } catch (IOException) { return ""; } })
                .Where(cmd => cmd.Contains(text) && cmd.Contains("MT2Launcher")).ToArray();
        }
    }
}
