using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace MelroTro
{
    /// <summary>
    /// Downloads the game files, the Java runtime and the game's assets into Root, builds the JVM
    /// command line and starts the game. It also queries server status and the launcher's update
    /// feed.
    /// </summary>
    public class MinecraftLauncher
    {
        public const string MinecraftVersion = "1.21.11";
        public const string DefaultServer = "play.game-server.example:25570";
        public static string Manifest = ConfigurationManager.AppSettings["Manifest"];
        public static string JavaUrl = ConfigurationManager.AppSettings["JavaUrl"];
        public static string AssetBase = ConfigurationManager.AppSettings["AssetBase"];

        public string Root, Nick;
        public int RamGb;
        /// <summary>
        /// AutoStart and CloseAfter default to true and stay true unless the config holds exactly
        /// "0".
        /// </summary>
        public bool Verify, AutoStart = true, CloseAfter = true;
        public string Server = DefaultServer;
        public const string AppVersion = "1.2.0";
        public static string UpdateBase = ConfigurationManager.AppSettings["UpdateBase"];
        public Action<string, double> Report;
        /// <summary>
        /// Volatile because the parallel download workers read it. Setting it makes the next block
        /// or queue item throw OperationCanceledException.
        /// </summary>
        public volatile bool Stop;

        /// <summary>
        /// done is changed from several download threads, so it is only touched through
        /// Interlocked. total is written only before the parallel phase starts.
        /// </summary>
        long total, done;
        string status = "";

        public MinecraftLauncher()
        {
            Root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ".melrotro");
            // These ServicePointManager settings are process-wide, so they also apply to any other
            // web request in the application.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls12;
            // The default per-host connection limit would otherwise throttle the 12 parallel
            // downloads to a few sockets.
            ServicePointManager.DefaultConnectionLimit = 32;
            ServicePointManager.Expect100Continue = false;
        }

        public string CfgPath { get { return Path.Combine(Root, "launcher.cfg"); } }

        /// <summary>
        /// The file format is key=value per line. Lines with no '=', or with '=' first, are
        /// skipped, as are unknown keys. A missing or unreadable file leaves the current values.
        /// </summary>
        public void LoadCfg()
        {
            try
            {
                if (!File.Exists(CfgPath))
                    return;

                foreach (string line in File.ReadAllLines(CfgPath))
                {
                    int p = line.IndexOf('=');
                    if (p <= 0) continue;
                    string k = line.Substring(0, p).Trim(), v = line.Substring(p + 1).Trim();
                    if (k == "nick") Nick = v;
                    else if (k == "server" && v.Length > 0) Server = v;
                    else if (k == "ram")
                    {
                        int x;
                        // Values outside 0..16 are ignored. 0 means the heap size is chosen
                        // automatically in Run.
                        if (int.TryParse(v, out x) && x >= 0 && x <= 16) RamGb = x;
                    }
                    else if (k == "auto") AutoStart = v != "0";
                    else if (k == "close") CloseAfter = v != "0";
                }
            }
            catch { }
        }

        public void SaveCfg()
        {
            try
            {
                Directory.CreateDirectory(Root);
                // Writes the same keys LoadCfg reads, with the booleans stored as "1" or "0".
                File.WriteAllText(CfgPath, "nick=" + Nick + "\r\nserver=" + Server + "\r\nram=" + RamGb +
                    "\r\nauto=" + (AutoStart ? "1" : "0") + "\r\nclose=" + (CloseAfter ? "1" : "0") + "\r\n");
            }
            catch { }
        }

        // === Сервер ===
        public static string PingError = "";

        /// <summary>
        /// These are set by PingServer and shared across all instances. They keep the last
        /// successful values when a later ping fails.
        /// </summary>
        public static string LastMotd = "";
        public static string LastVersion = "";
        public static string[] LastNames = new string[0];

        /// <summary>
        /// Nicks must be 3 to 16 ASCII letters, digits or underscores. For example, "ab" fails on
        /// length, "Steve_1" passes, and a Cyrillic letter fails the c &lt; 128 test.
        /// </summary>
        public static bool ValidNick(string s)
        {
            if (s == null || s.Length < 3 || s.Length > 16)
                return false;
            foreach (char c in s)
                if (!(char.IsLetterOrDigit(c) && c < 128) && c != '_')
                    return false;
            return true;
        }

        // === общие утилиты ===
        void Rep(string s)
        {
            status = s;
            Push();
        }

        void Push()
        {
            // The fraction is clamped because done can exceed total. Items with size 0 add their
            // real length, and a download counts the bytes it actually receives. For example, 30
            // MB done of 120 MB gives 0.25.
            double d = total > 0 ? (double)Interlocked.Read(ref done) / total : 0;
            if (d > 1) d = 1;
            if (Report != null) Report(status, d);
        }

        public long DoneBytes { get { return Interlocked.Read(ref done); } }
        public long TotalBytes { get { return total; } }

        // === загрузка ===
        static string Sha1(string path)
        {
            using (SHA1 sha = SHA1.Create())
            using (FileStream f = File.OpenRead(path))
                return BitConverter.ToString(sha.ComputeHash(f)).Replace("-", "").ToLowerInvariant();
        }

        static string GetString(string url)
        {
            using (WebClient wc = new WebClient())
            {
                wc.Headers[HttpRequestHeader.UserAgent] = "MelroTroLauncher/1.0";
                wc.Encoding = Encoding.UTF8;
                return wc.DownloadString(url);
            }
        }

        /// <summary>
        /// Writes to path + ".part" and moves it into place only after a complete read. An
        /// interrupted transfer therefore never replaces an existing file.
        /// </summary>
        void DownloadFile(string url, string path)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            string tmp = path + ".part";
            // Makes up to 4 attempts, sleeping 700, 1400 and 2100 ms between them. The fourth
            // failure is rethrown.
            for (int attempt = 0; ; attempt++)
            {
                long got = 0;
                try
                {
                    var req = (HttpWebRequest)WebRequest.Create(url);
                    req.UserAgent = "MelroTroLauncher/1.0";
                    req.Timeout = 30000;
                    req.ReadWriteTimeout = 30000;
                    req.AllowAutoRedirect = true;
                    using (var resp = (HttpWebResponse)req.GetResponse())
                    using (Stream rs = resp.GetResponseStream())
                    using (FileStream fs = File.Create(tmp))
                    {
                        byte[] buf = new byte[65536];
                        int n;
                        while ((n = rs.Read(buf, 0, buf.Length)) > 0)
                        {
                            fs.Write(buf, 0, n);
                            got += n;
                            Interlocked.Add(ref done, n);
                            if (Stop) throw new OperationCanceledException();
                        }
                    }
                    if (File.Exists(path)) File.Delete(path);
                    File.Move(tmp, path);
                    return;
                }
                catch (OperationCanceledException) { throw; }
                catch
                {
                    // Takes back the bytes counted by the failed attempt so the progress bar does
                    // not count them twice.
                    Interlocked.Add(ref done, -got);
                    if (attempt >= 3) throw;
                    Thread.Sleep(700 * (attempt + 1));
                }
            }
        }

        /// <summary>
        /// Skips the download when the file exists, its size matches (or size is unknown, &lt;= 0),
        /// and its SHA-1 matches. Non-strict items are hashed only when Verify is set. Strict items
        /// are always hashed.
        /// </summary>
        void Ensure(string url, string path, long size, string sha1, bool strict)
        {
            if (File.Exists(path))
            {
                FileInfo fi = new FileInfo(path);
                if (size <= 0 || fi.Length == size)
                    if (sha1 == null || ((!strict && !Verify) || Sha1(path) == sha1))
                    {
                        // A skipped file still counts toward done, so progress reaches the same
                        // total whether or not files were cached.
                        Interlocked.Add(ref done, size > 0 ? size : fi.Length);
                        return;
                    }
            }
            DownloadFile(url, path);
        }

        static JavaScriptSerializer Js() { return new JavaScriptSerializer() { MaxJsonLength = int.MaxValue }; }

        static Dictionary<string, object> Obj(object o) { return o as Dictionary<string, object>; }

        /// <summary>
        /// JSON arrays may come back as ArrayList or object[]. A missing value or any other type
        /// yields an empty sequence, so callers can loop without a null check.
        /// </summary>
        static IEnumerable<object> Arr(object o) { return o == null ? new object[0] : (o is ArrayList ? ((ArrayList)o).Cast<object>() : (o as object[]) ?? new object[0]); }

        static string Str(Dictionary<string, object> d, string k) { object v; return d != null && d.TryGetValue(k, out v) && v != null ? v.ToString() : null; }

        /// <summary>
        /// Returns 0 when the key is missing or the value is not a whole number.
        /// </summary>
        static long Num(Dictionary<string, object> d, string k) { string v = Str(d, k); long r; return v != null && long.TryParse(v, out r) ? r : 0; }

        // правила (rules) Mojang: фильтр по ОС/арх/фичам
        static bool RulesAllow(object rules, Dictionary<string, bool> features)
        {
            bool any = false, allow = false;
            foreach (var rule in Arr(rules))
            {
                any = true;
                var r = Obj(rule);
                bool applies = true;
                var os = Obj(r.ContainsKey("os") ? r["os"] : null);
                if (os != null)
                {
                    string name = Str(os, "name"), arch = Str(os, "arch");
                    if (name != null && name != "windows") applies = false;
                    // Rules aimed at 32-bit or ARM64 never apply, so only 64-bit Windows entries
                    // are selected.
                    if (arch == "x86" || arch == "arm64") applies = false;
                }
                var feats = Obj(r.ContainsKey("features") ? r["features"] : null);
                if (feats != null)
                    foreach (var f in feats)
                    {
                        bool want = Convert.ToBoolean(f.Value);
                        bool have;
                        // A feature not listed in features counts as false.
                        if (!features.TryGetValue(f.Key, out have)) have = false;
                        if (want != have) applies = false;
                    }
                if (applies) allow = Str(r, "action") == "allow";
            }
            return !any || allow;
        }

        /// <summary>
        /// The same nick always gives the same 32-hex-digit UUID, and the input is case-sensitive.
        /// </summary>
        public static string OfflineUuid(string nick)
        {
            byte[] h;
            using (MD5 md = MD5.Create())
                h = md.ComputeHash(Encoding.UTF8.GetBytes("OfflinePlayer:" + nick));
            // Sets the version nibble to 3 and the RFC 4122 variant bits, in the way a name-based
            // UUID is built.
            h[6] = (byte)((h[6] & 0x0f) | 0x30);
            h[8] = (byte)((h[8] & 0x3f) | 0x80);
            return BitConverter.ToString(h).Replace("-", "").ToLowerInvariant();
        }

        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        static extern bool GlobalMemoryStatusEx([In, Out] MemStatus m);

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        class MemStatus
        {
            /// <summary>
            /// This is the struct size the API expects: 2 uints (8 bytes) plus 7 ulongs (56 bytes)
            /// equals 64.
            /// </summary>
            public uint dwLength = 64;
            public uint dwMemoryLoad;
            public ulong ullTotalPhys, ullAvailPhys, ullTotalPageFile, ullAvailPageFile, ullTotalVirtual, ullAvailVirtual, ullAvailExtendedVirtual;
        }

        static int RamMb()
        {
            MemStatus m = new MemStatus();
            // If the call fails, 8 GB is assumed, which selects a 3G heap in Run.
            return GlobalMemoryStatusEx(m) ? (int)(m.ullTotalPhys / (1024 * 1024)) : 8192;
        }

        /// <summary>
        /// Empty strings are quoted too, so they stay as separate arguments.
        /// </summary>
        static string Quote(string a) { return a.Length > 0 && a.IndexOfAny(new[] { ' ', '"', '\t' }) < 0 ? a : "\"" + a.Replace("\"", "\\\"") + "\""; }

        public Process Run(bool dry, out string commandLine)
        {
            return Run(dry, true, out commandLine);
        }

        /// <summary>
        /// When dry is true, nothing is downloaded or started, but totals and commandLine are still
        /// computed. When launch is false, files are downloaded and null is returned without
        /// starting the game.
        /// </summary>
        public Process Run(bool dry, bool launch, out string commandLine)
        {
            commandLine = null;

            string vDir = Path.Combine(Root, "versions", MinecraftVersion);
            string jsonPath = Path.Combine(vDir, MinecraftVersion + ".json");
            string libRoot = Path.Combine(Root, "libraries");
            string assets = Path.Combine(Root, "assets");
            string game = Path.Combine(Root, "game");
            string natives = Path.Combine(vDir, "natives");
            string jreDir = Path.Combine(Root, "runtime", "jre");
            string javaw = Path.Combine(jreDir, "bin", "javaw.exe");
            Directory.CreateDirectory(Root);
            Directory.CreateDirectory(game);

            // манифест версии 1.21.11
            Rep("Ищем версию " + MinecraftVersion + "…");
            // The version JSON is fetched once and cached. Later runs read it from disk.
            if (!File.Exists(jsonPath))
            {
                var man = Obj(Js().DeserializeObject(GetString(Manifest)));
                string vUrl = null;
                foreach (var e in Arr(man["versions"]))
                {
                    var o = Obj(e);
                    if (Str(o, "id") == MinecraftVersion) { vUrl = Str(o, "url"); break; }
                }
                if (vUrl == null) throw new Exception("Версия " + MinecraftVersion + " не найдена у Mojang");
                Directory.CreateDirectory(vDir);
                File.WriteAllText(jsonPath, GetString(vUrl), new UTF8Encoding(false));
            }

            var meta = Obj(Js().DeserializeObject(File.ReadAllText(jsonPath)));

            // Both features are true so that the quick-play rules in the version JSON pass and the
            // game joins Server on start.
            var features = new Dictionary<string, bool> { { "has_quick_plays_support", true }, { "is_quick_play_multiplayer", true } };
            var queue = new List<Item>();
            var cp = new List<string>();
            var natJars = new List<string>();

            foreach (var le in Arr(meta["libraries"]))
            {
                var lib = Obj(le);
                if (lib.ContainsKey("rules") && !RulesAllow(lib["rules"], features)) continue;
                string nm = Str(lib, "name") ?? "";
                if (nm.EndsWith("natives-windows-arm64") || nm.EndsWith("natives-windows-x86")) continue;
                var downloads = Obj(lib["downloads"]);
                var art = downloads != null ? Obj(downloads.ContainsKey("artifact") ? downloads["artifact"] : null) : null;
                if (art == null) continue;
                string rel = Str(art, "path");
                string fp = Path.Combine(libRoot, rel.Replace('/', Path.DirectorySeparatorChar));
                queue.Add(new Item { Url = Str(art, "url"), Path = fp, Sha1 = Str(art, "sha1"), Size = Num(art, "size"), Strict = true });
                cp.Add(fp);
                // Native jars stay on the classpath and are also unpacked into natives after the
                // download.
                if (nm.Contains("natives-windows")) natJars.Add(fp);
            }

            var dlObj = Obj(Obj(meta["downloads"])["client"]);
            string cjar = Path.Combine(vDir, MinecraftVersion + ".jar");
            queue.Add(new Item { Url = Str(dlObj, "url"), Path = cjar, Sha1 = Str(dlObj, "sha1"), Size = Num(dlObj, "size"), Strict = true });
            cp.Add(cjar);

            var ai = Obj(meta["assetIndex"]);
            string aiId = Str(ai, "id");
            string aiPath = Path.Combine(assets, "indexes", aiId + ".json");
            if (!File.Exists(aiPath))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(aiPath));
                File.WriteAllText(aiPath, GetString(Str(ai, "url")), new UTF8Encoding(false));
            }
            var aiObj = Obj(Obj(Js().DeserializeObject(File.ReadAllText(aiPath)))["objects"]);
            foreach (var a in aiObj)
            {
                var asst = Obj(a.Value);
                string h = Str(asst, "hash");
                // Assets are stored under the first two hex characters of their hash. For example,
                // hash "ab12…" goes to objects/ab/ab12….
                string sub = h.Substring(0, 2);
                queue.Add(new Item { Url = AssetBase + sub + "/" + h, Path = Path.Combine(assets, "objects", sub, h), Sha1 = h, Size = Num(asst, "size"), Strict = false });
            }

            bool needJava = !File.Exists(javaw);
            total = 0;
            Interlocked.Exchange(ref done, 0);
            foreach (var it in queue) total += it.Size;
            // The Java zip size is not known in advance, so an estimate of 48,000,000 bytes is
            // added to keep the progress fraction meaningful.
            if (needJava) total += 48 * 1000 * 1000;

            if (!dry)
            {
            // Java 21 если нет
            if (needJava)
            {
                Rep("Скачиваем Java 21…");
                string zip = Path.Combine(Root, "runtime", "jre.zip");
                DownloadFile(JavaUrl, zip);
                Rep("Распаковываем Java…");
                string stage = Path.Combine(Root, "runtime", "tmp");
                // Unpacking into a staging folder and moving it only after javaw.exe is found
                // means the check for javaw at startup fails until the runtime is fully in place.
                if (Directory.Exists(stage)) Directory.Delete(stage, true);
                ZipFile.ExtractToDirectory(zip, stage);
                string top = null;
                // The archive is expected to hold a top-level folder that contains bin/javaw.exe.
                foreach (string d in Directory.GetDirectories(stage))
                    if (File.Exists(Path.Combine(d, "bin", "javaw.exe"))) { top = d; break; }
                if (top == null) throw new Exception("В архиве Java не найден javaw.exe");
                if (Directory.Exists(jreDir)) Directory.Delete(jreDir, true);
                Directory.Move(top, jreDir);
                Directory.Delete(stage, true);
                File.Delete(zip);
            }

            Rep("Скачиваем игру и ресурсы…");
            // Runs 12 download workers. This fits within the 32-connection limit set in the
            // constructor.
            var po = new ParallelOptions { MaxDegreeOfParallelism = 12 };
            try
            {
                Parallel.ForEach(queue, po, it =>
                {
                    if (Stop) throw new OperationCanceledException();
                    Ensure(it.Url, it.Path, it.Size, it.Sha1, it.Strict);
                    Push();
                });
            }
            catch (AggregateException ae) { throw ae.InnerExceptions[0]; }

            Rep("Подготавливаем библиотеки…");
            Directory.CreateDirectory(natives);
            foreach (string jar in natJars)
            {
                using (var za = ZipFile.OpenRead(jar))
                    foreach (var ent in za.Entries)
                    {
                        // Entries with an empty Name are directories. Every file is flattened into
                        // the natives directory by its bare name.
                        if (ent.Name.Length == 0 || ent.FullName.StartsWith("META-INF")) continue;
                        string outp = Path.Combine(natives, ent.Name);
                        // A file of the same length is treated as already extracted. An
                        // IOException, for example from a file in use, leaves the existing file in
                        // place.
                        if (File.Exists(outp) && new FileInfo(outp).Length == ent.Length) continue;
                        try { ent.ExtractToFile(outp, true); } catch (IOException) { }
                    }
            }
            } // end if(!dry)

            if (!launch && !dry) return null; // только скачать, не запускать

            // аргументы
            var vars = new Dictionary<string, string>();
            vars["natives_directory"] = natives;
            vars["launcher_name"] = "MelroTro";
            vars["launcher_version"] = "1.0";
            vars["classpath"] = string.Join(";", cp.ToArray());
            vars["auth_player_name"] = Nick;
            vars["version_name"] = MinecraftVersion;
            vars["game_directory"] = game;
            vars["assets_root"] = assets;
            vars["assets_index_name"] = aiId;
            vars["auth_uuid"] = OfflineUuid(Nick);
            vars["auth_access_token"] = "0";
            vars["clientid"] = "melrotro";
            vars["auth_xuid"] = "0";
            vars["user_type"] = "legacy";
            vars["version_type"] = "release";
            vars["resolution_width"] = "1280";
            vars["resolution_height"] = "720";
            // quickPlay → автоподключение к серверу
            string qp = Path.Combine(game, "quickPlay");
            Directory.CreateDirectory(qp);
            vars["quickPlayPath"] = Path.Combine(qp, "melrotro.json");
            vars["quickPlayMultiplayer"] = Server;

            var jvmArgs = new List<string>();
            int ram = RamMb();
            jvmArgs.Add("-Xms512M");
            // When RamGb is 0, the heap is 4G at 12000 MB or more of RAM, 3G at 7000 MB or more,
            // and 2G otherwise. A 16 GB machine gets 4G.
            jvmArgs.Add("-Xmx" + (RamGb > 0 ? RamGb + "G" : ram >= 12000 ? "4G" : ram >= 7000 ? "3G" : "2G"));
            jvmArgs.Add("-Dfile.encoding=UTF-8");
            var argsObj = Obj(meta["arguments"]);
            foreach (var a in Arr(argsObj["jvm"])) AddArg(a, vars, features, jvmArgs);
            var gameArgs = new List<string>();
            foreach (var a in Arr(argsObj["game"])) AddArg(a, vars, features, gameArgs);

            // The order must be JVM options, then the main class, then the game arguments.
            var full = new List<string>(jvmArgs);
            full.Add(Str(meta, "mainClass"));
            full.AddRange(gameArgs);

            // commandLine is for display. The same argument string is passed to the process below.
            commandLine = Quote(javaw) + " " + string.Join(" ", full.Select(Quote).ToArray());
            if (dry) return null;

            Rep("Запускаем Minecraft " + MinecraftVersion + "…");
            var psi = new ProcessStartInfo(javaw, string.Join(" ", full.Select(Quote).ToArray()));
            psi.WorkingDirectory = game;
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            psi.RedirectStandardError = true;
            psi.RedirectStandardOutput = true;
            Process pr = Process.Start(psi);
            string logPath = Path.Combine(game, "launcher_last.log");
            var lw = new StreamWriter(logPath, false, new UTF8Encoding(false));
            lw.AutoFlush = true;
            // Each stream ends with one null Data event. The writer is closed only after both
            // streams have ended. The lock is needed because the two handlers run on different
            // threads.
            int open = 2; // stdout и stderr: лог закрывается, когда кончились оба
            DataReceivedEventHandler onData = delegate(object s, DataReceivedEventArgs e)
            {
                if (e.Data != null) lock (lw) { try { lw.WriteLine(e.Data); } catch { } }
                else lock (lw) { if (--open == 0) lw.Dispose(); }
            };
            pr.OutputDataReceived += onData;
            pr.ErrorDataReceived += onData;
            pr.BeginOutputReadLine();
            pr.BeginErrorReadLine();
            return pr;
        }

        static void AddArg(object a, Dictionary<string, string> vars, Dictionary<string, bool> feat, List<string> outp)
        {
            // Plain strings are always added. Objects are filtered by their rules, and their value
            // may be one string or an array.
            if (a is string) { outp.Add(Subst((string)a, vars)); return; }
            var o = Obj(a);
            if (o == null) return;
            if (o.ContainsKey("rules") && !RulesAllow(o["rules"], feat)) return;
            var v = o.ContainsKey("value") ? o["value"] : null;
            if (v is string) { outp.Add(Subst((string)v, vars)); return; }
            foreach (var x in Arr(v)) if (x is string) outp.Add(Subst((string)x, vars));
        }

        static string Subst(string s, Dictionary<string, string> vars)
        {
            // Replaces ${key} placeholders. Unknown placeholders stay as they are.
            foreach (var kv in vars) s = s.Replace("${" + kv.Key + "}", kv.Value);
            return s;
        }

        // === статус сервера (Minecraft status ping) ===
        static void WriteVarInt(Stream s, int v)
        {
            uint u = (uint)v;
            while (true)
            {
                if ((u & ~0x7Fu) == 0) { s.WriteByte((byte)u); return; }
                s.WriteByte((byte)((u & 0x7F) | 0x80));
                u >>= 7;
            }
        }

        static int ReadVarInt(Stream s)
        {
            int v = 0, pos = 0;
            while (true)
            {
                int b = s.ReadByte();
                if (b < 0) throw new EndOfStreamException();
                v |= (b & 0x7F) << pos;
                if ((b & 0x80) == 0) return v;
                pos += 7;
                if (pos > 35) throw new IOException("varint");
            }
        }

        // текст MOTD: поддерживает Text Component (строка, {text}, extra)
        static void FlattenText(object d, StringBuilder sb)
        {
            string s = d as string;
            if (s != null) { sb.Append(s); return; }
            var o = Obj(d);
            if (o == null) return;
            if (o.ContainsKey("text")) sb.Append(Str(o, "text"));
            if (o.ContainsKey("extra")) foreach (var e in Arr(o["extra"])) FlattenText(e, sb);
        }

        // Полноценный ping: онлайн + описание + ИМЕНА игроков + версия
        public static bool PingServer(string server, out int online, out int max, out int ms)
        {
            online = max = ms = 0;
            try
            {
                // Without ":port" the port is 25565. Splitting on the last ':' keeps "host:25570"
                // intact.
                string host = server; int port = 25565;
                int i = server.LastIndexOf(':');
                if (i > 0) { host = server.Substring(0, i); int.TryParse(server.Substring(i + 1), out port); }

                Stopwatch sw = Stopwatch.StartNew();
                using (var client = new System.Net.Sockets.TcpClient())
                {
                    var ar = client.BeginConnect(host, port, null, null);
                    // BeginConnect with a wait is used so the connect step gives up after 3.5 s.
                    if (!ar.AsyncWaitHandle.WaitOne(3500)) return false;
                    client.EndConnect(ar);
                    client.ReceiveTimeout = 6000; client.SendTimeout = 4000; client.NoDelay = true;
                    Stream ns = client.GetStream();

                    // The handshake packet is: id 0, a protocol number, the host as a
                    // length-prefixed UTF-8 string, the port big-endian, and next state 1. It is
                    // followed by a status request of length 1 with id 0.
                    MemoryStream hs = new MemoryStream();
                    hs.WriteByte(0x00);
                    WriteVarInt(hs, 767);
                    byte[] hb = Encoding.UTF8.GetBytes(host);
                    WriteVarInt(hs, hb.Length); hs.Write(hb, 0, hb.Length);
                    hs.WriteByte((byte)(port >> 8)); hs.WriteByte((byte)(port & 0xFF));
                    WriteVarInt(hs, 1);

                    MemoryStream pk = new MemoryStream();
                    WriteVarInt(pk, (int)hs.Length); hs.WriteTo(pk);
                    WriteVarInt(pk, 1); pk.WriteByte(0x00);
                    byte[] data = pk.ToArray();
                    ns.Write(data, 0, data.Length);
                    ns.Flush();

                    // The response is the total length, the packet id, then a length-prefixed JSON
                    // string.
                    ReadVarInt(ns); // длина ответа
                    int pid = ReadVarInt(ns);
                    if (pid != 0x00) return false;
                    int n = ReadVarInt(ns);
                    byte[] jb = new byte[n];
                    int off = 0;
                    while (off < n)
                    {
                        int rr = ns.Read(jb, off, n - off);
                        if (rr <= 0) return false;
                        off += rr;
                    }
                    // The round-trip time includes the connect and the full response read.
                    ms = (int)sw.ElapsedMilliseconds;

                    var root = Obj(Js().DeserializeObject(Encoding.UTF8.GetString(jb)));
                    var pl = Obj(root["players"]);
                    online = (int)Num(pl, "online");
                    max = (int)Num(pl, "max");

                    // A malformed description, sample or version only loses those fields. The
                    // player counts are still returned.
                    try
                    {
                        StringBuilder sb = new StringBuilder();
                        FlattenText(root.ContainsKey("description") ? root["description"] : null, sb);
                        // Removes "§" formatting codes along with the character after each one,
                        // and keeps only the first line.
                        string motd = Regex.Replace(sb.ToString(), "§.", "").Replace("\r", "").Trim();
                        int nl = motd.IndexOf('\n');
                        if (nl >= 0) motd = motd.Substring(0, nl);
                        LastMotd = motd;

                        List<string> names = new List<string>();
                        foreach (var x in Arr(pl.ContainsKey("sample") ? pl["sample"] : null))
                        {
                            string nm = Str(Obj(x), "name");
                            if (nm != null) names.Add(nm);
                        }
                        LastNames = names.ToArray();

                        var verObj = Obj(root.ContainsKey("version") ? root["version"] : null);
                        LastVersion = Str(verObj, "name") ?? "";
                    }
                    catch { }
                    return true;
                }
            }
            catch (Exception e) { PingError = e.GetType().Name + ": " + e.Message; return false; }
        }

        // === новости лаунчера ===
        public static List<string[]> FetchNews()
        {
            var list = new List<string[]>();
            try
            {
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(UpdateBase + "news.txt");
                req.Timeout = 4000; req.ReadWriteTimeout = 4000; req.UserAgent = "MelroTroLauncher/" + AppVersion;
                using (WebResponse resp = req.GetResponse())
                using (StreamReader r = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                {
                    string line;
                    while ((line = r.ReadLine()) != null)
                    {
                        line = line.Trim();
                        if (line.Length == 0 || line.StartsWith("#")) continue;
                        // The format is "a|b|c". Splitting into at most 3 parts lets the third
                        // part contain '|'. Lines without '|' are skipped. Any error returns what
                        // was read so far.
                        string[] p = line.Split(new char[] { '|' }, 3);
                        if (p.Length >= 2) list.Add(new string[] { p[0].Trim(), p[1].Trim(), p.Length > 2 ? p[2].Trim() : "" });
                    }
                }
            }
            catch { }
            return list;
        }

        public static string RemoteVersion()
        {
            try
            {
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(UpdateBase + "version.txt");
                req.Timeout = 4000; req.ReadWriteTimeout = 4000; req.UserAgent = "MelroTroLauncher/" + AppVersion;
                using (WebResponse resp = req.GetResponse())
                using (StreamReader r = new StreamReader(resp.GetResponseStream()))
                    return r.ReadToEnd().Trim();
            }
            catch { return ""; }
        }

        /// <summary>
        /// Compares versions numerically, so "1.10.0" is newer than "1.9.0". An unparsable string,
        /// such as the "" returned by RemoteVersion on failure, gives false.
        /// </summary>
        public static bool Newer(string remote, string local)
        {
            try { return new Version(remote) > new Version(local); }
            catch { return false; }
        }

        public void DownloadTo(string url, string path)
        {
            DownloadFile(url, path);
        }

        public static string LogTail(string root, int n)
        {
            try
            {
                string f = Path.Combine(root, "game", "launcher_last.log");
                if (!File.Exists(f)) return "";
                string[] all = File.ReadAllLines(f);
                // Returns the last n lines, or the whole file when it has fewer than n lines.
                return string.Join("\n", all.Skip(Math.Max(0, all.Length - n)).ToArray());
            }
            catch { return ""; }
        }

        /// <summary>
        /// Strict marks libraries and the client jar, which are always hash-checked when cached.
        /// Assets are hash-checked only when Verify is set.
        /// </summary>
        class Item
        {
            public string Url, Path, Sha1;
            public long Size;
            public bool Strict;
        }
    }
}
