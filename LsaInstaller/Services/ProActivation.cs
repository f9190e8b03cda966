/*
 * Activates LSA Pro and keeps the result. ConnectAsync runs a browser sign-in through
 * LoopbackSignIn and exchanges the returned code and verifier at the server, and RedeemAsync posts
 * a redeem code. Both accept a reply only if ProToken verifies its token locally against the
 * embedded RSA public key. An accepted token, with any refresh secret, becomes the cached _current
 * activation under Gate and is written as DPAPI-protected JSON for the current user. Current loads
 * that cache lazily from the store file, then from the game session file, and Describe,
 * EnsureInstallable and SaveToGame all read through it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace LsaInstaller.Services
{
    /// <summary>
    /// Activates LSA Pro through Patreon sign-in or a redeem code, and keeps the signed entitlement in
    /// storage protected for the current Windows user.
    /// </summary>
    internal static class ProActivation
    {
        /// <summary>
        /// Used unless the LSA_PRO_SERVER environment variable holds a non-blank value; see
        /// ServerUrl.
        /// </summary>
        private const string DefaultServerUrl = "https://pro-server.example";

        /// <summary>
        /// The two entropy values differ, so the store can be unprotected only with Entropy and the
        /// session file only with SessionEntropy, each for the same Windows user.
        /// </summary>
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("LosSantosAlive.Installer.Pro");
        private static readonly byte[] SessionEntropy = Encoding.UTF8.GetBytes("LosSantosAlive.Pro.Session.v1");
        private static readonly object Gate = new object();
        private static readonly LoopbackSignIn SignIn = new LoopbackSignIn();

        /// <summary>
        /// Null until Current first loads it or Save sets it; once non-null, Current returns it
        /// without reading disk again, so later file changes aren't seen by this process. If
        /// nothing valid is found it stays null, and the next call tries the files again.
        /// </summary>
        private static Activation _current;

        private sealed class Activation
        {
            public string Token;
            public string RefreshSecret;
        }

        /// <summary>
        /// Holds only the token, protected with SessionEntropy; SaveToGame writes it, and Current
        /// falls back to it when the store yields nothing.
        /// </summary>
        private static string SessionPath
        {
            get { return Path.Combine(Paths.LsaData, "session.dat"); }
        }

        public static string ServerUrl
        {
            get
            {
                // A value with surrounding spaces and a trailing slash is trimmed of both, so
                // paths such as /api/status can be appended directly; a blank or whitespace value
                // falls back to the default.
                var configured = Environment.GetEnvironmentVariable("LSA_PRO_SERVER");
                return (string.IsNullOrWhiteSpace(configured) ? DefaultServerUrl : configured.Trim()).TrimEnd('/');
            }
        }

        private static string StorePath
        {
            get { return Path.Combine(Paths.LsaData, "installer-pro.dat"); }
        }

        public static object Status(string gtaPath)
        {
            return Describe(Current(gtaPath));
        }

        /// <summary>
        /// Any success status counts as available; network failures and any other exception give
        /// false instead of throwing.
        /// </summary>
        public static async Task<object> IsAvailableAsync()
        {
            try
            {
                using (var response = await Http.Client.GetAsync(ServerUrl + "/api/status").ConfigureAwait(false))
                    return response.IsSuccessStatusCode;
            }
            catch { return false; }
        }

        /// <summary>
        /// An activation whose token doesn't verify is reported as inactive, the same as having
        /// none. releasedUnix is included either way so the caller can compare it with
        /// coveredUntilUnix. canRefresh is true only when a refresh secret is kept.
        /// </summary>
        private static object Describe(Activation activation)
        {
            ProClaims claims;
            if (activation == null || !ProToken.TryVerify(activation.Token, out claims))
                return new { active = false, releasedUnix = Branding.ReleasedUnix };

            return new
            {
                active = true,
                name = claims.Name,
                patreonId = claims.PatreonId,
                coveredUntilUnix = claims.CoveredUntilUnix,
                releasedUnix = Branding.ReleasedUnix,
                covers = Covers(claims),
                canRefresh = !string.IsNullOrEmpty(activation.RefreshSecret),
            };
        }

        /// <summary>
        /// A ReleasedUnix of zero or less counts as covered; otherwise the release time must not be
        /// later than the covered-until time. For example, released 1000 with covered-until 1000
        /// passes, and covered-until 999 fails.
        /// </summary>
        private static bool Covers(ProClaims claims)
        {
            return Branding.ReleasedUnix <= 0 || claims.Covers(Branding.ReleasedUnix);
        }

        /// <summary>
        /// Forwards to the shared LoopbackSignIn instance, which is the same one ConnectAsync
        /// awaits.
        /// </summary>
        public static void Cancel()
        {
            SignIn.Cancel();
        }

        public static async Task<object> ConnectAsync()
        {
            // The lambda builds the browser URL from the port, state and code challenge that
            // LoopbackSignIn supplies; the next two arguments are what the tab shows on success
            // and, through BrowserMessage, on an error code.
            var result = await SignIn.RunAsync(
                (port, state, challenge) => ServerUrl + "/activate?port=" + port + "&state=" + state
                    + "&code_challenge=" + challenge,
                "LSA Pro is activated! You can close this tab and return to the Los Santos Alive installer.",
                BrowserMessage).ConfigureAwait(false);

            // Cancellation and sign-in errors come back as results, not exceptions, so the caller
            // can tell a cancel from a failure.
            if (result.IsCanceled)
                return new { ok = false, error = "canceled" };
            if (result.Code == null)
                return new { ok = false, error = result.Error };

            (HttpStatusCode Status, Dictionary<string, object> Body) response;
            try
            {
                // The verifier is sent with the code so the server can check it against the
                // challenge put in the sign-in URL, as in PKCE.
                response = await PostAsync("/api/exchange", new { code = result.Code, verifier = result.Verifier })
                    .ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException)
            {
                // Only transport failures and timeouts become this message; any other exception
                // propagates unchanged.
                throw new InstallerException("Couldn't reach LSA Pro activation. Check your internet connection and try again.");
            }

            var token = Http.At(response.Body, "token") as string;
            var refreshSecret = Http.At(response.Body, "refreshSecret") as string;
            ProClaims claims;
            // Even a 200 reply is rejected when its token fails local verification, so no
            // unverified token reaches Save. A missing refresh secret is saved as null.
            if (response.Status != HttpStatusCode.OK || !ProToken.TryVerify(token, out claims))
                throw new InstallerException("LSA Pro activation didn't complete. Try signing in again.");

            var activation = new Activation { Token = token, RefreshSecret = refreshSecret };
            Save(activation);
            return new { ok = true, status = Describe(activation) };
        }

        public static async Task<object> RedeemAsync(string code)
        {
            // Null becomes empty and the length is checked after trimming: 16 to 40 characters
            // pass, and a 15-character code returns invalid_code without any request.
            code = (code ?? "").Trim();
            if (code.Length < 16 || code.Length > 40)
                return new { ok = false, error = "invalid_code" };

            (HttpStatusCode Status, Dictionary<string, object> Body) response;
            try
            {
                response = await PostAsync("/api/redeem", new { code = code }).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException)
            {
                throw new InstallerException("Couldn't reach LSA Pro activation. Check your internet connection and try again.");
            }

            var token = Http.At(response.Body, "token") as string;
            ProClaims claims;
            if (response.Status != HttpStatusCode.OK || !ProToken.TryVerify(token, out claims))
            {
                var error = Http.At(response.Body, "error") as string;
                // Only code_used_up is passed through; any other server error, a missing body or
                // an unverifiable token is reported as invalid_code.
                return new { ok = false, error = error == "code_used_up" ? error : "invalid_code" };
            }

            var activation = new Activation
            {
                Token = token,
                RefreshSecret = Http.At(response.Body, "refreshSecret") as string,
            };
            Save(activation);
            return new { ok = true, status = Describe(activation) };
        }

        /// <summary>
        /// Maps the sign-in error code to the text shown in the browser tab; unknown codes, null
        /// included, get the generic message.
        /// </summary>
        private static string BrowserMessage(string error)
        {
            switch (error)
            {
                case "not_patron":
                    return "We couldn't find a paid LSA Pro membership on that Patreon account. Go back to the installer to try a different account.";
                case "access_denied":
                    return "Sign-in was cancelled. You can close this tab and return to the installer.";
                default:
                    return "Patreon sign-in didn't complete. Go back to the installer and try again.";
            }
        }

        public static async Task<object> RefreshAsync(string gtaPath)
        {
            var current = Current(gtaPath);
            // Without a stored activation or refresh secret no request is made, and the current
            // state is described as is.
            if (current == null || string.IsNullOrEmpty(current.RefreshSecret))
                return Describe(current);

            try
            {
                var response = await PostAsync("/api/refresh", new { refreshSecret = current.RefreshSecret })
                    .ConfigureAwait(false);
                var token = Http.At(response.Body, "token") as string;
                ProClaims claims;
                // A verified 200 replaces the token and keeps the same refresh secret; apart from
                // the 401 case, any other reply leaves current unchanged.
                if (response.Status == HttpStatusCode.OK && ProToken.TryVerify(token, out claims))
                {
                    current = new Activation { Token = token, RefreshSecret = current.RefreshSecret };
                    Save(current);
                }
                else if (response.Status == HttpStatusCode.Unauthorized)
                {
                    // The refresh secret is no longer accepted; keep the token it already has.
                    current = new Activation { Token = current.Token };
                    Save(current);
                }
            }
            catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException)
            {
            }
            // Network failures and timeouts also end here and report the last known state; other
            // exceptions propagate.
            return Describe(current);
        }

        /// <summary>
        /// Fails in two distinct ways: there is no verifiable token, or the token's covered-until
        /// time is earlier than this build's release. The date uses the invariant culture: day,
        /// full English month name and year.
        /// </summary>
        public static void EnsureInstallable(string gtaPath)
        {
            var activation = Current(gtaPath);
            ProClaims claims;
            if (activation == null || !ProToken.TryVerify(activation.Token, out claims))
                throw new InstallerException("Sign in with Patreon to activate LSA Pro.");

            if (!Covers(claims))
                throw new InstallerException("This LSA Pro update came out after your Patreon membership ended ("
                    + claims.CoveredUntilUtc.ToString("d MMMM yyyy", CultureInfo.InvariantCulture)
                    + "). Resubscribe on Patreon, then sign in again.");
        }

        public static void SaveToGame(string gtaPath)
        {
            // Throws before writing anything if the activation isn't installable. Only the token
            // is written, not the refresh secret.
            EnsureInstallable(gtaPath);
            Directory.CreateDirectory(Paths.LsaData);
            var protectedToken = ProtectedData.Protect(Encoding.UTF8.GetBytes(Current(gtaPath).Token),
                SessionEntropy, DataProtectionScope.CurrentUser);

            // Writes a .tmp file first. File.Replace swaps it over an existing session file, and
            // File.Move is used only when none exists, because File.Replace requires the
            // destination to exist.
            var temp = SessionPath + ".tmp";
            File.WriteAllBytes(temp, protectedToken);
            if (File.Exists(SessionPath))
            {
                File.Replace(temp, SessionPath, null);
                return;
            }
            File.Move(temp, SessionPath);
        }

        /// <summary>
        /// Lookup order is the cached value, then the store file, then the session file, which
        /// gives a token with no refresh secret. Gate is held during the file reads, and any
        /// failure while reading the session file leaves the result null.
        /// </summary>
        private static Activation Current(string gtaPath)
        {
            lock (Gate)
            {
                if (_current != null) return _current;

                _current = ReadStore();
                if (_current == null)
                {
                    try
                    {
                        if (File.Exists(SessionPath))
                        {
                            var token = Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(SessionPath),
                                SessionEntropy, DataProtectionScope.CurrentUser)).Trim();
                            ProClaims claims;
                            if (ProToken.TryVerify(token, out claims))
                                _current = new Activation { Token = token };
                        }
                    }
                    catch { }
                }
                return _current;
            }
        }

        /// <summary>
        /// The in-memory value is set first, under Gate, so it holds for this process even when
        /// writing the file fails, because write errors are caught here.
        /// </summary>
        private static void Save(Activation activation)
        {
            lock (Gate)
            {
                _current = activation;
            }
            try
            {
                // The store file is overwritten in place; a null refresh secret is serialized as
                // null.
                var json = new JavaScriptSerializer().Serialize(new
                {
                    token = activation.Token,
                    refreshSecret = activation.RefreshSecret,
                });
                Directory.CreateDirectory(Paths.LsaData);
                File.WriteAllBytes(StorePath, ProtectedData.Protect(Encoding.UTF8.GetBytes(json), Entropy,
                    DataProtectionScope.CurrentUser));
            }
            catch { }
        }

        /// <summary>
        /// A missing file, a decryption or parse failure, or an unverifiable token all give null,
        /// so Current moves on to the session file.
        /// </summary>
        private static Activation ReadStore()
        {
            try
            {
                if (!File.Exists(StorePath)) return null;

                var values = Http.ParseJson(Encoding.UTF8.GetString(ProtectedData.Unprotect(
                    File.ReadAllBytes(StorePath), Entropy, DataProtectionScope.CurrentUser)));
                var token = Http.At(values, "token") as string;
                ProClaims claims;
                if (!ProToken.TryVerify(token, out claims)) return null;

                return new Activation { Token = token, RefreshSecret = Http.At(values, "refreshSecret") as string };
            }
            catch { return null; }
        }

        /// <summary>
        /// Non-success statuses aren't thrown: the status and parsed body are returned, which is
        /// why each caller checks Status itself.
        /// </summary>
        private static async Task<(HttpStatusCode Status, Dictionary<string, object> Body)> PostAsync(string path, object payload)
        {
            var json = new JavaScriptSerializer().Serialize(payload);
            using (var content = new StringContent(json, Encoding.UTF8, "application/json"))
            using (var response = await Http.Client.PostAsync(ServerUrl + path, content).ConfigureAwait(false))
            {
                var body = Http.ParseJson(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
                return (response.StatusCode, body);
            }
        }
    }

    /// <summary>
    /// Checks signed tokens from LSA Pro's account server locally. The RSA public key is embedded and
    /// tokens carry no secrets, so validating is pure computation — no network.
    /// </summary>
    internal static class ProToken
    {
        private const string RsaModulusBase64 = "51hOdV859SX5GRXSxqJz/MTJTBhc6mJst7tkmDSl5F/CSplcO3lXFTPrCpy0FUqRevLn8WYiUB7OVvlliXZE3CZ2ei8okOWh7Haf8s0ePwD1pkC9Huukm9MpfeXvJEzeNiTKx3L1KSYKoHdGEDhx2CKoopoLM0ibRdANQsDFGMcfeugNIV3JRyOTq1pyh9xs+riJZn4BVU5h5gESF+c7fs/0ILyNiPqInYAt+s8dGcJuWc4Dd9JgqZdM0nm9ohXYWEmNDFtBf/0/efhLZhUgYve1f/4M0SEHMDQaPc+MNG7FEQ9KNYmS8kMeq2hdOb68115CCQXa+geUTiNPRzKY+Q==";
        private const string RsaExponentBase64 = "AQAB";
        private const int TokenVersion = 2;
        private const string TokenPurpose = "lsa-pro";

        /// <summary>
        /// A token is two Base64URL segments, payload.signature, and the signature covers the
        /// encoded payload text, not the decoded bytes. Surrounding whitespace is trimmed, and
        /// lengths outside 40 to 4096 are rejected before any decoding.
        /// </summary>
        public static bool TryVerify(string token, out ProClaims claims)
        {
            claims = null;
            if (string.IsNullOrWhiteSpace(token)) return false;

            token = token.Trim();
            if (token.Length < 40 || token.Length > 4096) return false;

            var parts = token.Split('.');
            if (parts.Length != 2) return false;

            byte[] payload, signature;
            try
            {
                payload = Base64UrlDecode(parts[0]);
                signature = Base64UrlDecode(parts[1]);
            }
            catch { return false; }

            // The signature is checked before the payload JSON is read.
            if (!VerifyRsaSignature(Encoding.UTF8.GetBytes(parts[0]), signature)) return false;

            var json = Encoding.UTF8.GetString(payload);
            long version, coveredUntil, issuedAt;
            string purpose, subject;
            // All five of v, p, s, u and iat must be present; nm is optional.
            if (!TryReadLong(json, "v", out version)
                || !TryReadString(json, "p", out purpose)
                || !TryReadString(json, "s", out subject)
                || !TryReadLong(json, "u", out coveredUntil)
                || !TryReadLong(json, "iat", out issuedAt))
                return false;

            // The subject must be 1 to 20 digits or code- followed by 1 to 10 digits (e.g.
            // code-42), and a covered-until of zero or less is rejected. Nothing here compares u
            // or iat with the current time.
            if (version != TokenVersion
                || !string.Equals(purpose, TokenPurpose, StringComparison.Ordinal)
                || !Regex.IsMatch(subject ?? "", "^([0-9]{1,20}|code-[0-9]{1,10})$")
                || coveredUntil <= 0)
                return false;

            string name;
            // A missing or blank nm becomes Patron.
            if (!TryReadString(json, "nm", out name) || string.IsNullOrWhiteSpace(name))
                name = "Patron";

            claims = new ProClaims
            {
                PatreonId = subject,
                Name = name,
                CoveredUntilUnix = coveredUntil,
                IssuedAtUnix = issuedAt,
            };
            return true;
        }

        /// <summary>
        /// Builds the public key from the embedded modulus and exponent and checks a SHA-256
        /// signature with RSACryptoServiceProvider, which uses PKCS#1 v1.5 padding. PersistKeyInCsp
        /// is false, so the imported key isn't kept in a key container. Any exception gives false.
        /// </summary>
        private static bool VerifyRsaSignature(byte[] signedBytes, byte[] signatureBytes)
        {
            try
            {
                var parameters = new RSAParameters
                {
                    Modulus = Convert.FromBase64String(RsaModulusBase64),
                    Exponent = Convert.FromBase64String(RsaExponentBase64),
                };
                using (var rsa = new RSACryptoServiceProvider())
                {
                    rsa.PersistKeyInCsp = false;
                    rsa.ImportParameters(parameters);
                    return rsa.VerifyData(signedBytes, CryptoConfig.MapNameToOID("SHA256"), signatureBytes);
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// Reads a property with a regex instead of a JSON parser: it takes the first match
        /// anywhere in the text, allowing backslash escapes inside the quotes, then unescapes it. A
        /// key whose value isn't a quoted string doesn't match.
        /// </summary>
        private static bool TryReadString(string json, string property, out string value)
        {
            value = null;
            var match = Regex.Match(json,
                "\"" + Regex.Escape(property) + "\"\\s*:\\s*\"((?:\\\\.|[^\"\\\\])*)\"",
                RegexOptions.CultureInvariant);
            if (!match.Success) return false;

            try
            {
                value = Regex.Unescape(match.Groups[1].Value);
            }
            catch (ArgumentException) { return false; }
            return true;
        }

        /// <summary>
        /// Matches an optional minus and digits after the key; a value too large for long fails
        /// TryParse, so twenty nines returns false.
        /// </summary>
        private static bool TryReadLong(string json, string property, out long value)
        {
            value = 0;
            var match = Regex.Match(json,
                "\"" + Regex.Escape(property) + "\"\\s*:\\s*(-?[0-9]+)",
                RegexOptions.CultureInvariant);
            return match.Success && long.TryParse(match.Groups[1].Value, NumberStyles.AllowLeadingSign,
                CultureInfo.InvariantCulture, out value);
        }

        /// <summary>
        /// Converts Base64URL to standard Base64 and restores padding: remainder 2 gets ==,
        /// remainder 3 gets =, and remainder 1 can't be valid, so it throws. A 6-character segment
        /// becomes 8.
        /// </summary>
        private static byte[] Base64UrlDecode(string value)
        {
            var padded = value.Replace('-', '+').Replace('_', '/');
            switch (padded.Length % 4)
            {
                case 0:
                    break;
                case 2:
                    padded += "==";
                    break;
                case 3:
                    padded += "=";
                    break;
                default:
                    throw new FormatException("Invalid Base64URL value.");
            }
            return Convert.FromBase64String(padded);
        }
    }

    /// <summary>The verified contents of an LSA Pro token.</summary>
    internal sealed class ProClaims
    {
        public string PatreonId;
        public string Name;
        public long CoveredUntilUnix;
        public long IssuedAtUnix;

        /// <summary>
        /// Covers compares raw seconds, so a build released at exactly the covered-until second is
        /// covered.
        /// </summary>
        public DateTime CoveredUntilUtc { get { return FromUnixTime(CoveredUntilUnix); } }

        /// <summary>Does this membership cover an already-built release?</summary>
        public bool Covers(long buildReleasedUnix) { return buildReleasedUnix <= CoveredUntilUnix; }

        /// <summary>
        /// Adds the seconds to the Unix epoch; values beyond DateTime's range make AddSeconds throw
        /// ArgumentOutOfRangeException.
        /// </summary>
        internal static DateTime FromUnixTime(long unixSeconds)
        {
            return new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(unixSeconds);
        }
    }

    /// <summary>
    /// One row of the installer's requirement checklist. <see cref="Link"/> is where a missing row
    /// points; <see cref="Covers"/> lists the rows this requirement stands in for.
    /// </summary>
    internal sealed class RequirementRow
    {
        public string Id;
        public string Label;
        public string Description;
        public string Link;
        public string[] Covers;
    }

    internal sealed class Dependency
    {
        public string Id;
        public string Label;
        public string RelativePath;
        public bool LspdfrOnly;
        public Version MinVersion;
        /// <summary>Compare the DLL's assembly version instead of its product version.</summary>
        public bool UseAssemblyVersion;
        /// <summary>
        /// Describe defaults to Versions.Trim; DescribeShort has no default and stays null unless
        /// set.
        /// </summary>
        public Func<Version, string> Describe = v => Versions.Trim(v);
        public Func<Version, string> DescribeShort;
    }

    internal sealed class Conflict
    {
        public string Id;
        public string Label;
        public string Description;
        public string RelativePath;
    }
}
