// Stand-in for the Genesis gateway's account endpoint, on 127.0.0.1 at the port given:
//   GenesisGateway.exe <port> <key>=<availableUsd>[:hold] ...
// GET /v1/account with "Authorization: Bearer <key>" answers {"account":{"availableUsd":n,"paymentHold":b}}
// for a key given on the command line, and 401 for any other key. A game's LosSantosAlive.config line
// GenesisGatewayUrl=http://127.0.0.1:<port> points the installer's key check here.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using StandIns;

namespace GenesisGateway
{
    internal static class Program
    {
        static void Main(string[] args)
        {
            var accounts = new Dictionary<string, string>(StringComparer.Ordinal);
            for (int i = 1; i < args.Length; i++)
            {
                string[] pair = args[i].Split(new[] { '=' }, 2);
                string[] balance = pair[1].Split(':');
                accounts[pair[0]] = "{\"account\":{\"availableUsd\":" +
                    decimal.Parse(balance[0], CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture) +
                    ",\"paymentHold\":" + (balance.Length > 1 && balance[1] == "hold" ? "true" : "false") + "}}";
            }

            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + int.Parse(args[0]) + "/");
            listener.Start();
            Console.WriteLine("Genesis gateway stand-in on http://127.0.0.1:" + args[0] + " with " + accounts.Count + " key(s)");
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                string auth = context.Request.Headers["Authorization"] ?? "";
                string key = auth.StartsWith("Bearer ", StringComparison.Ordinal) ? auth.Substring(7).Trim() : "";
                Console.WriteLine(context.Request.HttpMethod + " " + context.Request.Url.AbsolutePath);
                if (context.Request.HttpMethod != "GET" || context.Request.Url.AbsolutePath != "/v1/account")
                    JsonAnswer.Send(context, 404, "{\"error\":\"not_found\"}");
                else if (accounts.TryGetValue(key, out string account))
                    JsonAnswer.Send(context, 200, account);
                else
                    JsonAnswer.Send(context, 401, "{\"error\":\"invalid_key\"}");
            }
        }
    }
}
