/*
 * Reads the launcher's JSON settings into a config object whose field initializers act as
 * defaults, so a missing file or a missing key leaves that default in place. ManifestFile,
 * Manifest and NewsItem are plain data holders that the patcher fills from the downloaded manifest
 * and news feed. Str is the shared helper that both sides use to pull a string out of a
 * deserialized JSON dictionary.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;

namespace GallaLia.Launcher
{
    /// <summary>launcher.json – wird einmal mit dem Installer ausgeliefert, danach hält
    /// sich der Launcher beim Selbst-Update aus dieser Datei raus.</summary>
    public sealed class LauncherConfig
    {
        public string ManifestUrl = "";      // https://… /client/windows/manifest.json
        public string NewsUrl = "";          // …/news.json
        public string WebsiteUrl = "";       // Startseite
        public string RegisterUrl = "";      // Zugangsdaten anlegen
        public string TokenUrl = "";         // POST liefert Game-Token
        /// <summary>
        /// Defaults to true, and Load only overwrites it when the require_signature key is present,
        /// so leaving the key out keeps manifest signature checking on.
        /// </summary>
        public bool RequireSignature = true;
        public string PublicKeyN = "";       // RSA-Modulus, Base64
        public string PublicKeyE = "";       // RSA-Exponent, Base64
        public string ClientDir = "";        // relativ zum Launcher
        public string ExeArgs = "";          // Kommandozeile des Spielclients
        public bool CloseOnPlay = true;

        /// <summary>
        /// Returns an all-defaults config when the file does not exist. A file that exists but is
        /// not a JSON object makes Deserialize throw, and Main shows that as an error dialog and
        /// exits with 1.
        /// </summary>
        public static LauncherConfig Load(string path)
        {
            var cfg = new LauncherConfig();
            if (!File.Exists(path)) return cfg;
            var j = new JavaScriptSerializer();
            var d = j.Deserialize<Dictionary<string, object>>(File.ReadAllText(path, System.Text.Encoding.UTF8));
            cfg.ManifestUrl = Str(d, "manifest_url");
            cfg.NewsUrl = Str(d, "news_url");
            cfg.WebsiteUrl = Str(d, "website_url");
            cfg.RegisterUrl = Str(d, "register_url");
            cfg.TokenUrl = Str(d, "token_url");
            if (d.ContainsKey("require_signature")) cfg.RequireSignature = Convert.ToBoolean(d["require_signature"]);
            cfg.ClientDir = Str(d, "client_dir");
            cfg.ExeArgs = Str(d, "exe_args");
            if (d.ContainsKey("close_on_play")) cfg.CloseOnPlay = Convert.ToBoolean(d["close_on_play"]);
            object pk;
            // The key halves are read only when public_key is a nested JSON object; any other
            // shape leaves both fields empty, and verification then rejects every manifest.
            if (d.TryGetValue("public_key", out pk) && pk is Dictionary<string, object>)
            {
                var p = (Dictionary<string, object>)pk;
                cfg.PublicKeyN = Str(p, "n");
                cfg.PublicKeyE = Str(p, "e");
            }
            return cfg;
        }

        /// <summary>
        /// Missing keys and JSON nulls both return an empty string, never null; other values go
        /// through Convert.ToString, so a number 1 yields "1".
        /// </summary>
        internal static string Str(Dictionary<string, object> d, string k)
        {
            object o;
            return d.TryGetValue(k, out o) && o != null ? Convert.ToString(o) : "";
        }
    }

    /// <summary>
    /// Filled only by the patcher's ToFile, so Path is already validated with local separators,
    /// Hash is 64 lowercase characters, and Once marks a file that is fetched only when absent.
    /// </summary>
    public sealed class ManifestFile
    {
        public string Path;
        public long Size;
        public string Hash;
        public bool Once;
    }

    public sealed class Manifest
    {
        public string Version;
        public string Exe;
        public ManifestFile Launcher;
        public string Objects;              // CDN-Unterpfad; leer = "objects/"
        public List<ManifestFile> Files = new List<ManifestFile>();
        public List<string> Delete = new List<string>();
    }

    public sealed class NewsItem
    {
        public string Date;
        public string Title;
        public string Text;
        public string Url;
    }
}
