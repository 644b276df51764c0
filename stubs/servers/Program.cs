// Starts the stand-ins for stubs/start:
// MelroTro.Stubs.exe <download port> <update port> <game server port> <update folder> [pause in ms per 64 KB]
using System;
using System.IO;
using System.Threading;

namespace MelroTro.Stubs
{
    static class Program
    {
        static void Main(string[] args)
        {
            HttpStub downloads = new HttpStub(int.Parse(args[0]));
            MojangStub.Generate(downloads, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "javaw.exe"));
            if (args.Length > 4) downloads.Pace = int.Parse(args[4]);
            HttpStub update = new HttpStub(int.Parse(args[1]));
            update.Folder = args[3];
            GameServerStub game = new GameServerStub(int.Parse(args[2]));
            game.Names = new[] { "Steve", "Alex", "Herobrine" };
            Console.WriteLine("stand-ins ready: downloads " + downloads.Base + ", update " + update.Base + HttpStub.FolderPath + ", game server 127.0.0.1:" + args[2]);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
