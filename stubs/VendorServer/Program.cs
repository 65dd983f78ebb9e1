// Stand-in for the vendor's server, for runs and tests off the farm. It listens on 127.0.0.1 only.
// Usage: VendorServer.exe PORT ROOT
// - GET  /deodorization/register?uid=ID   always refuses: {"code":1,"msg":...}
// - POST /deodorization/sample, /deodorization/notice   accepted ({"code":0}) and printed
// - GET  any other path   the file under ROOT, such as deodorization/version.json and the
//   installer it names; 404 where there is none.
using System;
using System.IO;
using System.Net;
using System.Text;

namespace VendorServer
{
    class Program
    {
        static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("usage: VendorServer.exe PORT ROOT");
                return 2;
            }
            string root = Path.GetFullPath(args[1]);
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + args[0] + "/");
            listener.Start();
            Console.WriteLine("VendorServer: http://127.0.0.1:{0}/ serving {1}", args[0], root);
            while (true)
            {
                HttpListenerContext ctx = listener.GetContext();
                try
                {
                    Handle(ctx, root);
                }
                catch (Exception e)
                {
                    Console.WriteLine("error: " + e.Message);
                }
                finally
                {
                    ctx.Response.Close();
                }
            }
        }

        static void Handle(HttpListenerContext ctx, string root)
        {
            string path = ctx.Request.Url.AbsolutePath;
            string body;
            using (var reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8))
            {
                body = reader.ReadToEnd();
            }
            Console.WriteLine("{0} {1} {2}", ctx.Request.HttpMethod, ctx.Request.Url.PathAndQuery, body);

            if (path == "/deodorization/register")
            {
                Reply(ctx, 200, "application/json", "{\"code\":1,\"msg\":\"设备未注册\"}");
            }
            else if (ctx.Request.HttpMethod == "POST" && (path == "/deodorization/sample" || path == "/deodorization/notice"))
            {
                Reply(ctx, 200, "application/json", "{\"code\":0}");
            }
            else
            {
                string file = Path.GetFullPath(Path.Combine(root, Uri.UnescapeDataString(path).TrimStart('/')));
                if (file.StartsWith(root) && File.Exists(file))
                {
                    byte[] data = File.ReadAllBytes(file);
                    ctx.Response.StatusCode = 200;
                    ctx.Response.ContentLength64 = data.Length;
                    ctx.Response.OutputStream.Write(data, 0, data.Length);
                }
                else
                {
                    Reply(ctx, 404, "text/plain", "not found");
                }
            }
        }

        static void Reply(HttpListenerContext ctx, int status, string type, string text)
        {
            byte[] data = Encoding.UTF8.GetBytes(text);
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = type + "; charset=utf-8";
            ctx.Response.ContentLength64 = data.Length;
            ctx.Response.OutputStream.Write(data, 0, data.Length);
        }
    }
}
