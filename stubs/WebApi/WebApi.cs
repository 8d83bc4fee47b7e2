// Stand-in for the remote web APIs that the host points the library at (the betting exchange's
// JSON API with its stream and timeline endpoints, the Sofascore API, the API of ApiLayback),
// which can't be had here. It listens on 127.0.0.1 and the port given as its argument, and
// answers every GET and POST with a JSON text built from the request it got: method, path with
// query, headers and body.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

namespace WebApi
{
    public static class WebApi
    {
        public static void Main(string[] args)
        {
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + args[0] + "/");
            listener.Start();
            Console.WriteLine("Listening on http://127.0.0.1:" + args[0] + "/");
            JavaScriptSerializer json = new JavaScriptSerializer();
            while (true)
            {
                HttpListenerContext ctx = listener.GetContext();
                HttpListenerRequest pedido = ctx.Request;
                string corpo;
                using (StreamReader sr = new StreamReader(pedido.InputStream, pedido.ContentEncoding))
                    corpo = sr.ReadToEnd();
                byte[] resposta = Encoding.UTF8.GetBytes(json.Serialize(new Dictionary<string, object>
                {
                    { "method", pedido.HttpMethod },
                    { "path", pedido.Url.PathAndQuery },
                    { "headers", pedido.Headers.AllKeys.ToDictionary(k => k, k => pedido.Headers[k]) },
                    { "body", corpo },
                }));
                ctx.Response.ContentType = "application/json; charset=utf-8";
                ctx.Response.OutputStream.Write(resposta, 0, resposta.Length);
                ctx.Response.Close();
            }
        }
    }
}
