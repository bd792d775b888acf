/*
 * Runs the licence and trial clients against the refusing licence server that the Profile fixture
 * starts. Checkout and purchase checks must fail with its 403. Licences and trial tickets signed
 * by a key the test makes itself must be refused locally, leaving nothing valid saved.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace SelraRix.FloatTray.Tests
{
    /// <summary>
    /// Shares the Profile fixture and its environment variables with the settings tests; xUnit runs
    /// the classes of one collection one after another, not in parallel.
    /// </summary>
    [Collection("Profile")]
    public sealed class LicenseTests
    {
        /// <summary>
        /// Equals the error text inside the server's JSON body, so the client must surface that
        /// field rather than the whole body.
        /// </summary>
        const string Refusal = "This stand-in licence server refuses every request.";

        /// <summary>
        /// xUnit builds a new instance for every test, so each test starts without a saved licence
        /// or trial.
        /// </summary>
        public LicenseTests() { Profile.Clear(); }

        // A payload signed by a key of the test's own, not the product's.
        static string SignForeign(object claims, out string signature)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(LicenseClient.Json.Serialize(claims));
            // A fresh 2048-bit key on every call means no key the product holds can verify this
            // signature.
            using (var rsa = new RSACryptoServiceProvider(2048))
                signature = Convert.ToBase64String(rsa.SignData(bytes, CryptoConfig.MapNameToOID("SHA256")));
            return Convert.ToBase64String(bytes);
        }

        [Fact]
        public async Task BuyLifetimeLicenseIsRefusedAndKeepsOnlyTheNewClaim()
        {
            var refused = await Assert.ThrowsAsync<LicenseRequestException>(() => LicenseClient.StartCheckout());

            Assert.Equal(Refusal, refused.Message);
            Assert.Equal(403, refused.Status);
            // Even after the refusal a claim of 64 lowercase hex characters stays saved, but
            // without an order id nothing validates.
            SavedLicense saved = LicenseClient.Load();
            Assert.Matches("^[0-9a-f]{64}$", saved.Claim);
            Assert.Null(saved.OrderId);
            Assert.False(LicenseClient.Validate(saved, out _));
        }

        [Fact]
        public async Task CheckPurchaseAsksOnlyWithASavedOrder()
        {
            Assert.False(await LicenseClient.CheckPurchase());

            // Only a saved OrderId makes CheckPurchase contact the server; the refusal then
            // surfaces as an exception, not false.
            LicenseClient.Save(new SavedLicense { Claim = "claim", OrderId = "order" });
            var refused = await Assert.ThrowsAsync<LicenseRequestException>(() => LicenseClient.CheckPurchase());
            Assert.Equal(403, refused.Status);
        }

        [Fact]
        public void SavedLicenseRoundTrips()
        {
            LicenseClient.Save(new SavedLicense { Key = "KEY", Payload = "cGF5", Signature = "c2ln", Claim = "claim", OrderId = "order", LastSeen = 1234567890, ServerStatus = "active" });
            SavedLicense loaded = LicenseClient.Load();

            // The long literal matters: object arrays compare boxed values with Equals, and a
            // boxed int never equals a boxed long.
            Assert.Equal(new object[] { "KEY", "cGF5", "c2ln", "claim", "order", 1234567890L, "active" },
                new object[] { loaded.Key, loaded.Payload, loaded.Signature, loaded.Claim, loaded.OrderId, loaded.LastSeen, loaded.ServerStatus });
        }

        [Fact]
        public void ValidateRefusesRevokedEmptyAndForeignSignedLicenses()
        {
            long now = LicenseClient.UnixNow;
            // Grace and refresh times lie a day (86400 seconds) after now, so only the foreign
            // signature can make validation fail.
            string payload = SignForeign(new Dictionary<string, object> {
                { "licenseId", "l" }, { "activationId", "a" }, { "issuer", "CampusOps HQ" }, { "productId", "floattray" },
                { "environment", "live" }, { "deviceId", "d" }, { "version", 1 }, { "majorVersion", 1 },
                { "issuedAt", now }, { "graceUntil", now + 86400 }, { "refreshAfter", now + 86400 } }, out string signature);

            Assert.Null(LicenseClient.VerifyEnvelope(payload, signature));
            Assert.False(LicenseClient.Validate(new SavedLicense { Payload = payload, Signature = signature }, out var entitlement));
            Assert.Null(entitlement);
            Assert.False(LicenseClient.Validate(new SavedLicense { Payload = payload, Signature = signature, ServerStatus = "revoked" }, out _));
            Assert.False(LicenseClient.Validate(new SavedLicense { Payload = "", Signature = signature }, out _));
        }

        [Fact]
        public void TrialIsUnstartedAndRefusesAForeignTicket()
        {
            Assert.Equal("Start your 14-day free trial", TrialClient.Status);
            Assert.False(TrialClient.Active);

            long now = LicenseClient.UnixNow;
            // Expiry is 14 days (1,209,600 seconds) after now, matching the trial length in the
            // status text, so only the signature is wrong.
            string payload = SignForeign(new Dictionary<string, object> {
                { "issuer", "IxnoVio HQ" }, { "kind", "trial" }, { "productId", "floattray" }, { "environment", "live" },
                { "deviceId", "d" }, { "version", 1 }, { "startedAt", now }, { "issuedAt", now }, { "expiresAt", now + 14 * 86400 } }, out string signature);

            Assert.ThrowsAny<Exception>(() => TrialClient.Accept(payload, signature));
            Assert.False(File.Exists(Path.Combine(AppPaths.LocalRoot, "trial.dat")));
            Assert.False(TrialClient.Active);
        }
    }
}
