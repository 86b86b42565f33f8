/*
 * Uninstalls the launcher after an optional confirmation prompt, returning 1 if the user declines
 * and 0 otherwise. It deletes only shortcuts whose target is the launcher exe in exeDir. It
 * removes the per-user uninstall key only when the recorded InstallLocation matches exeDir, and
 * deletes the folder only when it holds the .mt2install marker file.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;

namespace GallaLia.Launcher {
    public static class Uninstaller {
        public static int Run(string exeDir, string[] args) {
            bool silent = false;
            // Flags are applied to InstallInfo before any InstallInfo call below runs.
            for (int i = 0; i < args.Length; i++) {
                if (args[i] == "--yes") {
                    silent = true;
                } else if (args[i] == "--app-id") {
                    InstallInfo.AppId = args[++i];
                } else if (args[i] == "--shortcut-dir") {
                    InstallInfo.ShortcutDir = args[++i];
                }
            }

            string msg = InstallInfo.T(
                "GALLALIA und alle Spieldateien in\n" + exeDir + "\nentfernen?",
                "Remove GALLALIA and all game files in\n" + exeDir + "?");
            if (!silent && MessageBox.Show(msg, "GALLALIA", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) {
                return 1;
            }

            // Only remove shortcuts that really point at OUR exe.
            string ourExe = Path.Combine(exeDir, "MT2Launcher.exe");
            foreach (string lnk in InstallInfo.ShortcutPaths()) {
                if (File.Exists(lnk) && string.Equals(InstallInfo.ShortcutTarget(lnk), ourExe, StringComparison.OrdinalIgnoreCase)) {
                    try { File.Delete(lnk); } catch (Exception) { }
                }
            }

            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(InstallInfo.UninstallKey)) {
                string loc = key == null ? null : key.GetValue("InstallLocation") as string;
                // Both paths are normalized and stripped of trailing backslashes, so "C:\Games\X\"
                // and "C:\Games\x" compare equal.
                if (loc != null && string.Equals(Path.GetFullPath(loc).TrimEnd('\\'), Path.GetFullPath(exeDir).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)) {
                    // Releases the open handle before the subtree is deleted.
                    key.Close();
                    // Passing false means a missing key does not throw.
                    Registry.CurrentUser.DeleteSubKeyTree(InstallInfo.UninstallKey, false);
                }
            }

            if (File.Exists(Path.Combine(exeDir, ".mt2install"))) {
                // The ping waits about two seconds so this process can exit before rmdir removes
                // the folder containing the running exe.
                string cmdLine = "/c ping 127.0.0.1 -n 3 >nul & rmdir /s /q \"" + exeDir + "\"";
                ProcessStartInfo psi = new ProcessStartInfo("cmd.exe", cmdLine);
                psi.CreateNoWindow = true;
                psi.UseShellExecute = false;
                // Running from the temp folder keeps cmd.exe from holding exeDir as its current
                // directory during removal.
                psi.WorkingDirectory = Path.GetTempPath();
                Process.Start(psi);
            } else if (!silent) {
                MessageBox.Show(InstallInfo.T(
                    "Verknüpfungen entfernt. Den Ordner bitte selbst löschen:\n" + exeDir,
                    "Shortcuts removed. Please delete the folder yourself:\n" + exeDir), "GALLALIA");
            }
            return 0;
        }
    }
}
