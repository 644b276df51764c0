// Stand-in for the Minecraft game server's status ping: answers the handshake and the status request on 127.0.0.1
// with a status JSON built from its fields.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Web.Script.Serialization;

namespace MelroTro.Stubs
{
    public class GameServerStub : IDisposable
    {
        readonly TcpListener listener;
        public string Motd = "§6MelroTro§r", Extra = " — хэллоуин", Version = MojangStub.Version;
        public int Max = 50;
        public string[] Names = new string[0];

        public GameServerStub(int port)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            HttpStub.Serve(listener.AcceptTcpClient, Answer);
        }

        void Answer(TcpClient c)
        {
            using (c)
            {
                try
                {
                    Stream s = c.GetStream();
                    // the handshake's contents, including its next state, are ignored, and the
                    // connection closes after the status response without answering the ping
                    // packet that a real Minecraft server echoes
                    Skip(s, ReadVarInt(s)); // handshake
                    Skip(s, ReadVarInt(s)); // status request
                    var sample = new List<object>();
                    foreach (string n in Names) sample.Add(MojangStub.D("name", n, "id", Guid.NewGuid().ToString()));
                    var status = MojangStub.D("version", MojangStub.D("name", Version, "protocol", 767),
                        "players", MojangStub.D("max", Max, "online", Names.Length, "sample", sample),
                        "description", MojangStub.D("text", Motd, "extra", new object[] { MojangStub.D("text", Extra) }));
                    byte[] json = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(status));
                    MemoryStream body = new MemoryStream();
                    WriteVarInt(body, 0x00);
                    WriteVarInt(body, json.Length);
                    body.Write(json, 0, json.Length);
                    MemoryStream pk = new MemoryStream();
                    WriteVarInt(pk, (int)body.Length);
                    body.WriteTo(pk);
                    pk.WriteTo(s);
                }
                catch { }
            }
        }

        static void Skip(Stream s, int n)
        {
            byte[] b = new byte[n];
            for (int off = 0; off < n; )
            {
                int r = s.Read(b, off, n - off);
                if (r <= 0) throw new EndOfStreamException();
                off += r;
            }
        }

        static int ReadVarInt(Stream s)
        {
            int v = 0;
            for (int pos = 0; pos < 35; pos += 7)
            {
                int b = s.ReadByte();
                if (b < 0) throw new EndOfStreamException();
                v |= (b & 0x7F) << pos;
                if ((b & 0x80) == 0) return v;
            }
            throw new IOException("varint");
        }

        static void WriteVarInt(Stream s, int v)
        {
            uint u = (uint)v;
            while ((u & ~0x7Fu) != 0)
            {
                s.WriteByte((byte)((u & 0x7F) | 0x80));
                u >>= 7;
            }
            s.WriteByte((byte)u);
        }

        public void Dispose()
        {
            listener.Stop();
        }
    }
}
