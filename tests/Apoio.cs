using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

// The jobs share the process's windows and working directory, so the tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace LaybackThreads.Tests
{
    internal static class Apoio
    {
        // Waits at most 10 seconds for the condition, pumping the window messages meanwhile.
        public static bool Esperar(Func<bool> condicao)
        {
            Stopwatch relogio = Stopwatch.StartNew();
            while (!condicao())
            {
                if (relogio.ElapsedMilliseconds > 10000)
                    return false;
                Application.DoEvents();
                Thread.Sleep(10);
            }
            return true;
        }

        public static string NovaPasta()
        {
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
        }

        // A loopback URL on a port that nothing listens on: a connection is refused until a server takes it.
        public static string UrlLivre()
        {
            TcpListener tl = new TcpListener(IPAddress.Loopback, 0);
            tl.Start();
            int porta = ((IPEndPoint)tl.LocalEndpoint).Port;
            tl.Stop();
            return "http://127.0.0.1:" + porta + "/";
        }
    }

    // The host's window: keeps the tag (wParam) and the text (lParam) of each WM_USER message.
    internal class Janela : NativeWindow, IDisposable
    {
        public const uint WM_USER = 0x0400;
        private readonly List<string[]> mensagens = new List<string[]>();

        public Janela()
        {
            CreateHandle(new CreateParams { Caption = "" });
        }

        public int al_handle
        {
            get { return Handle.ToInt32(); }
        }

        protected override void WndProc(ref Message m)
        {
            if (m.Msg == WM_USER)
            {
                lock (mensagens)
                    mensagens.Add(new[] { Marshal.PtrToStringUni(m.WParam), Marshal.PtrToStringUni(m.LParam) });
            }
            else
                base.WndProc(ref m);
        }

        public List<string[]> Esperar(int quantas)
        {
            Apoio.Esperar(() => { lock (mensagens) return mensagens.Count >= quantas; });
            lock (mensagens)
                return new List<string[]>(mensagens);
        }

        // Mono's DestroyHandle takes every window for a control's, so the handle is only released.
        public void Dispose()
        {
            ReleaseHandle();
        }
    }

    // An HTTP server on 127.0.0.1 that records the one request it gets and answers a given body.
    internal class Servidor : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        public readonly string Url;
        public volatile string Metodo;
        public NameValueCollection Cabecalhos;
        public string Corpo;

        public Servidor(string resposta)
        {
            Url = Apoio.UrlLivre();
            listener.Prefixes.Add(Url);
            listener.Start();
            Task.Run(() =>
            {
                HttpListenerContext ctx = listener.GetContext();
                Cabecalhos = new NameValueCollection(ctx.Request.Headers);
                using (StreamReader sr = new StreamReader(ctx.Request.InputStream))
                    Corpo = sr.ReadToEnd();
                Metodo = ctx.Request.HttpMethod;
                byte[] bytes = Encoding.UTF8.GetBytes(resposta);
                ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                ctx.Response.Close();
            });
        }

        public void Dispose()
        {
            listener.Close();
        }
    }
}
