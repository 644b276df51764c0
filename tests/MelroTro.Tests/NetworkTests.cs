using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using MelroTro.Stubs;
using Xunit;

namespace MelroTro.Tests
{
    // The launcher's network jobs against the stand-ins of its servers, started here on free ports.
    public class NetworkTests : IDisposable
    {
        readonly string root = Path.Combine(Path.GetTempPath(), "melrotro-test-" + Guid.NewGuid().ToString("N"));
        readonly HttpStub downloads = new HttpStub(FreePort()), update = new HttpStub(FreePort());
        readonly int gamePort = FreePort();
        readonly GameServerStub game;
        readonly MinecraftLauncher launcher;

        public NetworkTests()
        {
            MojangStub.Generate(downloads, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "javaw.exe"));
            update.Folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "launcher");
            game = new GameServerStub(gamePort);
            MinecraftLauncher.Manifest = downloads.Base + "mc/version_manifest_v2.json";
            MinecraftLauncher.JavaUrl = downloads.Base + "java/jre.zip";
            MinecraftLauncher.AssetBase = downloads.Base + "assets/";
            MinecraftLauncher.UpdateBase = update.Base + HttpStub.FolderPath;
            launcher = new MinecraftLauncher { Root = root, Nick = "Steve", Server = "127.0.0.1:" + gamePort };
        }

        public void Dispose()
        {
            downloads.Dispose();
            update.Dispose();
            game.Dispose();
            if (Directory.Exists(root)) Directory.Delete(root, true);
        }

        /// <summary>
        /// Port 0 lets the system choose a free port, which is read back and released for a stub to
        /// bind.
        /// </summary>
        static int FreePort()
        {
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        /// <summary>
        /// Maps a served key such as "libraries/a/b.jar" to the same relative path under root.
        /// </summary>
        string Local(string served)
        {
            return Path.Combine(root, served.Replace('/', Path.DirectorySeparatorChar));
        }

        string[] AssetFiles()
        {
            return Directory.GetFiles(Path.Combine(root, "assets", "objects"), "*", SearchOption.AllDirectories);
        }

        [Fact]
        public void RunDownloadsEverythingAndStartsTheGame()
        {
            var progress = new List<double>();
            launcher.Report = delegate(string s, double d) { lock (progress) progress.Add(d); };
            string cmd;
            Process game = launcher.Run(false, true, out cmd);
            game.WaitForExit();

            Assert.True(File.Exists(Path.Combine(root, "runtime", "jre", "bin", "javaw.exe")));
            foreach (var f in downloads.Files.Where(f => f.Key.StartsWith("libraries/")))
            {
                // Libraries whose key names objc-bridge or arm64 must stay absent; every other
                // served library must be on disk with the served SHA-1.
                bool skipped = f.Key.Contains("objc-bridge") || f.Key.Contains("arm64");
                Assert.Equal(!skipped, File.Exists(Local(f.Key)));
                if (!skipped) Assert.Equal(MojangStub.Sha1(f.Value), MojangStub.Sha1(File.ReadAllBytes(Local(f.Key))));
            }
            // The served client.jar is saved under the version's own name, 1.21.11.jar.
            Assert.Equal(MojangStub.Sha1(downloads.Files["versions/1.21.11/client.jar"]),
                MojangStub.Sha1(File.ReadAllBytes(Path.Combine(root, "versions", "1.21.11", "1.21.11.jar"))));
            Assert.Equal(4, AssetFiles().Length);
            foreach (string a in AssetFiles())
                Assert.Equal(Path.GetFileName(a), MojangStub.Sha1(File.ReadAllBytes(a)));
            string[] natives = Directory.GetFiles(Path.Combine(root, "versions", "1.21.11", "natives"));
            // Exactly one file, lwjgl.dll, must end up in the natives folder.
            Assert.Equal(new[] { "lwjgl.dll" }, natives.Select(Path.GetFileName).ToArray());
            // Progress must be reported more than twice and end above where it began.
            Assert.True(progress.Count > 2 && progress.Last() > progress.First());

            string log = MinecraftLauncher.LogTail(root, 20);
            Assert.Contains("main net.minecraft.client.main.Main", log);
            Assert.Contains("username Steve", log);
            Assert.Contains("uuid " + MinecraftLauncher.OfflineUuid("Steve"), log);
            Assert.Contains("quickPlayMultiplayer 127.0.0.1:" + gamePort, log);
            Assert.DoesNotContain("cp missing", log);
            // once the game has ended, the launcher holds the log no longer
            File.Open(Path.Combine(root, "game", "launcher_last.log"), FileMode.Open, FileAccess.ReadWrite, FileShare.None).Dispose();
        }

        [Fact]
        public void DryRunGivesTheCommandLineAndDownloadsNoGameFile()
        {
            launcher.RamGb = 5;
            string cmd;
            // The dry run returns no process and creates no library, runtime or asset-object
            // folder, yet still gives the full command line.
            Assert.Null(launcher.Run(true, out cmd));
            Assert.False(Directory.Exists(Path.Combine(root, "libraries")));
            Assert.False(Directory.Exists(Path.Combine(root, "runtime")));
            Assert.False(Directory.Exists(Path.Combine(root, "assets", "objects")));
            Assert.Contains(" -Xmx5G ", cmd);
            Assert.Contains("--username Steve ", cmd);
            Assert.Contains("--uuid " + MinecraftLauncher.OfflineUuid("Steve"), cmd);
            Assert.Contains("--quickPlayMultiplayer 127.0.0.1:" + gamePort, cmd);
            Assert.DoesNotContain("--demo", cmd);
            Assert.DoesNotContain("--width", cmd);
        }

        [Fact]
        public void PrepareOnlyVerifyAndCancel()
        {
            string cmd;
            // With false twice, Run only prepares: no process, no command and no game log.
            Assert.Null(launcher.Run(false, false, out cmd));
            Assert.Null(cmd);
            Assert.False(File.Exists(Path.Combine(root, "game", "launcher_last.log")));

            // a damaged asset of the same size is kept without Verify and downloaded again with it
            string asset = AssetFiles()[0];
            byte[] b = File.ReadAllBytes(asset);
            // Flipping one byte damages the asset while keeping its size.
            b[0] ^= 0xFF;
            File.WriteAllBytes(asset, b);
            launcher.Run(false, false, out cmd);
            Assert.NotEqual(Path.GetFileName(asset), MojangStub.Sha1(File.ReadAllBytes(asset)));
            launcher.Verify = true;
            launcher.Run(false, false, out cmd);
            Assert.Equal(Path.GetFileName(asset), MojangStub.Sha1(File.ReadAllBytes(asset)));

            File.Delete(asset);
            launcher.Stop = true;
            // With Stop set, Run throws OperationCanceledException before the deleted asset is
            // fetched again.
            Assert.Throws<OperationCanceledException>(() => launcher.Run(false, true, out cmd));
            Assert.False(File.Exists(asset));
        }

        [Fact]
        public void PingReadsTheServerStatus()
        {
            // The stub reads Names on every answer, so changing it after the stub has started
            // still takes effect.
            game.Names = new[] { "Steve", "Alex" };
            int online, max, ms;
            Assert.True(MinecraftLauncher.PingServer(launcher.Server, out online, out max, out ms));
            Assert.Equal(2, online);
            Assert.Equal(50, max);
            // The motd joins text and extra with the § codes dropped: "§6MelroTro§r" plus " —
            // хэллоуин" gives "MelroTro — хэллоуин".
            Assert.Equal("MelroTro — хэллоуин", MinecraftLauncher.LastMotd);
            Assert.Equal("1.21.11", MinecraftLauncher.LastVersion);
            Assert.Equal(new[] { "Steve", "Alex" }, MinecraftLauncher.LastNames);

            // A port just released has no listener, so the ping fails and leaves a non-empty
            // PingError.
            Assert.False(MinecraftLauncher.PingServer("127.0.0.1:" + FreePort(), out online, out max, out ms));
            Assert.NotEqual("", MinecraftLauncher.PingError);
        }

        [Fact]
        public void NewsVersionAndUpdateDownload()
        {
            // The news comes from the update server as three entries of date, title and text, and
            // the third entry's text is empty.
            List<string[]> news = MinecraftLauncher.FetchNews();
            Assert.Equal(3, news.Count);
            Assert.Equal(new[] { "31.10", "Хэллоуин на сервере", "Тыквы, летучие мыши, ночь" }, news[0]);
            Assert.Equal(new[] { "25.10", "Сервер обновлён до 1.21.11", "" }, news[2]);
            Assert.Equal("1.2.1", MinecraftLauncher.RemoteVersion());

            string got = Path.Combine(root, "new", "version.txt");
            // DownloadTo fetches version.txt into root/new without the test making any folder
            // first, and the bytes must match the served file.
            launcher.DownloadTo(MinecraftLauncher.UpdateBase + "version.txt", got);
            Assert.Equal(File.ReadAllBytes(Path.Combine(update.Folder, "version.txt")), File.ReadAllBytes(got));

            update.Dispose();
            // With the update server closed, news and version give an empty list and an empty
            // string instead of throwing.
            Assert.Empty(MinecraftLauncher.FetchNews());
            Assert.Equal("", MinecraftLauncher.RemoteVersion());
        }
    }
}
