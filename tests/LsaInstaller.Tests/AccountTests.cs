/*
 * Runs the installer's key and licence checks against local HTTP servers started by Server, and
 * reads their JSON results through Json.Of. The Genesis and Gemini checks return a status string.
 * ProActivation takes its server address from the LSA_PRO_SERVER environment variable, so that
 * test sets the variable and clears it at the end. Offline paths are reached by pointing at a port
 * from LoopbackSignIn.FreePort with no server on it.
 */
using System;
using System.IO;
using LsaInstaller.Services;
using Xunit;

namespace LsaInstaller.Tests
{
    // The key and licence checks against the servers' stand-ins.
    public class AccountTests
    {
        /// <summary>
        /// Parses the JSON text a check returns and reads its status field.
        /// </summary>
        static string Status(object answer) => (string)Json.Of(answer)["status"];

        [Fact]
        public void GenesisKeyCheckReadsTheAccount()
        {
            // The server is given space-separated key=balance entries, and ":hold" marks an
            // account on hold.
            using (var gateway = new Server("GenesisGateway.exe", LoopbackSignIn.FreePort(),
                "gsk_live_credit0000000000000=12.50 gsk_live_empty00000000000000=0 gsk_live_onhold0000000000000=3:hold"))
            {
                // A trailing slash on the URL gives the same result as none. The balance comes
                // back as availableUsd, so 12.50 reads as 12.5m.
                Assert.Equal("ok", Status(Genesis.ValidateAsync("gsk_live_credit0000000000000", gateway.Url + "/").Result));
                Assert.Equal(12.5m, Convert.ToDecimal(Json.Of(Genesis.ValidateAsync("gsk_live_credit0000000000000", gateway.Url).Result)["availableUsd"]));
                // A zero balance reads as empty and a held account as hold. An unknown key, or one
                // without the gsk_live_ prefix, reads as invalid.
                Assert.Equal("empty", Status(Genesis.ValidateAsync("gsk_live_empty00000000000000", gateway.Url).Result));
                Assert.Equal("hold", Status(Genesis.ValidateAsync("gsk_live_onhold0000000000000", gateway.Url).Result));
                Assert.Equal("invalid", Status(Genesis.ValidateAsync("gsk_live_unknown000000000000", gateway.Url).Result));
                Assert.Equal("invalid", Status(Genesis.ValidateAsync("sk-not-a-genesis-key", gateway.Url).Result));
            }
            // The server is disposed by now and nothing listens on the new port, so the check
            // reports offline instead of throwing.
            Assert.Equal("offline", Status(Genesis.ValidateAsync("gsk_live_credit0000000000000", "http://127.0.0.1:" + LoopbackSignIn.FreePort()).Result));
        }

        [Fact]
        public void GeminiKeyCheckNeedsAKeyAndReportsNoNetworkAsOffline()
        {
            // A padded key that is too short is invalid. A well-formed key with no network reports
            // offline.
            Assert.Equal("invalid", Status(Gemini.ValidateAsync(" short ").Result));
            Assert.Equal("offline", Status(Gemini.ValidateAsync("AIzaSyExampleExampleExample0").Result));
        }

        [Fact]
        public void LicenceServerThatRefusesLeavesLsaProInactive()
        {
            using (var pro = Server.Pro())
            {
                // The trailing slash and space are trimmed, so ServerUrl equals pro.Url.
                Environment.SetEnvironmentVariable("LSA_PRO_SERVER", pro.Url + "/ ");
                Assert.Equal(pro.Url, ProActivation.ServerUrl);
                Assert.Equal(true, ProActivation.IsAvailableAsync().Result);
                // Both a well-formed code and a short one come back as invalid_code. With an empty
                // token, refresh and status report inactive, and EnsureInstallable throws the
                // sign-in message.
                Assert.Equal("invalid_code", Json.Of(ProActivation.RedeemAsync("ABCD-EFGH-IJKL-MNOP").Result)["error"]);
                Assert.Equal("invalid_code", Json.Of(ProActivation.RedeemAsync("short").Result)["error"]);
                Assert.Equal(false, Json.Of(ProActivation.RefreshAsync("").Result)["active"]);
                Assert.Equal(false, Json.Of(ProActivation.Status(""))["active"]);
                Assert.Equal("Sign in with Patreon to activate LSA Pro.",
                    Assert.Throws<InstallerException>(() => ProActivation.EnsureInstallable("")).Message);
            }
            // With nothing listening, IsAvailableAsync is false and RedeemAsync faults with the
            // connection message. Wait wraps that fault in an AggregateException.
            Environment.SetEnvironmentVariable("LSA_PRO_SERVER", "http://127.0.0.1:" + LoopbackSignIn.FreePort());
            Assert.Equal(false, ProActivation.IsAvailableAsync().Result);
            Assert.Equal("Couldn't reach LSA Pro activation. Check your internet connection and try again.",
                Assert.Throws<AggregateException>(() => ProActivation.RedeemAsync("ABCD-EFGH-IJKL-MNOP").Wait()).GetBaseException().Message);
            // Clears the variable so that later tests don't see this address.
            Environment.SetEnvironmentVariable("LSA_PRO_SERVER", null);
        }

        [Fact]
        public void BrowserSignInsEndInTheirErrorPathWhenNoBrowserOpens()
        {
            // Mono here has no browser to hand the sign-in page to.
            Assert.Equal(true, Json.Of(new GenesisConnect().RunAsync().Result)["cancelled"]);
            // When the browser can't open, the Genesis flow reports cancelled, while the Pro flow
            // reports ok false with a browser error.
            var pro = Json.Of(ProActivation.ConnectAsync().Result);
            Assert.Equal(false, pro["ok"]);
            Assert.StartsWith("The browser couldn't be opened", (string)pro["error"]);
        }

        [Fact]
        public void TokensThatDontVerifyAreRejected()
        {
            // The claims are base64 with the padding trimmed. The signature part is 342 'A'
            // characters and doesn't verify.
            string payload = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(
                "{\"v\":2,\"p\":\"lsa-pro\",\"s\":\"123\",\"u\":4102444800,\"iat\":1700000000}")).TrimEnd('=');
            Assert.False(ProToken.TryVerify(payload + "." + new string('A', 342), out _));
            // A token without a signature part, a malformed token and null are all rejected, and a
            // failure leaves claims null.
            Assert.False(ProToken.TryVerify(payload, out _));
            Assert.False(ProToken.TryVerify("short.token", out _));
            Assert.False(ProToken.TryVerify(null, out var claims));
            Assert.Null(claims);
        }
    }
}
