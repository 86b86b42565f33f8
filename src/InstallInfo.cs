/*
 * Records the launcher's per-user installation in the current user's Uninstall registry entry,
 * manages its desktop and Start-menu shortcuts through a late-bound WScript.Shell object, and
 * undoes both on uninstall. Register writes InstallLocation, which Existing reads back and which
 * Uninstaller.Run compares against the running folder before it deletes the entry. AppId and
 * ShortcutDir are shared mutable statics: Run sets them from the command line before anything
 * reads UninstallKey or ShortcutPaths, so that order matters. Only when the marker file is present
 * does Run hand folder deletion to a separate cmd.exe process. User-facing text is picked by UI
 * language through T.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using Microsoft.Win32;
using System.Windows.Forms;

namespace GallaLia.Launcher {
    // Registrierung, Verknuepfungen und Reinigung des Launcher-Ordners.
    public static class InstallInfo {
        /// <summary>
        /// Name is also the default AppId, the folder name, the shortcut file name, the display
        /// name and the publisher.
        /// </summary>
        public const string Name = "GALLALIA";
        public const string LauncherExe = "MT2Launcher.exe";
        /// <summary>
        /// Run deletes the folder only when a file with this name exists in it.
        /// </summary>
        public const string Marker = ".mt2install";
        /// <summary>
        /// When set, for example by --shortcut-dir, this replaces the desktop and Programs folders
        /// in ShortcutPaths.
        /// </summary>
        public static string ShortcutDir;
        /// <summary>
        /// This is the registry subkey name. Register adds --app-id to the uninstall command only
        /// when AppId differs from Name, so the uninstaller reopens the same key.
        /// </summary>
        public static string AppId = Name;

        /// <summary>
        /// This is true for any German UI culture, such as de-DE or de-AT, because only the
        /// two-letter code is compared.
        /// </summary>
        public static bool German { get { return CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "de"; } }
        public static string T(string de, string en) { return German ? de : en; }

        public static string UninstallKey { get { return @"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + AppId; } }

        public static string DefaultDir {
            // For example, this gives %LOCALAPPDATA%\GALLALIA.
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Name); }
        }

        // Installierter Ordner mit unserer Registrierung, sonst null. Eine vorhandene .exe
        // genuegt NICHT als Herkunftsnachweis: Ausgewaehlt wird nur, was wirklich deinstalliert
        // werden kann.
        public static string Existing() {
            // Returns null when the key is absent, when InstallLocation is missing or not a
            // string, or when the launcher exe is gone.
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(UninstallKey)) {
                string loc = key == null ? null : key.GetValue("InstallLocation") as string;
                return loc != null && File.Exists(Path.Combine(loc, LauncherExe)) ? loc : null;
            }
        }

        // Desktop- und Startmenue-Verknuepfung des Nutzers.
        public static string[] ShortcutPaths() {
            // With ShortcutDir set to D:\x, this yields D:\x\GALLALIA.lnk and
            // D:\x\Startmenue\GALLALIA.lnk.
            if (!string.IsNullOrEmpty(ShortcutDir))
                return new string[] { Path.Combine(ShortcutDir, Name + ".lnk"), Path.Combine(Path.Combine(ShortcutDir, "Startmenue"), Name + ".lnk") };
            return new string[] {
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), Name + ".lnk"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), Name + ".lnk") };
        }

        // WScript.Shell spaet gebunden: kein COM-Interop noetig.
        private static object Shell() { return Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell")); }
        /// <summary>
        /// Reflection helper in which kind selects a method call, a property set or a property get
        /// on the COM object.
        /// </summary>
        private static object Call(object o, string name, BindingFlags kind, params object[] a) {
            return o.GetType().InvokeMember(name, kind, null, o, a);
        }

        public static void CreateShortcut(string lnk, string target, string description) {
            // The link's folder is created first, which matters for the Startmenue subfolder under
            // ShortcutDir.
            Directory.CreateDirectory(Path.GetDirectoryName(lnk));
            // The shortcut object is only built in memory here; nothing is written until Save.
            object sc = Call(Shell(), "CreateShortcut", BindingFlags.InvokeMethod, lnk);
            Call(sc, "TargetPath", BindingFlags.SetProperty, target);
            Call(sc, "WorkingDirectory", BindingFlags.SetProperty, Path.GetDirectoryName(target));
            Call(sc, "IconLocation", BindingFlags.SetProperty, target + ",0");
            Call(sc, "Description", BindingFlags.SetProperty, description);
            Call(sc, "Save", BindingFlags.InvokeMethod);
        }

        /// <summary>
        /// Reuses CreateShortcut to read an existing link without saving it. Any failure yields "",
        /// which never equals a launcher path in Run.
        /// </summary>
        public static string ShortcutTarget(string lnk) {
            try {
                object sc = Call(Shell(), "CreateShortcut", BindingFlags.InvokeMethod, lnk);
                return (string)Call(sc, "TargetPath", BindingFlags.GetProperty);
            } catch (Exception) { return ""; }
        }

        public static void Register(string dir, string version) {
            string exe = Path.Combine(dir, LauncherExe);
            // CreateSubKey opens an existing entry, so a reinstall overwrites the values in place.
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(UninstallKey)) {
                key.SetValue("DisplayName", Name);
                key.SetValue("DisplayIcon", exe + ",0");
                key.SetValue("DisplayVersion", version);
                key.SetValue("Publisher", Name);
                key.SetValue("InstallLocation", dir);
                // The exe path is quoted so that folders containing spaces still work.
                key.SetValue("UninstallString", "\"" + exe + "\" --uninstall" + (AppId != Name ? " --app-id " + AppId : ""));
                key.SetValue("URLInfoAbout", "https://gallalia.example/");
                key.SetValue("EstimatedSize", 2252800, RegistryValueKind.DWord);
                key.SetValue("NoModify", 1, RegistryValueKind.DWord);
                key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
                key.SetValue("InstallDate", DateTime.Now.ToString("yyyyMMdd"));
            }
        }
    }

    public static class Uninstaller {
        // Entfernt Verknuepfungen, den eigenen Eintrag und - bei vorhandenem
        // Installationsnachweis - den Ordner.
        public static int Run(string exeDir, string[] args) {
            // --yes needs no value, while --app-id and --shortcut-dir each consume the following
            // argument.
            bool yes = false;
            for (int i = 0; i < args.Length; i++) {
                if (args[i] == "--yes") yes = true;
                else if (args[i] == "--app-id") InstallInfo.AppId = args[++i];
                else if (args[i] == "--shortcut-dir") InstallInfo.ShortcutDir = args[++i];
            }
            string q = InstallInfo.T(
                "GALLALIA und alle Spieldateien in\n" + exeDir + "\nentfernen?",
                "Remove GALLALIA and all game files in\n" + exeDir + "?");
            // Returns 1 if the user declines. --yes skips both this dialog and the closing
            // message.
            if (!yes && MessageBox.Show(q, InstallInfo.Name, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return 1;

            // Nur Verknuepfungen entfernen, die auf unseren Launcher zeigen.
            string ours = Path.Combine(exeDir, InstallInfo.LauncherExe);
            // Targets are compared case-insensitively, and a failed delete is ignored so the rest
            // still runs.
            foreach (string lnk in InstallInfo.ShortcutPaths())
                if (File.Exists(lnk) && string.Equals(InstallInfo.ShortcutTarget(lnk), ours, StringComparison.OrdinalIgnoreCase)) {
                    try { File.Delete(lnk); } catch (Exception) { }
                }

            // Nur den EIGENEN Eintrag, und auch den nur, wenn er auf unseren Ordner zeigt.
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(InstallInfo.UninstallKey)) {
                string loc = key == null ? null : key.GetValue("InstallLocation") as string;
                // Both paths are normalised, so C:\G\ and C:\G count as equal.
                if (loc != null && string.Equals(Path.GetFullPath(loc).TrimEnd('\\'),
                                                 Path.GetFullPath(exeDir).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)) {
                    // The key is closed before its subtree is deleted. Passing false means a
                    // missing key does not throw.
                    key.Close();
                    Registry.CurrentUser.DeleteSubKeyTree(InstallInfo.UninstallKey, false);
                }
            }

            // A path containing " would break the quoting of the cmd line, and cmd would expand %,
            // so such folders are left for the user.
            if (File.Exists(Path.Combine(exeDir, InstallInfo.Marker)) && exeDir.IndexOfAny(new char[] { '"', '%' }) < 0) {
                // Cmd als Abloesung: warten, dann Ordner loeschen.
                string cleanup = "/c ping 127.0.0.1 -n 3 >nul & rmdir /s /q \"" + exeDir + "\"";
                // The ping adds a delay of about two seconds, letting this process exit before
                // rmdir removes its exe. Running from the temp directory keeps cmd from holding
                // the folder open.
                Process.Start(new ProcessStartInfo("cmd.exe", cleanup) { CreateNoWindow = true, UseShellExecute = false, WorkingDirectory = Path.GetTempPath() });
            } else if (!yes) {
                MessageBox.Show(InstallInfo.T(
                    "Verknüpfungen entfernt. Den Ordner bitte selbst löschen:\n" + exeDir,
                    "Shortcuts removed. Please delete the folder yourself:\n" + exeDir), InstallInfo.Name);
            }
            // Returns 0 even when the folder is left in place.
            return 0;
        }
    }
}
