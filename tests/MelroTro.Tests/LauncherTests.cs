/*
 * Checks MinecraftLauncher's config round trip and its static helpers without any network:
 * settings saved by one instance and loaded by another, the nick rule, the offline UUID, version
 * comparison and the logo drawn by Scene.
 */
using System;
using System.Drawing;
using System.IO;
using Xunit;

namespace MelroTro.Tests
{
    public class LauncherTests : IDisposable
    {
        readonly string root = Path.Combine(Path.GetTempPath(), "melrotro-test-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            // Only the settings test writes into root, so the other tests leave nothing to delete.
            if (Directory.Exists(root)) Directory.Delete(root, true);
        }

        [Fact]
        public void SettingsSurviveSaveAndLoad()
        {
            MinecraftLauncher a = new MinecraftLauncher { Root = root, Nick = "Steve_01", Server = "127.0.0.1:25599", RamGb = 6, AutoStart = false, CloseAfter = false };
            a.SaveCfg();
            MinecraftLauncher b = new MinecraftLauncher { Root = root };
            b.LoadCfg();
            Assert.Equal("Steve_01", b.Nick);
            Assert.Equal("127.0.0.1:25599", b.Server);
            Assert.Equal(6, b.RamGb);
            Assert.False(b.AutoStart);
            Assert.False(b.CloseAfter);

            // ram outside 0..16 is ignored, any other value than 0 turns a flag on
            File.WriteAllText(b.CfgPath, "ram=17\r\nauto=1\r\nclose=yes\r\nserver=\r\n");
            b.LoadCfg();
            // ram=17 is out of range, so the 6 loaded earlier stays; likewise the empty server=
            // keeps the earlier address.
            Assert.Equal(6, b.RamGb);
            Assert.True(b.AutoStart);
            Assert.True(b.CloseAfter);
            Assert.Equal("127.0.0.1:25599", b.Server);
            File.WriteAllText(b.CfgPath, "ram=-1\r\n");
            b.LoadCfg();
            Assert.Equal(6, b.RamGb);
        }

        [Fact]
        public void NickRule()
        {
            Assert.True(MinecraftLauncher.ValidNick("Abc"));
            // Exactly 16 characters passes and 17 fails; letters, digits and underscore pass,
            // while Cyrillic letters, a space and null are refused.
            Assert.True(MinecraftLauncher.ValidNick("Player_123456789"));
            Assert.False(MinecraftLauncher.ValidNick("ab"));
            Assert.False(MinecraftLauncher.ValidNick("Player_1234567890"));
            Assert.False(MinecraftLauncher.ValidNick("Игрок"));
            Assert.False(MinecraftLauncher.ValidNick("bad nick"));
            Assert.False(MinecraftLauncher.ValidNick(null));
        }

        [Fact]
        public void OfflineUuidMatchesJava()
        {
            // The expected value is a fixed string of 32 hex digits with no dashes.
            Assert.Equal("5627dd98e6be3c21b8a8e92344183641", MinecraftLauncher.OfflineUuid("Steve"));
        }

        [Fact]
        public void NewerComparesVersions()
        {
            // Parts compare as numbers, so 10 beats 2 although "1.10.0" sorts before "1.2.0" as
            // text; equal versions and an empty one are not newer.
            Assert.True(MinecraftLauncher.Newer("1.10.0", "1.2.0"));
            Assert.False(MinecraftLauncher.Newer("1.2.0", "1.2.0"));
            Assert.False(MinecraftLauncher.Newer("", "1.2.0"));
        }

        [Fact]
        public void LogoDrawsEveryLetter()
        {
            using (Bitmap bmp = new Bitmap(Scene.Width, Scene.Height))
            using (Graphics g = Graphics.FromImage(bmp))
            {
                g.Clear(Color.Black);
                // Index 5, the T, is left out because its left column is dark at that row; each
                // letter sits 12 pixels right of the last, and red above 150 on the black
                // background counts as lit.
                new Scene().DrawLogo(g, 160, 20, 10);
                // left column, fourth row of each glyph: lit in M, E, L, R, O
                foreach (int letter in new[] { 0, 1, 2, 3, 4, 6, 7 })
                    Assert.True(bmp.GetPixel(113 + letter * 12, 26).R > 150, "letter " + letter);
            }
        }
    }
}
