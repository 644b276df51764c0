/*
 * Given --dry as the first argument, loads the saved settings and prints the command that
 * launcher.Run(true, …) builds, without opening a window; otherwise it shows MainForm.
 */
using System;
using System.Windows.Forms;

namespace MelroTro
{
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            if (args.Length > 0 && args[0] == "--dry")
            {
                MinecraftLauncher launcher = new MinecraftLauncher();
                launcher.LoadCfg();
                string cmd;
                launcher.Run(true, out cmd);
                Console.WriteLine(cmd);
                return;
            }
            Application.EnableVisualStyles();
            Application.Run(new MainForm());
        }
    }
}
