/*
 * Installs two copies of the built launcher in temporary folders and marks only one with
 * InstallInfo.Marker. That one is registered under a unique AppId. Running --uninstall from the
 * unmarked copy must keep both the registry entry and its folder, while running it from the marked
 * copy must remove both. The finally block removes the entry, restores AppId and deletes the
 * folders.
 */
using System;
using System.IO;
using System.Threading;
using Microsoft.Win32;
using Xunit;

namespace GallaLia.Launcher.Tests
{
    public class UninstallTests
    {
        [Fact]
        public void UninstallRemovesOnlyItsOwnEntryAndOnlyAMarkedFolder()
        {
            string root = Path.Combine(Path.GetTempPath(), "mt2test_" + Guid.NewGuid().ToString("N"));
            string dir = Path.Combine(root, "game"), other = Path.Combine(root, "other");
            // A unique AppId keeps this entry apart from any real install.
            InstallInfo.AppId = "GALLALIA_Test_" + Guid.NewGuid().ToString("N");
            string uninstall = "--uninstall --yes --app-id " + InstallInfo.AppId;
            try
            {
                foreach (string d in new[] { dir, other })
                {
                    Directory.CreateDirectory(d);
                    File.Copy(Stand.Exe, Path.Combine(d, InstallInfo.LauncherExe));
                }
                File.WriteAllText(Path.Combine(dir, InstallInfo.Marker), "");
                InstallInfo.Register(dir, Program.Version);
                Assert.Equal(dir, InstallInfo.Existing());

                // Another folder without the marker: the entry stays, and so does the folder.
                Assert.Equal(0, Stand.Launcher(uninstall, Path.Combine(other, InstallInfo.LauncherExe)));
                Assert.Equal(dir, InstallInfo.Existing());
                // Allows 3 s for any late removal before checking that the unmarked folder
                // remains.
                Thread.Sleep(3000);
                Assert.True(Directory.Exists(other));

                Assert.Equal(0, Stand.Launcher(uninstall, Path.Combine(dir, InstallInfo.LauncherExe)));
                Assert.Null(Registry.CurrentUser.OpenSubKey(InstallInfo.UninstallKey));
                // Waits up to 100 × 100 ms for the marked folder to disappear.
                for (int i = 0; i < 100 && Directory.Exists(dir); i++) Thread.Sleep(100);
                Assert.False(Directory.Exists(dir));
            }
            finally
            {
                // false means a missing key is not an error.
                Registry.CurrentUser.DeleteSubKeyTree(InstallInfo.UninstallKey, false);
                InstallInfo.AppId = InstallInfo.Name;
                if (Directory.Exists(root)) Directory.Delete(root, true);
            }
        }
    }
}
