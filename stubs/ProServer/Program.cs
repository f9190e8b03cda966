// Stand-in for the LSA Pro licence server, on 127.0.0.1 at the port given: ProServer.exe <port>.
// Point the installer at it with LSA_PRO_SERVER=http://127.0.0.1:<port>. /api/status answers 200;
// /api/exchange, /api/redeem and /api/refresh always refuse. It never issues a token.
using System;
using System.Net;
using StandIns;

namespace ProServer
{
    internal static class Program
    {
        static void Main(string[] args)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + int.Parse(args[0]) + "/");
            listener.Start();
            Console.WriteLine("Licence server stand-in on http://127.0.0.1:" + args[0] + " (refuses every activation)");
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                string path = context.Request.Url.AbsolutePath;
                Console.WriteLine(context.Request.HttpMethod + " " + path);
                switch (path)
                {
                    case "/api/status": JsonAnswer.Send(context, 200, "{\"ok\":true}"); break;
                    case "/api/redeem": JsonAnswer.Send(context, 400, "{\"error\":\"invalid_code\"}"); break;
                    case "/api/exchange": JsonAnswer.Send(context, 400, "{\"error\":\"invalid_grant\"}"); break;
                    case "/api/refresh": JsonAnswer.Send(context, 401, "{\"error\":\"invalid_refresh\"}"); break;
                    default: JsonAnswer.Send(context, 404, "{\"error\":\"not_found\"}"); break;
                }
            }
        }
    }
}
