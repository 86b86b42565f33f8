/*
 * Entry point that turns command-line switches into static flags, loads the config and resolves
 * the client directory. It then runs the main window under a named mutex derived from that
 * directory, so only one launcher works on a directory at a time. The --replace switch bypasses
 * all of this to finish a self-update that Patcher.Run started: the downloaded exe waits for the
 * old process, moves the old exe aside, copies itself into its place and starts it.
 */
using System;
using System.Windows.Forms;
using System.IO;
using System.Text;

namespace GallaLia.Launcher
{
    public static class Program
    {
        /// <summary>
        /// Sent in the User-Agent header and in the token request.
        /// </summary>
        public const string Version = "1.2.0";
        public static bool NoSelfUpdate;
        public static string SnapPath;
        public static int SnapAfter = 4000;
        public static bool SnapExit;
        public static bool AutoPlay;
        public static string DoneSnap;
        public static bool Offscreen;

        [STAThread]
        public static int Main(string[] args)
        {
            var baseDir = Path.GetDirectoryName(Application.ExecutablePath);
            string configPath = Path.Combine(baseDir, "launcher.json");
            string dirOverride = null;

            // Switches are read in order, and --replace and --uninstall return at once, so
            // anything after them is ignored. Value switches consume the next argument, and
            // unknown arguments are skipped.
            for (int i = 0; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "--replace":
                        // Interner Schritt des Selbst-Updates: Ziel neu kopieren, neu starten, ende.
                        return Replace(args[i + 1], int.Parse(args[i + 2]));
                    case "--uninstall":
                        return Uninstaller.Run(baseDir, args);
                    case "--config": configPath = args[++i]; break;
                    case "--dir": dirOverride = args[++i]; break;
                    case "--no-self-update": NoSelfUpdate = true; break;
                    case "--snap": SnapPath = args[++i]; break;
                    case "--snap-after": SnapAfter = int.Parse(args[++i]); break;
                    case "--snap-exit": SnapExit = true; break;
                    case "--auto-play": AutoPlay = true; break;
                    case "--offscreen": Offscreen = true; break;
                    case "--done-snap": DoneSnap = args[++i]; break;
                }
            }

            LauncherConfig cfg;
            try
            {
                cfg = LauncherConfig.Load(configPath);
            }
            catch (Exception ex)
            {
                MessageBox.Show("launcher.json ist fehlerhaft:\n" + ex.Message, "GALLALIA", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 1;
            }

            // --dir takes precedence; otherwise ClientDir is resolved against the launcher's
            // folder, and an empty value means that folder itself.
            string clientDir = dirOverride ?? (string.IsNullOrEmpty(cfg.ClientDir)
                ? baseDir
                : Path.GetFullPath(Path.Combine(baseDir, cfg.ClientDir)));

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // Ein Launcher pro Spielverzeichnis – ein zweiter Start patcht parallel
            // in dieselbe Datei = „Access denied“ beim CreateFile. Mutex statt Datei-
            // lock: gültig ab .NET 3.5, sauber über Prozessende/AbandonedMutex.
            string key;
            // Uses the SHA-1 hex of the lowercased full path, so differently cased spellings of
            // one directory share a lock, and long paths still give a fixed-length mutex name.
            using (var sha = System.Security.Cryptography.SHA1.Create())
                key = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(
                    Path.GetFullPath(clientDir).ToLowerInvariant()))).Replace("-", "");
            bool created;
            var mtx = new System.Threading.Mutex(true, "Local\\GALLALIA_Launcher_" + key, out created);
            try
            {
                if (!created)
                {
                    // Another instance holds the lock, so this waits up to 3 s for it to finish;
                    // an abandoned mutex, whose owner died, counts as acquired.
                    try { created = mtx.WaitOne(3000); }
                    catch (System.Threading.AbandonedMutexException) { created = true; }
                }
                if (!created)
                {
                    // Nur bei normalem Start stumm beenden – hängt DoneSnap/Offscreen dran, soll der
                    // vorbereitete Launcher fertig laufen (und sein Bild abliefern), kein Dialog.
                    if (DoneSnap == null && !Offscreen)
                        MessageBox.Show("GALLALIA läuft bereits.\nGALLALIA is already running.",
                                        "GALLALIA", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    // Exit code 4 signals that another launcher already serves this directory.
                    return 4;
                }
                Application.Run(new MainForm(cfg, clientDir));
                // Released only after the window closes. The process exit code then comes from
                // Environment.ExitCode, so code that runs during the form's lifetime can set it.
                mtx.ReleaseMutex();
            }
            finally { mtx.Dispose(); }
            return Environment.ExitCode;
        }

        /// <summary>
        /// Runs inside the freshly downloaded exe. An ArgumentException from GetProcessById means
        /// the old process has already exited, and the wait is capped at 15 s.
        /// </summary>
        private static int Replace(string target, int pid)
        {
            try { System.Diagnostics.Process.GetProcessById(pid).WaitForExit(15000); }
            catch (ArgumentException) { }
            string src = Application.ExecutablePath;
            // Eine exe die vom eigenen Prozess ausgeführt wird lässt sich verschieben, aber nicht
            // überschreiben: erst auf die .old-Seite ziehen, dann die neue an die Stelle legen.
            for (int attempt = 0; attempt < 20; attempt++)
            {
                // Up to 20 tries 500 ms apart, about 10 s in all, to ride out a target that is
                // still locked just after the old process exits.
                try
                {
                    string side = target + ".old";
                    if (File.Exists(side)) File.Delete(side);
                    File.Move(target, side);
                    File.Copy(src, target);
                    try { File.Delete(side); } catch { }
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(target)
                    { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(target) });
                    return 0;
                }
                catch (Exception)
                {
                    // If the move succeeded but the copy failed, the old exe is moved back before
                    // the next try, so the target path is not left empty.
                    if (!File.Exists(target) && File.Exists(target + ".old"))
                        File.Move(target + ".old", target);   // besser zurück als gar keine
                    System.Threading.Thread.Sleep(500);
                }
            }
            // Every try failed; returning 1 leaves the original launcher in place when the
            // move-back above succeeded.
            MessageBox.Show("Launcher-Update konnte nicht eingespielt werden. " +
                            "Bitte den Launcher neu starten.", "GALLALIA");
            return 1;
        }
    }
}
