/*
 * Runs the built launcher offscreen against a Stand, with a config and a client folder. One test
 * saves a PNG when the pass ends. The other starts the game automatically and reads what the game
 * wrote to started.txt.
 */
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace GallaLia.Launcher.Tests
{
    public class WindowTests
    {
        [Fact]
        public void DoneSnapGivesExitCodeAndPng()
        {
            using (var s = new Stand())
            {
                string png = Path.Combine(s.Dir, "done.png");
                Assert.Equal((int)PatchResult.Patched, Stand.Launcher("--config " + Path.Combine(s.Cdn, "launcher.json") +
                                                                      " --dir " + s.Client + " --offscreen --done-snap " + png));
                // 0x89 followed by "PNG" opens every PNG file.
                Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, File.ReadAllBytes(png).Take(4));
            }
        }

        [Fact]
        public void AutoPlayStartsClientWithArgsAndToken()
        {
            // The quotes keep "-lang de" as a single value for the publish script.
            using (var s = new Stand("--exe-args", "\"-lang de\""))
            {
                Assert.Equal((int)PatchResult.Patched, Stand.Launcher("--config " + Path.Combine(s.Cdn, "launcher.json") +
                                                                      " --dir " + s.Client + " --offscreen --auto-play"));
                string started = Path.Combine(s.Client, "started.txt");
                for (int i = 0; i < 100 && !File.Exists(started); i++) Thread.Sleep(100);
                string[] lines = File.ReadAllLines(started);
                // started.txt holds the working folder, which is the client, then each argument,
                // so the token follows "-lang" and "de".
                Assert.Equal(new[] { s.Client, "-lang", "de" }, lines.Take(3));
                Assert.Matches("^[0-9a-f]{32}$", lines[3]);
            }
        }
    }
}
