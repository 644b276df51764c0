// Stand-in for Mojang's servers (version manifest, version JSON, libraries, client jar, asset index and objects)
// and Adoptium's Java 21 zip: made at start and put on an HttpStub; every SHA-1 and size is computed from the bytes served.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace MelroTro.Stubs
{
    public static class MojangStub
    {
        public const string Version = "1.21.11";

        public static void Generate(HttpStub s, string javaw)
        {
            var libs = new List<object>();
            libs.Add(Library(s, "com.mojang:brigadier:1.3.10", "com/mojang/brigadier/1.3.10/brigadier-1.3.10.jar",
                Jar("com/mojang/brigadier/Message.class", 20000), null));
            libs.Add(Library(s, "ca.weblite:java-objc-bridge:1.1", "ca/weblite/java-objc-bridge/1.1/java-objc-bridge-1.1.jar",
                Jar("ca/weblite/objc/Client.class", 8000), new object[] { D("action", "allow", "os", D("name", "osx")) }));
            libs.Add(Library(s, "org.lwjgl:lwjgl:3.3.3:natives-windows", "org/lwjgl/lwjgl/3.3.3/lwjgl-3.3.3-natives-windows.jar",
                Jar("windows/x64/org/lwjgl/lwjgl.dll", 300000, "META-INF/MANIFEST.MF", 100), null));
            libs.Add(Library(s, "org.lwjgl:lwjgl:3.3.3:natives-windows-arm64", "org/lwjgl/lwjgl/3.3.3/lwjgl-3.3.3-natives-windows-arm64.jar",
                Jar("windows/arm64/org/lwjgl/lwjgl.dll", 300000), null));

            var objects = new Dictionary<string, object>();
            foreach (string name in new[] { "minecraft/lang/ru_ru.json", "minecraft/sounds/ambient/cave/cave1.ogg", "icons/icon_32x32.png", "minecraft/sounds/music/game/halloween.ogg" })
            {
                byte[] b = Bytes(name, name.EndsWith(".ogg") ? 3000000 : 40000);
                string h = Sha1(b);
                s.Files["assets/" + h.Substring(0, 2) + "/" + h] = b;
                objects[name] = D("hash", h, "size", b.Length);
            }

            var game = new List<object> { "--username", "${auth_player_name}", "--version", "${version_name}", "--gameDir", "${game_directory}",
                "--assetsDir", "${assets_root}", "--assetIndex", "${assets_index_name}", "--uuid", "${auth_uuid}", "--accessToken", "${auth_access_token}",
                "--clientId", "${clientid}", "--xuid", "${auth_xuid}", "--userType", "${user_type}", "--versionType", "${version_type}" };
            game.Add(D("rules", Feature("is_demo_user"), "value", "--demo"));
            game.Add(D("rules", Feature("has_custom_resolution"), "value", new object[] { "--width", "${resolution_width}", "--height", "${resolution_height}" }));
            game.Add(D("rules", Feature("is_quick_play_multiplayer"), "value", new object[] { "--quickPlayMultiplayer", "${quickPlayMultiplayer}" }));
            var jvm = new List<object> { D("rules", new object[] { D("action", "allow", "os", D("name", "windows")) }, "value", "-XX:HeapDumpPath=MojangTricksIntelDriversForPerformance_javaw.exe_minecraft.exe.heapdump"),
                "-Djava.library.path=${natives_directory}", "-Dminecraft.launcher.brand=${launcher_name}", "-cp", "${classpath}" };

            var version = D("id", Version, "type", "release", "mainClass", "net.minecraft.client.main.Main",
                "assetIndex", Put(s, "indexes/27.json", Json(D("objects", objects)), "id", "27"),
                "downloads", D("client", Put(s, "versions/" + Version + "/client.jar", Jar("net/minecraft/client/main/Main.class", 6000000))),
                "libraries", libs, "arguments", D("game", game, "jvm", jvm));
            var versions = new List<object>();
            foreach (string id in new[] { Version, "1.21.10" })
                versions.Add(D("id", id, "type", "release", "url", Put(s, "v1/" + id + ".json", Json(version))["url"]));
            s.Files["mc/version_manifest_v2.json"] = Json(D("latest", D("release", Version), "versions", versions));

            // about the size of a real JRE, which the launcher's progress counts on
            s.Files["java/jre.zip"] = Zip("jdk-21.0.5+11-jre/bin/javaw.exe", File.ReadAllBytes(javaw), "jdk-21.0.5+11-jre/lib/modules", Bytes("modules", 40000000));
        }

        public static Dictionary<string, object> D(params object[] kv)
        {
            var d = new Dictionary<string, object>();
            for (int i = 0; i < kv.Length; i += 2) d[(string)kv[i]] = kv[i + 1];
            return d;
        }

        static object[] Feature(string name)
        {
            return new object[] { D("action", "allow", "features", D(name, true)) };
        }

        static Dictionary<string, object> Library(HttpStub s, string name, string path, byte[] jar, object[] rules)
        {
            var lib = D("name", name, "downloads", D("artifact", Put(s, "libraries/" + path, jar, "path", path)));
            if (rules != null) lib["rules"] = rules;
            return lib;
        }

        // serves the bytes and gives their download entry: url, sha1, size and the extra keys
        static Dictionary<string, object> Put(HttpStub s, string path, byte[] b, params object[] extra)
        {
            s.Files[path] = b;
            var d = D(extra);
            d["url"] = s.Base + path;
            d["sha1"] = Sha1(b);
            d["size"] = b.Length;
            return d;
        }

        static byte[] Json(object o)
        {
            return Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(o));
        }

        static byte[] Bytes(string seed, int n)
        {
            byte[] b = new byte[n];
            new Random(seed.GetHashCode()).NextBytes(b);
            return b;
        }

        // a jar of generated entries: name, size, name, size...
        static byte[] Jar(params object[] entries)
        {
            var parts = new object[entries.Length];
            for (int i = 0; i < entries.Length; i += 2)
            {
                parts[i] = entries[i];
                // Entries hold random bytes rather than compiled classes or native libraries,
                // unlike the real jars.
                parts[i + 1] = Bytes((string)entries[i], (int)entries[i + 1]);
            }
            return Zip(parts);
        }

        static byte[] Zip(params object[] entries)
        {
            MemoryStream ms = new MemoryStream();
            using (ZipArchive z = new ZipArchive(ms, ZipArchiveMode.Create, true))
                for (int i = 0; i < entries.Length; i += 2)
                {
                    byte[] b = (byte[])entries[i + 1];
                    using (Stream e = z.CreateEntry((string)entries[i], CompressionLevel.NoCompression).Open())
                        e.Write(b, 0, b.Length);
                }
            return ms.ToArray();
        }

        public static string Sha1(byte[] b)
        {
            using (SHA1 sha = SHA1.Create())
                return BitConverter.ToString(sha.ComputeHash(b)).Replace("-", "").ToLowerInvariant();
        }
    }
}
