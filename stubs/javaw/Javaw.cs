// Stand-in for Java 21 running the Minecraft client (bin/javaw.exe in the Java zip of the download stand-in):
// prints what the launcher handed it and exits with 0, or with the code in MELROTRO_GAME_EXIT.
using System;
using System.IO;

namespace MelroTro.Stubs
{
    static class Javaw
    {
        const string ExitVariable = "MELROTRO_GAME_EXIT";

        static int Main(string[] args)
        {
            string main = null;
            for (int i = 0; i < args.Length; i++)
            {
                if (main != null)
                {
                    if ((args[i] == "--username" || args[i] == "--uuid" || args[i] == "--quickPlayMultiplayer") && i + 1 < args.Length)
                        Console.WriteLine(args[i].Substring(2) + " " + args[++i]);
                }
                else if (args[i].StartsWith("-Xmx"))
                    Console.WriteLine("Xmx " + args[i].Substring(4));
                else if (args[i] == "-cp" && i + 1 < args.Length)
                {
                    foreach (string p in args[++i].Split(';'))
                        Console.WriteLine("cp " + (File.Exists(p) ? "ok " : "missing ") + p);
                }
                else if (!args[i].StartsWith("-"))
                {
                    main = args[i];
                    Console.WriteLine("main " + main);
                }
            }
            int code;
            if (!int.TryParse(Environment.GetEnvironmentVariable(ExitVariable), out code)) code = 0;
            if (code != 0) Console.Error.WriteLine("game stand-in: exit code " + code);
            return code;
        }
    }
}
