/*
 * ValidateAsync rejects a badly shaped key before any network call, then asks the gateway's
 * /v1/account with the key as a bearer token and turns the answer into an anonymous result
 * carrying valid, status and message. A 401 or 403 means the key was refused, while any other
 * failed status or a network error or timeout reads as offline. ToDecimal supplies the credit
 * figure, falling back to zero.
 */
using System;
using System.Globalization;
using System.Net.Http;
using System.Text.RegularExpressions;

namespace LsaInstaller.Services
{
    // Checks a Genesis Gateway key by reading its account: whether the key is
    // accepted, and whether there is credit on it.
    internal static class Genesis
    {
        public const string AppUrl = "https://app.genesisgateway.stream";

        /// <summary>
        /// A key is gsk_live_ or gsk_test_ followed by at least 16 letters, digits, underscores or
        /// hyphens, so a test prefix with only 15 characters after it fails.
        /// </summary>
        private static readonly Regex KeyShape =
            new Regex("^gsk_(live|test)_[A-Za-z0-9_\\-]{16,}$");

        public static bool LooksLikeKey(string key) =>
            KeyShape.IsMatch((key ?? "").Trim());

        // status: ok | empty | invalid | offline | hold
        public static async System.Threading.Tasks.Task<object> ValidateAsync(string key, string gatewayUrl = null)
        {
            key = (key ?? "").Trim();
            if (!LooksLikeKey(key))
                return new { valid = false, status = "invalid", message = "That doesn't look like a Genesis key. They start with gsk_live_." };

            string baseUrl = (string.IsNullOrWhiteSpace(gatewayUrl)
                ? "https://eu.genesisgateway.stream" : gatewayUrl.Trim()).TrimEnd('/');

            try
            {
                using (var request = new HttpRequestMessage(HttpMethod.Get, baseUrl + "/v1/account"))
                {
                    request.Headers.Authorization =
                        new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", key);

                    using (var response = await Http.Client.SendAsync(request).ConfigureAwait(false))
                    {
                        if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized ||
                            response.StatusCode == System.Net.HttpStatusCode.Forbidden)
                            return new { valid = false, status = "invalid", message = "Genesis didn't recognise this key. It may have been revoked." };

                        // Any other failure, such as 503, still returns valid false, with the
                        // status code shown in the message.
                        if (!response.IsSuccessStatusCode)
                            return new { valid = false, status = "offline", message = "Genesis couldn't be reached right now (" + (int)response.StatusCode + "). You can continue; the key is saved and checked again in game." };

                        var json = Http.ParseJson(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
                        var account = Http.At(json, "account") as System.Collections.Generic.Dictionary<string, object>;

                        // availableUsd is read first and balanceUsd only when it is absent; a
                        // missing account object or both fields missing gives 0, which reports as
                        // empty.
                        decimal available = ToDecimal(Http.At(account, "availableUsd") ?? Http.At(account, "balanceUsd"));
                        // The pattern only matches a JSON boolean true, so a string "true" does
                        // not count as a hold.
                        bool hold = Http.At(account, "paymentHold") is true;

                        // A hold is reported ahead of the balance, even when credit remains.
                        if (hold)
                            return new { valid = true, status = "hold", message = "Connected, but the account has a payment hold. Check your Genesis dashboard." };
                        if (available <= 0)
                            return new { valid = true, status = "empty", message = "Connected, but there's no credit left. Top up on your Genesis dashboard." };

                        return new { valid = true, status = "ok", availableUsd = available, message = (string)null };
                    }
                }
            }
            catch (Exception ex) when (ex is HttpRequestException || ex is System.Threading.Tasks.TaskCanceledException)
            {
                return new { valid = false, status = "offline", message = "Couldn't reach Genesis. Check your internet connection; you can still continue." };
            }
        }

        private static decimal ToDecimal(object value)
        {
            if (value == null) return 0m;
            // InvariantCulture makes a string such as "12.50" parse with a dot on any system
            // locale, and anything unconvertible counts as zero.
            try { return Convert.ToDecimal(value, CultureInfo.InvariantCulture); }
            catch { return 0m; }
        }
    }
}
