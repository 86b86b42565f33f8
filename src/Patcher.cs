/*
 * Brings a local client directory in line with a remote manifest. Run fetches the manifest and
 * optionally RSA-verifies it, may hand off to a newer launcher executable, hashes local files,
 * downloads the mismatching ones as content-addressed objects, and finally removes the listed
 * obsolete files. Local hashes are memoized in cache.json, keyed by file size and write time, so a
 * repeat run skips rehashing unchanged files. Status and Progress are caller-set callbacks, and
 * Run must set Current before Download can build object URLs. Failures inside Run end up in Error
 * with a Failed result instead of being thrown.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Cache;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace GallaLia.Launcher
{
    public sealed class Patcher
    {
        /// <summary>
        /// Total tries per download: one first try plus five retries, which is why the retry status
        /// shows attempt/(Attempts-1).
        /// </summary>
        public const int Attempts = 6;

        /// <summary>
        /// Both callbacks default to no-op delegates, so the patcher can run with no UI attached.
        /// </summary>
        public Action<string> Status = delegate { };
        public Action<double, string> Progress = delegate { };
        public string Error = "";
        public Manifest Current;

        private readonly LauncherConfig cfg;
        private readonly string dir;
        private readonly string stateDir;
        /// <summary>
        /// Maps a manifest-relative path to an object with k, the "length:ticks" key, and h, the
        /// hash; it stays null until LoadCache runs inside Run.
        /// </summary>
        private Dictionary<string, object> cache;

        public Patcher(LauncherConfig cfg, string clientDir)
        {
            this.cfg = cfg;
            dir = clientDir;
            // Launcher state such as the hash cache lives in a subfolder of the client directory
            // itself, so each client directory has its own cache.
            stateDir = Path.Combine(dir, ".mt2launcher");
            SetTls();
        }

        /// <summary>
        /// First makes TLS 1.2 the process-wide protocol, then tries to add TLS 1.3. Each step is
        /// wrapped separately, so a runtime that rejects 1.3 still keeps 1.2.
        /// </summary>
        private static void SetTls()
        {
            try { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12; } catch { }
            try
            {
                // TLS 1.3 zusätzlich erlauben, falls das Framework es kennt
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls13;
            }
            catch { }
        }

        /// <summary>
        /// Loads the whole resource into memory. The no-cache header asks intermediaries for a
        /// fresh copy, so a newly published manifest is seen; network errors propagate to the
        /// caller.
        /// </summary>
        private static byte[] Fetch(string url)
        {
            using (var wc = new WebClient())
            {
                wc.Headers[HttpRequestHeader.UserAgent] = "GALLALIA-Launcher/" + Program.Version;
                wc.Headers[HttpRequestHeader.CacheControl] = "no-cache";
                return wc.DownloadData(url);
            }
        }

        /// <summary>
        /// Uses URI resolution, so a relative part replaces the last segment of the base. For
        /// example, base .../windows/manifest.json plus objects/ab/ab12... gives
        /// .../windows/objects/ab/ab12....
        /// </summary>
        private static string Combine(string baseUrl, string rel)
        {
            return new Uri(new Uri(baseUrl), rel).ToString();
        }

        /// <summary>
        /// Expects a JSON array of objects and skips non-object entries. A non-array top level
        /// throws from AsList, and fetch errors propagate; both are left to the caller.
        /// </summary>
        public static List<NewsItem> LoadNews(string url)
        {
            var list = new List<NewsItem>();
            if (string.IsNullOrEmpty(url)) return list;
            var arr = new JavaScriptSerializer().DeserializeObject(Encoding.UTF8.GetString(Fetch(url)));
            foreach (var o in AsList(arr))
            {
                var d = o as Dictionary<string, object>;
                if (d == null) continue;
                list.Add(new NewsItem
                {
                    Date = LauncherConfig.Str(d, "date"),
                    Title = LauncherConfig.Str(d, "title"),
                    Text = LauncherConfig.Str(d, "text"),
                    Url = LauncherConfig.Str(d, "url")
                });
                // Stops after six items, even if the feed holds more.
                if (list.Count >= 6) break;
            }
            return list;
        }

        // ---------- Signatur ----------

        /// <summary>PKCS#1-SHA256.</summary>
        private bool VerifySignature(byte[] data, byte[] sigB64)
        {
            // With no modulus configured, verification always returns false, so RequireSignature
            // without a key makes every Run fail.
            if (string.IsNullOrEmpty(cfg.PublicKeyN)) return false;
            // Die .sig-Datei ist Base64; VerifyData braucht den Rohwert.
            var parms = new RSAParameters
            {
                Modulus = Convert.FromBase64String(cfg.PublicKeyN),
                Exponent = Convert.FromBase64String(cfg.PublicKeyE)
            };
            // The .sig body is Base64 text, and trimming drops a trailing newline before decoding.
            // A malformed signature throws FormatException here, which Run reports as Failed.
            var sig = Convert.FromBase64String(Encoding.ASCII.GetString(sigB64).Trim());
            // Tries the RSA.VerifyData overload with explicit hash and padding first. The three
            // caught exception types mean the runtime lacks it, and only then does control fall
            // through to the RSACryptoServiceProvider path below.
            try
            {
                using (var rsa = RSA.Create())                         // .NET Framework 4.x
                {
                    rsa.ImportParameters(parms);
                    return rsa.VerifyData(data, sig, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                }
            }
            catch (NotSupportedException) { }
            catch (NotImplementedException) { }                         // .NET ≤ 4.6: abstrakte Basisklasse
            catch (MissingMethodException) { }
            // Fallback with the same PKCS#1 v1.5 over SHA-256 check. A plain false from the first
            // path returns directly and never reaches here.
            using (var provider = new RSACryptoServiceProvider())
            {
                provider.ImportParameters(parms);
                using (var sha = SHA256.Create()) return provider.VerifyData(data, sha, sig);
            }
        }

        // ---------- Manifest ----------

        private Manifest LoadManifest()
        {
            Status("Lade Manifest ...");
            byte[] raw = Fetch(cfg.ManifestUrl);
            // The signature sits at the manifest URL plus .sig and is checked over the raw bytes
            // before any parsing, so a tampered manifest is rejected before its content is used.
            if (cfg.RequireSignature)
            {
                byte[] sig;
                // Any failure to fetch the signature, including an HTTP 404, is reported as a
                // missing signature.
                try { sig = Fetch(cfg.ManifestUrl + ".sig"); }
                catch (Exception) { throw new Exception("Manifest ohne Signatur – Abbruch."); }
                if (!VerifySignature(raw, sig)) throw new Exception("Manifest-Signatur ungültig – Abbruch (manipuliert oder falscher Schlüssel).");
            }
            // The length limit is raised to int.MaxValue because the serializer's default limit
            // would reject manifests that list many files.
            var j = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
            var root = j.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(raw));
            // Only format 1 is accepted; a missing format key throws KeyNotFoundException, which
            // also ends in Failed.
            if (Convert.ToInt32(root["format"]) != 1) throw new Exception("Unbekanntes Manifest-Format.");
            var m = new Manifest { Version = LauncherConfig.Str(root, "version"), Exe = LauncherConfig.Str(root, "exe"),
                                   Objects = LauncherConfig.Str(root, "objects") };
            // Called only for validation; its converted result is not stored, so Exe keeps the
            // manifest's own separators.
            SafePath(m.Exe);
            // files is required, and every entry must be a JSON object, otherwise the cast throws.
            foreach (var o in AsList(root["files"]))
                m.Files.Add(ToFile((Dictionary<string, object>)o));
            object del;
            if (root.TryGetValue("delete", out del) && del != null)
                foreach (var o in AsList(del))
                    m.Delete.Add(SafePath(Convert.ToString(o)));
            object l;
            // The launcher entry is optional; when present, Run compares it against the running
            // executable before anything else.
            if (root.TryGetValue("launcher", out l) && l is Dictionary<string, object>)
                m.Launcher = ToFile((Dictionary<string, object>)l);
            return m;
        }

        /// <summary>
        /// Strings are IEnumerable of chars, so they are rejected explicitly; JSON arrays arrive
        /// from the serializer as object[] and pass.
        /// </summary>
        private static IEnumerable AsList(object o)
        {
            var e = o as IEnumerable;
            if (e == null || o is string) throw new Exception("Manifest: Liste erwartet.");
            return e;
        }

        /// <summary>
        /// The hash is lowercased to match Hex output, and its length must equal a hex SHA-256,
        /// which is 64 characters. The s size key is mandatory and once defaults to false.
        /// </summary>
        private static ManifestFile ToFile(Dictionary<string, object> f)
        {
            string h = LauncherConfig.Str(f, "h").ToLowerInvariant();
            if (h.Length != 64) throw new Exception("Manifest: Hash fehlt.");
            return new ManifestFile
            {
                Path = SafePath(LauncherConfig.Str(f, "p")),
                Size = Convert.ToInt64(f["s"]),
                Hash = h,
                Once = f.ContainsKey("once") && Convert.ToBoolean(f["once"])
            };
        }

        /// <summary>
        /// Rejects empty paths, any "..", even inside a name such as a..b, any colon as used by
        /// drives or streams, and paths starting with either slash. Accepted paths get local
        /// separators, so data/pack/x becomes data\pack\x on Windows.
        /// </summary>
        private static string SafePath(string p)
        {
            if (string.IsNullOrEmpty(p) || p.Contains("..") || p.Contains(":") || p.StartsWith("/") || p.StartsWith("\\"))
                throw new Exception("Manifest: unzulaessiger Pfad " + p);
            return p.Replace('/', Path.DirectorySeparatorChar);
        }

        // ---------- Hash-Cache (zweiter Start prüft in Sekunden) ----------

        private void LoadCache()
        {
            // Always leaves cache non-null, so LocalHash and the cache writes in Run can use it
            // without checks; a missing file simply means every file is hashed.
            cache = new Dictionary<string, object>();
            string f = Path.Combine(stateDir, "cache.json");
            try
            {
                if (File.Exists(f))
                    cache = new JavaScriptSerializer { MaxJsonLength = int.MaxValue }
                        .Deserialize<Dictionary<string, object>>(File.ReadAllText(f));
            }
            catch
            {
                cache = new Dictionary<string, object>();   // kaputter Cache ist kein Fehler
            }
        }

        /// <summary>
        /// Writes to a .tmp file first, so a crash mid-write never leaves a truncated cache.json.
        /// The old file is deleted before the move because File.Move will not overwrite an existing
        /// file.
        /// </summary>
        private void SaveCache()
        {
            Directory.CreateDirectory(stateDir);
            string f = Path.Combine(stateDir, "cache.json");
            File.WriteAllText(f + ".tmp", new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Serialize(cache));
            if (File.Exists(f)) File.Delete(f);
            File.Move(f + ".tmp", f);
        }

        /// <summary>
        /// Returns null for a missing file; null never equals a manifest hash, so Run queues that
        /// file.
        /// </summary>
        private string LocalHash(string rel, Action<long> onBytes)
        {
            string path = Path.Combine(dir, rel);
            var fi = new FileInfo(path);
            if (!fi.Exists) return null;
            // Combines length and UTC write ticks; a 4096-byte file gives "4096:" plus its tick
            // count, so any rewrite or size change forces a rehash.
            string key = fi.Length + ":" + fi.LastWriteTimeUtc.Ticks;
            object c;
            if (cache.TryGetValue(rel, out c) && c is Dictionary<string, object>)
            {
                var e = (Dictionary<string, object>)c;
                if (LauncherConfig.Str(e, "k") == key)
                {
                    // On a cache hit, the full length is reported at once, so progress advances as
                    // if the file had been read.
                    onBytes(fi.Length);
                    return LauncherConfig.Str(e, "h");
                }
            }
            string h = HashFile(path, onBytes);
            // The fresh hash is stored under the manifest-relative path, the same key that Run
            // writes after a download.
            cache[rel] = new Dictionary<string, object> { { "k", key }, { "h", h } };
            return h;
        }

        /// <summary>
        /// Streams the file in 1 MiB blocks and reports each block's byte count, so large files
        /// show steady progress. The empty TransformFinalBlock call completes the digest.
        /// </summary>
        private static string HashFile(string path, Action<long> onBytes)
        {
            using (var sha = SHA256.Create())
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20))
            {
                var buf = new byte[1 << 20];
                int n;
                while ((n = fs.Read(buf, 0, buf.Length)) > 0)
                {
                    sha.TransformBlock(buf, 0, n, null, 0);
                    onBytes(n);
                }
                sha.TransformFinalBlock(buf, 0, 0);
                return Hex(sha.Hash);
            }
        }

        /// <summary>
        /// Two lowercase hex digits per byte, so a 32-byte SHA-256 becomes the 64-character form
        /// stored in the manifest.
        /// </summary>
        private static string Hex(byte[] b)
        {
            var sb = new StringBuilder(b.Length * 2);
            foreach (byte x in b) sb.Append(x.ToString("x2"));
            return sb.ToString();
        }

        // ---------- Download ----------

        private void Download(ManifestFile f, string target, Action<long> onBytes)
        {
            // Objects are content-addressed. With an empty Objects prefix, hash ab12... resolves
            // to <manifest folder>/objects/ab/ab12..., and the file's own path plays no part in
            // the URL.
            string url = Combine(cfg.ManifestUrl, (string.IsNullOrEmpty(Current.Objects) ? "objects/" : Current.Objects) + f.Hash.Substring(0, 2) + "/" + f.Hash);
            // Data goes to target.part, and the file becomes target only after size and hash
            // match, so a failed download never replaces a good file.
            string part = target + ".part";
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            Exception last = null;
            for (int attempt = 1; attempt <= Attempts; attempt++)
            {
                // Resets on every attempt, so the catch block subtracts exactly what this attempt
                // added to the caller's progress.
                long reported = 0;          // Bytes, die in diesem Versuch an onBytes gemeldet wurden
                try
                {
                    long offset = 0;
                    if (File.Exists(part))
                    {
                        // An existing .part is resumed from its length. If it is already as long
                        // as the expected size or longer, it is deleted and the object is fetched
                        // from zero.
                        offset = new FileInfo(part).Length;
                        if (offset >= f.Size) { File.Delete(part); offset = 0; }
                    }
                    var req = (HttpWebRequest)WebRequest.Create(url);
                    req.UserAgent = "GALLALIA-Launcher/" + Program.Version;
                    req.Timeout = 30000; req.ReadWriteTimeout = 30000;
                    // Decompression stays off, so the received bytes are the stored object byte
                    // for byte and the Range offsets stay valid.
                    req.AutomaticDecompression = DecompressionMethods.None;
                    if (offset > 0) req.AddRange(offset);
                    using (var resp = (HttpWebResponse)req.GetResponse())
                    using (var net = resp.GetResponseStream())
                    using (var sha = SHA256.Create())
                    {
                        // Resumes only on a 206 reply. A 200 to a ranged request carries the full
                        // body, so the part file is truncated and counting starts from zero.
                        bool resumed = offset > 0 && resp.StatusCode == HttpStatusCode.PartialContent;
                        var buf = new byte[65536];
                        int n;
                        using (var fs = new FileStream(part, resumed ? FileMode.Open : FileMode.Create, FileAccess.ReadWrite))
                        {
                            if (resumed)
                            {
                                // bereits vorhandene Teildatei in den Hash einlesen
                                while ((n = fs.Read(buf, 0, buf.Length)) > 0) sha.TransformBlock(buf, 0, n, null, 0);
                                // Bytes already on disk count toward this attempt's progress, so a
                                // later failure can subtract them again.
                                reported += offset; onBytes(offset);
                            }
                            else { fs.SetLength(0); offset = 0; }
                            while ((n = net.Read(buf, 0, buf.Length)) > 0)
                            {
                                fs.Write(buf, 0, n);
                                sha.TransformBlock(buf, 0, n, null, 0);
                                reported += n;
                                onBytes(n);
                            }
                        }
                        sha.TransformFinalBlock(buf, 0, 0);
                        // A short body, such as a dropped connection, throws without deleting
                        // .part, so the next attempt resumes from what arrived.
                        if (reported < f.Size) throw new IOException("Verbindung abgebrochen nach " + (reported >> 20) + " MB");
                        // A wrong hash or an overlong body deletes .part, so the retry starts
                        // clean instead of resuming bad data.
                        if (Hex(sha.Hash) != f.Hash || reported != f.Size)
                        {
                            File.Delete(part);
                            throw new Exception("Prüfsumme falsch: " + f.Path);
                        }
                    }
                    // File.Move does not overwrite, so an existing target is removed first.
                    if (File.Exists(target)) File.Delete(target);
                    File.Move(part, target);
                    return;
                }
                catch (Exception ex)
                {
                    last = ex;
                    onBytes(-reported);  // aus der Anzeige ziehen; die .part bleibt liegen und wird beim nächsten Versuch fortgesetzt
                    if (attempt < Attempts)
                    {
                        Status("Verbindung unterbrochen, neuer Versuch " + attempt + "/" + (Attempts - 1) + ": " + Path.GetFileName(f.Path));
                        // The back-off grows quadratically up to a 15 s cap: 1, 4, 9, 15 and 15
                        // seconds after attempts 1 to 5. There is no sleep after the last attempt.
                        System.Threading.Thread.Sleep(Math.Min(15000, 1000 * attempt * attempt));
                    }
                }
            }
            // Reached only after all attempts threw; the last exception's message is kept for the
            // Error text.
            throw new Exception("Download fehlgeschlagen: " + f.Path + " (" + (last == null ? "" : last.Message) + ")");
        }

        private long FreeBytes()
        {
            // Returns -1 when the drive cannot be queried, and Run then skips the space check
            // instead of failing.
            try { return new DriveInfo(Path.GetPathRoot(Path.GetFullPath(dir))).AvailableFreeSpace; }
            catch (Exception) { return -1; }
        }

        // ---------- Lauf ----------

        public PatchResult Run()
        {
            try
            {
                Current = LoadManifest();

                // The running exe is hashed in full and compared with the manifest's launcher
                // entry; --no-self-update skips this whole branch.
                if (Current.Launcher != null && !Program.NoSelfUpdate)
                {
                    string me = System.Windows.Forms.Application.ExecutablePath;
                    if (HashFile(me, delegate { }) != Current.Launcher.Hash)
                    {
                        Status("Neue Launcher-Version wird geladen ...");
                        // The temp file name carries the first 8 hash characters, so an
                        // interrupted download of the same version resumes its .part on the next
                        // run.
                        string dl = Path.Combine(Path.GetTempPath(), "MT2Launcher_update_" +
                                                 Current.Launcher.Hash.Substring(0, 8) + ".exe");
                        long dlDone = 0;
                        Download(Current.Launcher, dl, delegate(long n)
                        {
                            dlDone += n;
                            Progress((double)dlDone / Math.Max(1, Current.Launcher.Size), "Launcher");
                        });
                        // Starts the new exe with --replace, the current path and this process id.
                        // In that exe, Program.Replace waits for this process to exit before
                        // swapping files, which is why Run returns at once.
                        var psi = new ProcessStartInfo(dl, "--replace \"" + me + "\" " + Process.GetCurrentProcess().Id);
                        psi.UseShellExecute = false;
                        Process.Start(psi);
                        return PatchResult.SelfUpdateStarted;
                    }
                }

                // Loaded only after the self-update branch, so cache is still null if that branch
                // returns.
                LoadCache();

                long total = 0;
                // The total covers every file, including Once files, and serves both as the
                // checking progress denominator and as the install threshold.
                foreach (var f in Current.Files) total += f.Size;

                long seen = 0;
                var todo = new List<ManifestFile>();
                int i = 0;
                foreach (var f in Current.Files)
                {
                    i++;
                    Status("Prüfe Dateien (" + i + "/" + Current.Files.Count + ")");
                    string path = Path.Combine(dir, f.Path);
                    // A Once file that exists is left alone whatever its content, but it still
                    // counts as seen; a missing one is hashed as null and queued.
                    if (f.Once && File.Exists(path)) { seen += f.Size; continue; }
                    long baseSeen = seen;
                    string h = LocalHash(f.Path, delegate (long n) { seen += n; Progress((double)seen / Math.Max(1, total), f.Path); });
                    // Progress is snapped to the manifest size after hashing, so a 10 MB local
                    // file for a 12 MB entry still advances by exactly 12 MB.
                    seen = baseSeen + f.Size;
                    if (h != f.Hash) todo.Add(f);
                }
                // Saved right after checking, so fresh hashes survive even if a later download
                // fails.
                SaveCache();

                long need = 0;
                foreach (var f in todo) need += f.Size;
                long free = FreeBytes();
                // Needs the queued bytes plus a 256 MiB margin; for example, 3 GiB queued requires
                // 3.25 GiB free.
                if (free >= 0 && free < need + (256L << 20))
                    throw new Exception(string.Format("Zu wenig Speicherplatz: {0:0.0} GB nötig, {1:0.0} GB frei",
                                                      (need + (256L << 20)) / 1073741824.0, free / 1073741824.0));
                // More than half of all manifest bytes queued counts as a first install, which
                // only changes the status wording.
                bool install = need > total / 2;
                long done = 0;
                long lastSaved = 0;
                var sw = Stopwatch.StartNew();
                i = 0;
                foreach (var f in todo)
                {
                    i++;
                    string target = Path.Combine(dir, f.Path);
                    Status((install ? "Installiere das Spiel (" + string.Format("{0:0.0}", need / 1073741824.0) + " GB): " : "Lade ") +
                           Path.GetFileName(f.Path));
                    Download(f, target, delegate(long n)
                    {
                        done += n;
                        // Elapsed time is floored at 0.5 s, so the first MB/s readings avoid
                        // division by zero and huge spikes.
                        double secs = Math.Max(0.5, sw.Elapsed.TotalSeconds);
                        Progress((double)done / Math.Max(1, need),
                                 string.Format("{0}/{1}  {2:0.0} / {3:0.0} MB  {4:0.0} MB/s",
                                               i, todo.Count, done / 1048576.0, need / 1048576.0, done / 1048576.0 / secs));
                    });
                    var fi = new FileInfo(target);
                    // Records the new file's length and write time with the manifest hash, so the
                    // next start treats it as a cache hit without rehashing.
                    cache[f.Path] = new Dictionary<string, object>
                        { { "k", fi.Length + ":" + fi.LastWriteTimeUtc.Ticks }, { "h", f.Hash } };
                    // Checkpoints the cache roughly every 200 MiB downloaded, so an aborted long
                    // install keeps most of its recorded hashes.
                    if (done - lastSaved > (200L << 20)) { SaveCache(); lastSaved = done; }
                }
                if (todo.Count > 0) SaveCache();

                // Deletions run only after every download succeeded; entries that are already gone
                // are ignored.
                foreach (string rel in Current.Delete)
                {
                    string p = Path.Combine(dir, rel);
                    if (File.Exists(p)) File.Delete(p);
                }
                Progress(1, "");
                return todo.Count > 0 ? PatchResult.Patched : PatchResult.UpToDate;
            }
            catch (Exception ex)
            {
                // Any exception, whether network, parsing or IO, ends here. Files and cache
                // entries written before the failure stay in place.
                Error = ex.Message;
                return PatchResult.Failed;
            }
        }

        /// <summary>
        /// Posts the manifest version and the launcher version as JSON and returns the reply's
        /// token field. It returns empty when no token URL is set or the field is missing, and
        /// network errors propagate.
        /// </summary>
        public string FetchLaunchToken()
        {
            if (string.IsNullOrEmpty(cfg.TokenUrl)) return "";
            using (var wc = new WebClient())
            {
                wc.Headers[HttpRequestHeader.UserAgent] = "GALLALIA-Launcher/" + Program.Version;
                wc.Headers[HttpRequestHeader.ContentType] = "application/json";
                var req = new Dictionary<string, object>
                    { { "manifest", Current == null ? "" : Current.Version }, { "launcher", Program.Version } };
                string body = new JavaScriptSerializer().Serialize(req);
                var resp = wc.UploadString(cfg.TokenUrl, body);
                var d = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(resp);
                return LauncherConfig.Str(d, "token");
            }
        }
    }
}
