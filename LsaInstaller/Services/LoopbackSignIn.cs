using System;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace LsaInstaller.Services
{
    // A browser sign-in with PKCE: the browser is sent to the sign-in page, which redirects back to
    // a listener on 127.0.0.1 with a code (or an error) and the state it was given.
    internal sealed class LoopbackSignIn
    {
        private readonly object _gate = new object();
        private HttpListener _listener;
        private bool _canceled;

        /// <summary>
        /// url(port, state, challenge) is the sign-in page to open. The browser is answered with
        /// successMessage, or with failureMessage(error) when the sign-in failed.
        /// </summary>
        public async Task<LoopbackResult> RunAsync(Func<int, string, string, string> url, string successMessage,
            Func<string, string> failureMessage)
        {
            // 16 random bytes give a 22-character state. The 32-byte verifier gives 43 characters,
            // the shortest length PKCE accepts.
            string state = RandomToken(16);
            string verifier = RandomToken(32);
            string challenge;
            using (var sha = SHA256.Create())
                challenge = Base64Url(sha.ComputeHash(Encoding.ASCII.GetBytes(verifier)));

            int port = FreePort();
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            lock (_gate)
            {
                // A new sign-in replaces one still waiting.
                StopLocked();
                // Reset under the lock, so a Cancel aimed at the previous sign-in doesn't mark
                // this one canceled.
                _canceled = false;
                _listener = listener;
            }

            try
            {
                listener.Start();
                try { Links.OpenUrl(url(port, state, challenge)); }
                catch (Exception ex) { return LoopbackResult.Failed("The browser couldn't be opened: " + ex.Message); }

                HttpListenerContext context;
                try { context = await listener.GetContextAsync().ConfigureAwait(false); }
                catch (Exception) when (_canceled) { return LoopbackResult.Canceled(); }

                var query = context.Request.QueryString;
                string error = query["error"];
                string code = query["code"];
                // A state mismatch overrides whatever code or error arrived.
                if (query["state"] != state) error = "state_mismatch";
                else if (string.IsNullOrEmpty(code) && string.IsNullOrEmpty(error)) error = "no_code";

                // The browser gets its page before the result is returned, on success and failure
                // alike.
                Answer(context.Response, error == null ? successMessage : failureMessage(error));
                if (error != null) return LoopbackResult.Failed(error);
                var result = LoopbackResult.Succeeded(code);
                // The verifier travels with the code because the token exchange needs it.
                result.Verifier = verifier;
                return result;
            }
            finally
            {
                lock (_gate)
                {
                    // Only this call's own listener is stopped; a newer sign-in that replaced it
                    // keeps running.
                    if (_listener == listener) StopLocked();
                }
            }
        }

        public void Cancel()
        {
            lock (_gate)
            {
                _canceled = true;
                StopLocked();
            }
        }

        private void StopLocked()
        {
            // Errors from closing are ignored, so Cancel and cleanup never throw.
            try { _listener?.Close(); } catch { }
            _listener = null;
        }

        private static void Answer(HttpListenerResponse response, string message)
        {
            // The message is HTML-encoded, so error text from the query string shows as plain
            // text.
            byte[] body = Encoding.UTF8.GetBytes("<!doctype html><meta charset=\"utf-8\"><title>Los Santos Alive</title><p style=\"font:16px sans-serif;margin:3em\">"
                + WebUtility.HtmlEncode(message) + "</p>");
            response.ContentType = "text/html; charset=utf-8";
            response.ContentLength64 = body.Length;
            response.OutputStream.Write(body, 0, body.Length);
            response.Close();
        }

        internal static int FreePort()
        {
            // Port 0 lets the OS pick a free loopback port, which is released again before it is
            // returned.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        private static string RandomToken(int bytes)
        {
            var data = new byte[bytes];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(data);
            return Base64Url(data);
        }

        private static string Base64Url(byte[] data) =>
            Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }
}
