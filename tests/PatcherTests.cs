/*
 * Runs Patcher.Run in-process against a Stand's published and served update. Each test then checks
 * the returned PatchResult, the files left in the client folder and the German text of
 * Patcher.Error. Some steps change the published files on disk in between, so the next run meets a
 * changed server.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace GallaLia.Launcher.Tests
{
    public class PatcherTests
    {
        [Fact]
        public void PassDownloadsVerifiesAndDeletes_ThenIsUpToDate()
        {
            // Published with a delete entry for old.txt, which the pass must remove from the
            // client.
            using (var s = new Stand("--delete", "old.txt"))
            {
                Directory.CreateDirectory(s.Client);
                File.WriteAllText(Path.Combine(s.Client, "old.txt"), "alt");
                // The first pass downloads everything. The second, on the same folder, must find
                // nothing to do.
                Assert.Equal(PatchResult.Patched, new Patcher(s.Config, s.Client).Run());
                Assert.Equal(File.ReadAllBytes(Path.Combine(s.Src, "data", "big.bin")),
                             File.ReadAllBytes(Path.Combine(s.Client, "data", "big.bin")));
                Assert.False(File.Exists(Path.Combine(s.Client, "old.txt")));
                Assert.Equal(PatchResult.UpToDate, new Patcher(s.Config, s.Client).Run());
            }
        }

        [Fact]
        public void BadOrMissingSignatureAndUnsafePathFail()
        {
            // "../x" points outside the client folder. The pass fails and the error names the
            // path.
            using (var s = new Stand("--delete", "../x"))
            {
                var p = new Patcher(s.Config, s.Client);
                Assert.Equal(PatchResult.Failed, p.Run());
                Assert.Contains("unzulaessiger Pfad ../x", p.Error);

                // Republished without the bad entry, then the version inside manifest.json is
                // edited so its signature no longer matches.
                s.Publish();
                string manifest = Path.Combine(s.Cdn, "manifest.json");
                File.WriteAllText(manifest, File.ReadAllText(manifest).Replace("\"version\": \"1\"", "\"version\": \"2\""));
                p = new Patcher(s.Config, s.Client);
                Assert.Equal(PatchResult.Failed, p.Run());
                Assert.Contains("Signatur ungültig", p.Error);

                // With manifest.json.sig gone the manifest has no signature at all.
                File.Delete(manifest + ".sig");
                p = new Patcher(s.Config, s.Client);
                Assert.Equal(PatchResult.Failed, p.Run());
                Assert.Contains("ohne Signatur", p.Error);
                // None of the three failed passes created the data folder, so none of them wrote
                // any files.
                Assert.False(Directory.Exists(Path.Combine(s.Client, "data")));
            }
        }

        [Fact]
        public void PartResumesAndWrongHashIsRefused()
        {
            using (var s = new Stand())
            {
                byte[] big = File.ReadAllBytes(Path.Combine(s.Src, "data", "big.bin"));
                string target = Path.Combine(s.Client, "data", "big.bin");
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                // The first 100000 of the 300000 bytes are left as a .part file for the pass to
                // continue.
                File.WriteAllBytes(target + ".part", big.Take(100000).ToArray());
                Assert.Equal(PatchResult.Patched, new Patcher(s.Config, s.Client).Run());
                Assert.Equal(big, File.ReadAllBytes(target));
                // The server log must show a 206 reply to an objects request, which a resumed
                // range request produces.
                Assert.Matches(new Regex("GET /objects/\\w\\w/\\w+ HTTP/1.\\d\" 206"), s.Log);

                // The server's object no longer matches the manifest: every attempt is refused.
                File.Delete(Path.Combine(s.Client, "data", "a.txt"));
                // a.txt holds "hallo", 5 bytes. Each 5-byte object becomes "HALLO", so the length
                // is the same but the checksum differs.
                foreach (string o in Directory.GetFiles(Path.Combine(s.Cdn, "objects"), "*", SearchOption.AllDirectories))
                    if (new FileInfo(o).Length == 5) File.WriteAllText(o, "HALLO");
                var p = new Patcher(s.Config, s.Client);
                Assert.Equal(PatchResult.Failed, p.Run());
                Assert.Contains("Download fehlgeschlagen: data/a.txt (Prüfsumme falsch", p.Error.Replace('\\', '/'));
                // The refused download is not left under its final name.
                Assert.False(File.Exists(Path.Combine(s.Client, "data", "a.txt")));
            }
        }
    }
}
