/*
 * Drives MainForm through Key, which takes one typed character at a time, and through StepRam,
 * over a launcher rooted in a fresh temporary folder, then checks the launcher's fields, the
 * form's status text and launcher.cfg.
 */
using System;
using System.IO;
using Xunit;

namespace MelroTro.Tests
{
    // The window's own rules: the nick field, the refused nick, the RAM steps and their save.
    public class FormTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own folder and config.
        /// </summary>
        readonly string root = Path.Combine(Path.GetTempPath(), "melrotro-test-" + Guid.NewGuid().ToString("N"));
        readonly MinecraftLauncher launcher;
        readonly MainForm form;

        public FormTests()
        {
            Directory.CreateDirectory(root);
            // a closed local port, so that the form's status ping calls nothing outside
            File.WriteAllText(Path.Combine(root, "launcher.cfg"), "server=127.0.0.1:9\r\n");
            launcher = new MinecraftLauncher { Root = root };
            form = new MainForm(launcher);
        }

        public void Dispose()
        {
            form.Dispose();
            Directory.Delete(root, true);
        }

        [Fact]
        public void NickFieldTakesSixteenAndRefusesABadNick()
        {
            // The 19 characters are typed but the field stops at 16, leaving "Steve_1234567890".
            foreach (char c in "Steve_1234567890xyz") form.Key(c);
            Assert.Equal("Steve_1234567890", launcher.Nick);
            // Fourteen backspaces cut the 16 characters down to "St", é makes "Sté", and \r
            // presses Enter on a nick with a letter outside the rule.
            foreach (char c in "\b\b\b\b\b\b\b\b\b\b\b\b\b\bé\r") form.Key(c);
            Assert.Equal("Sté", launcher.Nick);
            Assert.Contains("от 3 до 16", form.Status);
            Assert.DoesNotContain("nick=", File.ReadAllText(launcher.CfgPath));
            // The refused nick is neither saved nor launched, so no game folder appears.
            Assert.False(Directory.Exists(Path.Combine(root, "game")));
        }

        [Fact]
        public void RamStepsStayInRangeAndAreSaved()
        {
            form.StepRam(-1);
            Assert.Equal(0, launcher.RamGb);
            for (int i = 0; i < 20; i++) form.StepRam(1);
            // Twenty steps up stop at 16, just as a step down from 0 stayed at 0.
            Assert.Equal(16, launcher.RamGb);
            form.StepRam(-1);
            // A fresh launcher reading the file sees 15, so each step is written to launcher.cfg
            // at once.
            MinecraftLauncher saved = new MinecraftLauncher { Root = root };
            saved.LoadCfg();
            Assert.Equal(15, saved.RamGb);
        }
    }
}
