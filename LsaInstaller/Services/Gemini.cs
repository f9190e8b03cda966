using System;
using System.Net.Http;
using System.Collections.Generic;

namespace LsaInstaller.Services
{
    // Check before the key is saved, so a pasted typo is caught here rather
    // than at launch with a generic 401. The probe is Google's model listing
    // - it names no model, so it keeps working as those names change.
    internal static class Gemini
    {
        public static async System.Threading.Tasks.Task<object> ValidateAsync(string key)
        {
            key = (key ?? "").Trim();
            // This is only a length check. Anything of 20 characters or more is sent to Google to
            // decide.
            if (key.Length < 20)
                return new { valid = false, status = "invalid", message = "Paste your Gemini API key." };

            try
            {
                using (var request = new HttpRequestMessage(HttpMethod.Get,
                    "https://generativelanguage.googleapis.com/v1beta/models"))
                {
                    // Sent in a header, so the key stays out of the URL.
                    request.Headers.Add("x-goog-api-key", key);

                    using (var response = await Http.Client.SendAsync(request).ConfigureAwait(false))
                    {
                        // Any 2xx answer counts as valid.
                        if (response.IsSuccessStatusCode) return new { valid = true, status = "ok" };

                        // Google's own error.message is shown when the body carries one.
                        string message = Http.At(Http.At(Http.ParseJson(
                            await response.Content.ReadAsStringAsync().ConfigureAwait(false)), "error")
                            as Dictionary<string, object>, "message") as string
                            ?? "Google rejected this key.";

                        return new { valid = false, status = "invalid", message };
                    }
                }
            }
            catch (Exception ex) when (ex is HttpRequestException || ex is System.Threading.Tasks.TaskCanceledException)
            {
                // The 15-second client timeout lands here too.
                return new { valid = false, status = "offline", message = "Couldn't reach Google to check the key. Check your internet connection." };
            }
        }
    }
}
