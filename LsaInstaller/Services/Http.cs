using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Web.Script.Serialization;

namespace LsaInstaller.Services
{
    // One client for every check the installer makes, with TLS 1.2 switched
    // on and a short timeout.
    internal static class Http
    {
        public static readonly HttpClient Client;

        static Http()
        {
            // The |= adds TLS 1.2 without dropping protocols that are already enabled.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            // When the timeout runs out, the request throws TaskCanceledException, which the
            // validators report as offline.
            Client = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
            Client.DefaultRequestHeaders.UserAgent.ParseAdd("LSA-Installer/2.0");
        }

        // Null when the body is not a JSON object.
        public static Dictionary<string, object> ParseJson(string body)
        {
            // Arrays, scalars, malformed text and null all come back null.
            try { return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(body); }
            catch { return null; }
        }

        public static object At(Dictionary<string, object> map, string key)
        {
            object value;
            // A null map is accepted, so lookups can chain through objects that are absent.
            if (map == null || !map.TryGetValue(key, out value)) return null;
            return value;
        }
    }
}
