using System;
using System.IO;
using System.Text;
using System.Net.Http;
using System.Security.Cryptography;
using Microsoft.Win32;
using System.Collections.Generic;

namespace LsaInstaller.Services
{
    // Gets a key without the customer copying one across: the browser signs
    // in to Genesis and hands a code back to a loopback listener, and that
    // code is exchanged here for the key.
    internal sealed class GenesisConnect
    {
        private const string ClientId = "lsa-installer";
        private readonly LoopbackSignIn _signIn = new LoopbackSignIn();

        /// True when the Genesis connect endpoint answers - the page only
        /// offers this when it does.
        public async System.Threading.Tasks.Task<object> IsAvailableAsync()
        {
            try
            {
                // A non-success answer, a network failure and the timeout all read as unavailable.
                using (var r = await Http.Client.GetAsync(Genesis.AppUrl + "/api/connect/status").ConfigureAwait(false))
                    return r.IsSuccessStatusCode;
            }
            catch { return false; }
        }

        /// Ends an in-flight sign-in.
        public void Cancel() => _signIn.Cancel();

        public async System.Threading.Tasks.Task<object> RunAsync()
        {
            var result = await _signIn.RunAsync(
                (port, state, challenge) =>
                    Genesis.AppUrl + "/connect?client=" + ClientId
                  + "&port=" + port + "&state=" + state + "&code_challenge=" + challenge,
                "Connected! You can close this tab and return to the Los Santos Alive installer.",
                _ => "Sign-in was cancelled. You can close this tab and return to the installer."
            ).ConfigureAwait(false);
            // A null code is reported as cancelled, and no exchange is attempted.
            if (result.Code == null) return new { ok = false, cancelled = true };

            var (key, trial) = await ExchangeAsync(result.Code, result.Verifier).ConfigureAwait(false);

            // Check the new key before handing it back.
            object info = await Genesis.ValidateAsync(key).ConfigureAwait(false);
            return new { ok = true, key, info, trial };
        }

        // Trades the sign-in code for a key. The trial counts as granted only
        // when Genesis reports its status as such.
        private static async System.Threading.Tasks.Task<(string key, bool trial)> ExchangeAsync(string code, string verifier)
        {
            // The device id lets Genesis recognise the same machine again.
            string body = new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(
                new { client = ClientId, code, code_verifier = verifier,
                      device_id = DeviceId(), device_name = Environment.MachineName });

            using (var content = new StringContent(body, Encoding.UTF8, "application/json"))
            using (var response = await Http.Client.PostAsync(Genesis.AppUrl + "/api/connect/exchange", content).ConfigureAwait(false))
            {
                var json = Http.ParseJson(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
                string key = Http.At(json, "apiKey") as string;
                // A success status with a missing or badly shaped key also fails, as does a body
                // that is not JSON.
                if (!response.IsSuccessStatusCode || !Genesis.LooksLikeKey(key))
                    throw new InstallerException("Genesis sign-in didn't complete. Try again.");

                // A missing trial object or any status other than exactly "granted" gives false.
                string status = Http.At(Http.At(json, "trial") as Dictionary<string, object>, "status") as string;
                return (key, status == "granted");
            }
        }

        // The Windows machine identity, salted and hashed, so only a one-way
        // value leaves this machine. Empty when it cannot be read.
        private static string DeviceId()
        {
            try
            {
                // The 64-bit view is read even from a 32-bit process, which would otherwise be
                // redirected away from MachineGuid.
                using (RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (RegistryKey key = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                {
                    string guid = key?.GetValue("MachineGuid") as string;
                    if (string.IsNullOrWhiteSpace(guid)) return "";

                    using (SHA256 sha = SHA256.Create())
                    {
                        // The GUID is trimmed and lower-cased, so the same machine always gives
                        // the same 64-character hex id.
                        byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes("lsa-connect-device:" + guid.Trim().ToLowerInvariant()));
                        var sb = new StringBuilder(hash.Length * 2);
                        foreach (var b in hash) sb.Append(b.ToString("x2"));
                        return sb.ToString();
                    }
                }
            }
            catch { return ""; }
        }

    }
}
