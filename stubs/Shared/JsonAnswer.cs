// Shared by the server stand-ins (stubs/ProServer, stubs/GenesisGateway): writes one JSON answer.
using System.Net;
using System.Text;

namespace StandIns
{
    internal static class JsonAnswer
    {
        public static void Send(HttpListenerContext context, int status, string json)
        {
            byte[] body = Encoding.UTF8.GetBytes(json);
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            context.Response.ContentLength64 = body.Length;
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }
    }
}
