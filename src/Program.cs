/*
 * Runs a Windows Forms launcher for a game client installed under a resolved root folder. Main
 * clears the leftover of a previous self-update, moves the working directory to that root, then
 * either saves a snapshot image or shows the launcher window. Settings persist through a small GBK
 * line-based INI editor, and the patch host they name is the base for fetching the server list and
 * a news feed. The updater downloads and RSA-verifies a manifest, compares local SHA-1 hashes
 * against it using a size and time keyed cache, and then downloads only the mismatched files.
 * Check must run before Download, because Download works only on the Pending list that Check
 * fills.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;

namespace IxlaVan
{
    static class Program
    {
        /// <summary>
        /// The order matters: the old binary is removed first, then the working directory moves to
        /// the install root, and only then is a form built.
        /// </summary>
        [STAThread]
        internal static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Errors are swallowed inside FinishSelfUpdate, so a .old file that cannot be deleted
            // yet stays until a later start.
            Updater.FinishSelfUpdate();
            // --snapshot FILE.png: draw the window with fixed data to FILE.png, show nothing.
            string snapshot = args.Length == 2 && args[0] == "--snapshot" ? Path.GetFullPath(args[1]) : null;
            // The snapshot path was already made absolute, so a relative FILE.png still resolves
            // against the directory the process started in, not the install root.
            Directory.SetCurrentDirectory(Paths.Root);
            if (snapshot != null)
            {
                // No message loop runs here; the form is created, drawn to the file and disposed.
                using (LauncherForm f = new LauncherForm(true)) f.SaveSnapshot(snapshot);
                return;
            }
            Application.Run(new LauncherForm(false));
            // The game tunnel's threads may keep the process alive: let the closed window go now.
            Application.Exit();
        }

        // Runs inside catch blocks, so it must never throw.
        public static void Log(Exception ex)
        {
            // The log goes to ExeDir rather than Root, so it sits beside the launcher binary even
            // when the client is elsewhere; ex.ToString() adds the type, message and stack trace.
            try { File.AppendAllText(Path.Combine(Paths.ExeDir, "launcher.log"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + ex + Environment.NewLine); }
            catch { }
        }
    }

    // ============================================================
    //  Paths — every file the game client needs lives UNDER the
    //  install root, so the launcher can sit anywhere (Desktop,
    //  a games folder, the root itself) and still find it.
    // ============================================================
    static class Paths
    {
        // Resolved once at startup: the folder holding the exe if it
        // really is the client there, else the directory recorded by
        // the setup wizard.
        public static string Root = ResolveRoot();

        /// <summary>
        /// Tries the exe folder first, then the folder saved by setup, and otherwise falls back to
        /// the exe folder even though no client was found there.
        /// </summary>
        static string ResolveRoot()
        {
            string dir = Path.GetDirectoryName(Application.ExecutablePath);
            if (Installer.ClientPresent(dir)) return dir;
            string saved = Installer.SavedInstallDir();
            return (saved != null && Installer.ClientPresent(saved)) ? saved : dir;
        }

        /// <summary>
        /// Equals Root only when the launcher sits in the install folder itself.
        /// </summary>
        public static readonly string ExeDir = Path.GetDirectoryName(Application.ExecutablePath);
        /// <summary>
        /// For example, Res("bg.png") gives Root\res\bg.png.
        /// </summary>
        public static string Res(string name) { return Path.Combine(Root, "res\\" + name); }
        public static string PlayerIni { get { return Path.Combine(Root, "Profiles\\player.ini"); } }
        public static string LauncherIni { get { return Path.Combine(Root, "launcher.ini"); } }
    }

    // ============================================================
    //  Minimal GBK-aware INI reader/writer (game files are CP936)
    // ============================================================
    class IniFile
    {
        static readonly Encoding Gbk = Encoding.GetEncoding(936);
        readonly string path;
        /// <summary>
        /// The whole file is held as raw lines, so comments and unknown keys survive a Save
        /// unchanged; edits stay in memory until Save.
        /// </summary>
        readonly List<string> lines;

        public IniFile(string path)
        {
            this.path = path;
            // A missing file yields an empty list, so Get returns defaults and Save creates the
            // file.
            lines = File.Exists(path) ? new List<string>(File.ReadAllLines(path, Gbk)) : new List<string>();
        }

        /// <summary>
        /// Header lines are trimmed and compared case-insensitively; with duplicate sections, the
        /// first one wins.
        /// </summary>
        int FindSection(string section)
        {
            for (int i = 0; i < lines.Count; i++)
                if (lines[i].Trim().Equals("[" + section + "]", StringComparison.OrdinalIgnoreCase)) return i;
            return -1;
        }

        public string Get(string section, string key, string def)
        {
            int s = FindSection(section);
            if (s < 0) return def;
            // A section ends at the next line starting with "["; eq > 0 skips lines with no key
            // before the '='. The value is trimmed and stripped of quotes, so Name = "abc" returns
            // abc.
            for (int i = s + 1; i < lines.Count && !lines[i].TrimStart().StartsWith("["); i++)
            {
                int eq = lines[i].IndexOf('=');
                if (eq > 0 && lines[i].Substring(0, eq).Trim().Equals(key, StringComparison.OrdinalIgnoreCase))
                    return lines[i].Substring(eq + 1).Trim().Trim('"');
            }
            return def;
        }

        public int GetInt(string section, string key, int def)
        {
            // The default is passed through as text, so a missing key parses back to def; a
            // non-numeric value such as "x" also gives def.
            int v; return int.TryParse(Get(section, key, def.ToString()), out v) ? v : def;
        }

        public void Set(string section, string key, string value)
        {
            int s = FindSection(section);
            // A missing section is appended at the end of the file, holding just this key.
            if (s < 0) { lines.Add("[" + section + "]"); lines.Add(key + "=" + value); return; }
            int i = s + 1;
            for (; i < lines.Count && !lines[i].TrimStart().StartsWith("["); i++)
            {
                int eq = lines[i].IndexOf('=');
                // The whole line is rewritten as key=value, dropping the original spacing and
                // quotes.
                if (eq > 0 && lines[i].Substring(0, eq).Trim().Equals(key, StringComparison.OrdinalIgnoreCase))
                { lines[i] = key + "=" + value; return; }
            }
            // i now points at the next header or the end of the file, so a new key lands at the
            // end of its section, after any trailing blank lines.
            lines.Insert(i, key + "=" + value);
        }

        /// <summary>
        /// Overwrites the file completely in code page 936.
        /// </summary>
        public void Save() { File.WriteAllLines(path, lines.ToArray(), Gbk); }
    }

    // ============================================================
    //  Persisted launcher settings (server host, toggles)
    // ============================================================
    class LauncherConfig
    {
        public string ServerHost = "patch.game.example"; // HTTP patch host
        public bool CloseOnPlay = true;
        public bool Borderless = false;
        public int SelectedServer = 0;

        public static LauncherConfig Load()
        {
            var c = new LauncherConfig();
            var ini = new IniFile(Paths.LauncherIni);
            c.ServerHost = ini.Get("launcher", "ServerHost", c.ServerHost);
            // Migrate the old LAN default to the real server.
            if (c.ServerHost == "192.168.0.9") c.ServerHost = new LauncherConfig().ServerHost;
            // The two toggles parse differently: CloseOnPlay is true unless the value is exactly
            // "0", while Borderless is true only for "1", so "yes" turns the first on and the
            // second off.
            c.CloseOnPlay = ini.Get("launcher", "CloseOnPlay", "1") != "0";
            c.Borderless = ini.Get("launcher", "Borderless", "0") == "1";
            c.SelectedServer = ini.GetInt("launcher", "SelectedServer", 0);
            return c;
        }

        public void Save()
        {
            // The file is re-read first so other sections and lines survive; only these four keys
            // are written.
            var ini = new IniFile(Paths.LauncherIni);
            ini.Set("launcher", "ServerHost", ServerHost);
            ini.Set("launcher", "CloseOnPlay", CloseOnPlay ? "1" : "0");
            ini.Set("launcher", "Borderless", Borderless ? "1" : "0");
            ini.Set("launcher", "SelectedServer", SelectedServer.ToString());
            ini.Save();
        }

        /// <summary>
        /// The trailing slash lets the fetch methods append paths such as "patch/bgp/server.html"
        /// directly.
        /// </summary>
        public string BaseUrl { get { return "http://" + ServerHost + "/"; } }
    }

    // ============================================================
    //  Server list — fetched from patch/bgp/server.html.
    //  Format: "name ip port"
    // ============================================================
    class GameServer
    {
        public string Name, Ip;
        public int Port;
        /// <summary>
        /// Values of 1 or more come from a successful ServerList.Ping.
        /// </summary>
        public int PingMs = -1; // -1 unknown, -2 offline

        public string StatusText
        {
            get
            {
                // For example, PingMs 42 shows "online  42 ms".
                if (PingMs == -1) return "checking...";
                if (PingMs == -2) return "offline";
                return "online  " + PingMs + " ms";
            }
        }
    }

    static class ServerList
    {
        static readonly Encoding Gbk = Encoding.GetEncoding(936);

        public static List<GameServer> Fetch(string baseUrl)
        {
            var list = new List<GameServer>();
            using (var wc = new WebClient())
            {
                // The bytes are decoded as GBK rather than through WebClient's string encoding.
                string raw = Gbk.GetString(wc.DownloadData(baseUrl + "patch/bgp/server.html"));
                foreach (string row in raw.Split('\n'))
                {
                    string line = row.Trim();
                    // Rows are split on spaces or tabs and need at least three fields with a
                    // numeric port; extra fields are ignored and bad rows are dropped silently.
                    if (line.Length == 0 || line.StartsWith("[")) continue;
                    var f = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                    int port;
                    if (f.Length >= 3 && int.TryParse(f[2], out port))
                        list.Add(new GameServer { Name = f[0].Replace('-', ' ').Replace('_', ' '), Ip = f[1], Port = port });
                }
            }
            return list;
        }

        // TCP connect latency in ms; -2 if unreachable.
        public static int Ping(string ip, int port)
        {
            var sw = Stopwatch.StartNew();
            try
            {
                using (var t = new TcpClient())
                {
                    var ar = t.BeginConnect(ip, port, null, null);
                    // After 1.5 s without a connection it returns -2, and disposing the client
                    // abandons the attempt.
                    if (!ar.AsyncWaitHandle.WaitOne(1500)) return -2;
                    // A refused or failed connection throws here and is turned into -2 by the
                    // catch.
                    t.EndConnect(ar);
                    // The floor of 1 keeps a very fast connect from reading as 0 and keeps results
                    // apart from the -1 and -2 codes.
                    return (int)Math.Max(1, sw.ElapsedMilliseconds);
                }
            }
            catch { return -2; }
        }
    }

    // ============================================================
    //  News — a plain-text feed published on the patch server.
    //  format: "date|title|optional-url" per line; "#text" = header.
    // ============================================================
    class NewsItem
    {
        public string Date, Text, Url;
        public bool Header;
    }

    static class News
    {
        public static List<NewsItem> Fetch(string baseUrl)
        {
            var items = new List<NewsItem>();
            using (var wc = new WebClient())
            {
                wc.Encoding = Encoding.UTF8;
                string raw = wc.DownloadString(baseUrl + "launcher/news.txt");
                foreach (string l in raw.Split('\n'))
                {
                    string s = l.Trim();
                    if (s.Length == 0) continue;
                    // Leading '#' marks are removed, so "## Notes" becomes the header "Notes".
                    if (s.StartsWith("#")) { items.Add(new NewsItem { Header = true, Text = s.TrimStart('#').Trim() }); continue; }
                    // "a|b" gives Date a and Text b; a line with no '|' gives an empty Date with
                    // the whole line as Text; fields after the third are ignored.
                    string[] f = s.Split('|');
                    items.Add(new NewsItem
                    {
                        Date = f.Length > 1 ? f[0].Trim() : "",
                        Text = (f.Length > 1 ? f[1] : f[0]).Trim(),
                        Url = f.Length > 2 ? f[2].Trim() : null,
                    });
                }
            }
            return items;
        }
    }

    // ============================================================
    //  Auto-updater — syncs the game folder against the manifest.
    //  manifest line: "<sha1>\t<size>\t<relative path>", signed
    //  by the publisher in launcher/manifest.sig.
    // ============================================================
    class ManifestEntry { public string Sha1, Path; public long Size; }

    class Updater
    {
        readonly string baseUrl;
        /// <summary>
        /// Filled by Check and emptied by Download after all files succeed.
        /// </summary>
        public List<ManifestEntry> Pending = new List<ManifestEntry>();
        /// <summary>
        /// Stays "?" unless the manifest carries a #version line.
        /// </summary>
        public string RemoteVersion = "?";
        /// <summary>
        /// Set only after Download replaces the running executable; nothing in Updater resets it.
        /// </summary>
        public bool SelfUpdatedRestart = false;

        // SHA-1 cache: avoids re-hashing unchanged client data on every
        // launch. Revalidated on file size + LastWriteTime.
        static string CachePath { get { return Path.Combine(Paths.Root, "launcher_cache.txt"); } }
        /// <summary>
        /// Keyed by relative path, case-insensitively; each value is the whole four-field row so
        /// SaveCache can join it back.
        /// </summary>
        readonly Dictionary<string, string[]> cache = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);

        // The client's own build number, written by the updater after a
        // full sync. Makes "Version:" mean the CLIENT, not the launcher.
        public static string LocalVersion
        {
            get
            {
                string f = Path.Combine(Paths.Root, "launcher_version.txt");
                // Reads "original" until a Check or Download has written the file.
                return File.Exists(f) ? File.ReadAllText(f).Trim() : "original";
            }
        }

        // The publisher's RSA public key in .NET's XML form, shipped beside the launcher;
        // launcher/manifest.sig holds its SHA-256 signature of launcher/manifest.txt.
        public static string KeyFile = Path.Combine(Paths.ExeDir, "launcher_key.xml");

        public Updater(string baseUrl)
        {
            this.baseUrl = baseUrl;
            if (File.Exists(CachePath))
                foreach (string l in File.ReadAllLines(CachePath))
                {
                    string[] f = l.Split('\t');
                    // Rows with the wrong field count are skipped; a later duplicate path replaces
                    // an earlier one.
                    if (f.Length == 4) cache[f[0]] = f; // path, size, lastwritetick, sha1
                }
        }

        static string Sha1Of(string file)
        {
            using (var fs = File.OpenRead(file))
            using (var sha = SHA1.Create())
                return BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", "").ToLowerInvariant();
        }

        string LocalSha1(string rel, bool force)
        {
            string path = Path.Combine(Paths.Root, rel);
            // A missing file returns null, which never equals a manifest hash, so it becomes
            // pending.
            if (!File.Exists(path)) return null;
            var fi = new FileInfo(path);
            string[] c;
            // The cached hash is reused only when the size and the UTC last-write ticks both
            // match; force skips the cache and rehashes.
            if (!force && cache.TryGetValue(rel, out c) && c[1] == fi.Length.ToString() && c[2] == fi.LastWriteTimeUtc.Ticks.ToString())
                return c[3];
            string sha = Sha1Of(path);
            cache[rel] = new[] { rel, fi.Length.ToString(), fi.LastWriteTimeUtc.Ticks.ToString(), sha };
            return sha;
        }

        void SaveCache()
        {
            var lines = new List<string>();
            // The cache file is rewritten whole from the in-memory dictionary.
            foreach (var kv in cache.Values) lines.Add(string.Join("\t", kv));
            File.WriteAllLines(CachePath, lines.ToArray());
        }

        public void Check(bool force, Action<string, int> progress)
        {
            Pending.Clear();
            string manifest;
            byte[] data, sig;
            // Both files are fetched before any checking; network errors propagate to the caller.
            using (var wc = new WebClient()) { data = wc.DownloadData(baseUrl + "launcher/manifest.txt"); sig = wc.DownloadData(baseUrl + "launcher/manifest.sig"); }
            // The manifest and the files come over plain HTTP: its hashes are trusted only
            // when the publisher's key has signed it.
            using (var rsa = new RSACryptoServiceProvider())
            {
                // The key file is read on every Check; if it is missing, the exception ends the
                // check.
                rsa.FromXmlString(File.ReadAllText(KeyFile));
                // VerifyData hashes the bytes with SHA-256 and checks a PKCS#1 v1.5 signature.
                if (!rsa.VerifyData(data, "SHA256", sig)) throw new CryptographicException("The update manifest is not signed by the publisher.");
            }
            // Only the verified bytes are decoded and parsed, and StreamReader drops any UTF-8
            // BOM.
            using (var sr = new StreamReader(new MemoryStream(data), Encoding.UTF8)) manifest = sr.ReadToEnd();
            var entries = new List<ManifestEntry>();
            foreach (string l in manifest.Split('\n'))
            {
                string line = l.TrimEnd('\r');
                // "#version 123" minus its eight-character prefix, trimmed, gives "123".
                if (line.StartsWith("#version")) { RemoteVersion = line.Substring(8).Trim(); continue; }
                string[] f = line.Split('\t');
                // Lines without exactly three tab-separated fields are ignored. A bad size makes
                // long.Parse throw, which aborts the whole Check with Pending empty.
                if (f.Length == 3)
                {
                    // The manifest comes over plain HTTP: never let it steer
                    // a write outside the game folder.
                    if (!InsideRoot(f[2])) throw new IOException("Rejected manifest entry outside the game folder: " + f[2]);
                    entries.Add(new ManifestEntry { Sha1 = f[0], Size = long.Parse(f[1]), Path = f[2] });
                }
            }

            for (int i = 0; i < entries.Count; i++)
            {
                // For example, with 50 entries, entry 25 reports 50%.
                progress("Verifying " + entries[i].Path, i * 100 / Math.Max(1, entries.Count));
                if (LocalSha1(entries[i].Path, force) != entries[i].Sha1) Pending.Add(entries[i]);
            }
            // The cache is saved even when files are pending, so hashes computed so far are kept.
            SaveCache();
            // Verified byte-exact against the manifest, so the official
            // version is now known to be this one.
            if (Pending.Count == 0) File.WriteAllText(Path.Combine(Paths.Root, "launcher_version.txt"), RemoteVersion);
        }

        static bool InsideRoot(string rel)
        {
            // Empty and rooted paths such as "C:\x" are rejected before any path resolution.
            if (rel.Length == 0 || Path.IsPathRooted(rel)) return false;

            // The trailing separator keeps a sibling like "GameOld" from passing as inside "Game";
            // "..\x" resolves outside the root and fails the prefix test.
            string root = Path.GetFullPath(Paths.Root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string full;
            try { full = Path.GetFullPath(Path.Combine(root, rel)); }
            catch (ArgumentException) { return false; }
            catch (NotSupportedException) { return false; }
            return full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        public void Download(Action<string, int> progress)
        {
            long total = 0, done = 0;
            // Total comes from the manifest sizes, and the percentage below is measured against
            // it.
            foreach (var e in Pending) total += e.Size;

            var sw = Stopwatch.StartNew();
            bool selfUpdated = false;

            foreach (var e in Pending)
            {
                // Backslashes in manifest paths become URL slashes.
                string url = baseUrl + "launcher/files/" + e.Path.Replace('\\', '/');
                string dest = Path.Combine(Paths.Root, e.Path);
                // Data goes to a .download file first, so a broken transfer leaves the existing
                // file untouched.
                string tmp = dest + ".download";
                Directory.CreateDirectory(Path.GetDirectoryName(dest));

                var req = (HttpWebRequest)WebRequest.Create(url);
                using (var resp = req.GetResponse())
                using (var rs = resp.GetResponseStream())
                using (var fs = File.Create(tmp))
                {
                    byte[] buf = new byte[64 * 1024];
                    int n;
                    while ((n = rs.Read(buf, 0, buf.Length)) > 0)
                    {
                        fs.Write(buf, 0, n);
                        done += n;
                        // The rate is averaged over the whole session, since sw started before the
                        // first file; the 0.001 floor avoids division by zero.
                        double kbs = done / 1024.0 / Math.Max(0.001, sw.Elapsed.TotalSeconds);
                        progress(string.Format("Downloading {0}  ({1:0} KB/s)", e.Path, kbs), (int)(done * 100 / Math.Max(1, total)));
                    }
                }

                // The hash is checked after the stream is closed; on a mismatch the temp file is
                // deleted and the remaining downloads are abandoned.
                if (Sha1Of(tmp) != e.Sha1) { File.Delete(tmp); throw new IOException("Checksum mismatch for " + e.Path); }

                // Compares the full path case-insensitively with the running executable.
                bool isSelf = string.Equals(Path.GetFullPath(dest), Application.ExecutablePath, StringComparison.OrdinalIgnoreCase);
                if (isSelf)
                {
                    // The OS locks running exes, but NOT renaming them: the
                    // launcher moves itself aside here and the restart below
                    // finishes the job. Repeated self-updates just overwrite
                    // the .old.
                    if (File.Exists(dest + ".old")) File.Delete(dest + ".old");
                    File.Move(dest, dest + ".old");
                    selfUpdated = true;
                }
                else if (File.Exists(dest)) File.Delete(dest);
                File.Move(tmp, dest);
                cache.Remove(e.Path);
                // The stale cache entry is dropped and the file rehashed, so the cache records its
                // new size and time.
                LocalSha1(e.Path, true);
            }
            // Reached only if every file succeeded; an earlier exception leaves the version file
            // and Pending unchanged.
            File.WriteAllText(Path.Combine(Paths.Root, "launcher_version.txt"), RemoteVersion);
            SaveCache();
            Pending.Clear();

            // The old binary is removed by FinishSelfUpdate on the next start.
            if (selfUpdated) SelfUpdatedRestart = true;
        }

        // Called on startup: remove the previous launcher binary left behind
        // by a self-update.
        public static void FinishSelfUpdate()
        {
            try
            {
                // This is the name Download used when it moved the running launcher aside.
                string old = Application.ExecutablePath + ".old";
                if (File.Exists(old)) File.Delete(old);
            }
            catch { }
        }
    }
}
