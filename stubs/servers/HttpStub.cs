// Stand-in for the launcher's outside HTTP servers (Mojang's, Adoptium's and its own update server):
// serves files made in memory, and the files of one folder under /launcher/, on 127.0.0.1.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;

namespace MelroTro.Stubs
{
    public class HttpStub : IDisposable
    {
        public const string FolderPath = "launcher/";

        readonly HttpListener listener = new HttpListener();
        public readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();
        public readonly string Base;
        public string Folder;
        public int Pace; // ms of pause after each 64 KB sent, so that a download can be watched

        public HttpStub(int port)
        {
            Base = "http://127.0.0.1:" + port + "/";
            listener.Prefixes.Add(Base);
            listener.Start();
            Serve(listener.GetContext, Answer);
        }

        // takes connections on a background thread, until the listener is closed, and answers each on the thread pool
        internal static void Serve<T>(Func<T> accept, Action<T> answer)
        {
            Thread t = new Thread(delegate()
            {
                while (true)
                {
                    T c;
                    try { c = accept(); }
                    catch { return; }
                    ThreadPool.QueueUserWorkItem(delegate { answer(c); });
                }
            });
            t.IsBackground = true;
            t.Start();
        }

        void Answer(HttpListenerContext c)
        {
            try
            {
                string path = c.Request.Url.AbsolutePath.TrimStart('/');
                byte[] body;
                lock (Files) Files.TryGetValue(path, out body);
                if (body == null && Folder != null && path.StartsWith(FolderPath))
                {
                    string f = Path.Combine(Folder, path.Substring(FolderPath.Length));
                    if (File.Exists(f)) body = File.ReadAllBytes(f);
                }
                if (body == null)
                {
                    c.Response.StatusCode = 404;
                    return;
                }
                c.Response.ContentLength64 = body.Length;
                for (int off = 0; off < body.Length; off += 65536)
                {
                    c.Response.OutputStream.Write(body, off, Math.Min(65536, body.Length - off));
                    if (Pace > 0) Thread.Sleep(Pace);
                }
            }
            catch { }
            finally
            {
                try { c.Response.Close(); } catch { }
            }
        }

        public void Dispose()
        {
            listener.Close();
        }
    }
}
