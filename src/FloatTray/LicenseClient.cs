/*
 * Handles licensing for the tray app: it derives a device id, stores the license state encrypted
 * for the current Windows user, checks RSA-signed entitlements, and talks to the license server to
 * activate, refresh and buy. Activate and RefreshIfDue fetch a signed entitlement, check it with
 * Validate, and only then write it with Save. StartCheckout and CheckPurchase share the saved
 * Claim and OrderId, so StartCheckout must run first. Every method reads the state with Load and
 * writes it back with Save, so the state on disk holds between calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Win32;
using System.Web.Script.Serialization;

namespace SelraRix.FloatTray
{
    internal static class LicenseClient
    {
        /// <summary>
        /// The environment variable, when set, overrides the built-in server base address; action
        /// names are appended directly, so the value needs its trailing slash.
        /// </summary>
        internal static readonly string Api = Environment.GetEnvironmentVariable("FLOATTRAY_LICENSE_API") ?? "https://selrarix.example/api/desktop/";
        internal const string EnvironmentName = "live";
        internal static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
        /// <summary>
        /// One shared client for all requests; a call that takes longer than 25 seconds fails.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(25) };

        private static string FilePath
        {
            get { return Path.Combine(AppPaths.LocalRoot, "license.dat"); }
        }

        internal static long UnixNow
        {
            // Whole seconds since the Unix epoch in UTC, with the fraction dropped.
            get { return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds; }
        }

        internal static string DeviceId
        {
            // Hashes a fixed prefix, the machine GUID and the current user's SID with SHA-256,
            // giving 64 lowercase hex characters. The id changes if either the machine or the
            // Windows user changes.
            get
            {
                string guid;
                using (RegistryKey key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                {
                    guid = Convert.ToString(key.GetValue("MachineGuid"));
                }
                using (SHA256 sha = SHA256.Create())
                {
                    byte[] bytes = Encoding.UTF8.GetBytes("SelraRix.FloatTray:" + guid + ":" + WindowsIdentity.GetCurrent().User.Value);
                    return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
                }
            }
        }

        internal static SavedLicense Load()
        {
            // Any failure, such as a missing file, data protected by another user, or bad JSON,
            // gives an empty state instead of an exception.
            try
            {
                byte[] encrypted = File.ReadAllBytes(FilePath);
                byte[] plain = ProtectedData.Unprotect(encrypted, null, DataProtectionScope.CurrentUser);
                return Json.Deserialize<SavedLicense>(Encoding.UTF8.GetString(plain)) ?? new SavedLicense();
            }
            catch { return new SavedLicense(); }
        }

        /// <summary>
        /// Writes to a temporary file first and then swaps it in, so a failed write leaves the
        /// previous license file in place.
        /// </summary>
        internal static void Save(SavedLicense state)
        {
            Directory.CreateDirectory(AppPaths.LocalRoot);
            byte[] plain = Encoding.UTF8.GetBytes(Json.Serialize(state));
            byte[] encrypted = ProtectedData.Protect(plain, null, DataProtectionScope.CurrentUser);
            string temp = FilePath + ".tmp";
            File.WriteAllBytes(temp, encrypted);
            if (File.Exists(FilePath)) { File.Replace(temp, FilePath, null); }
            else { File.Move(temp, FilePath); }
        }

        /// <summary>
        /// Succeeds only when the state is not revoked, the signature verifies, and every field
        /// matches this product, environment and device. On success the verified payload is
        /// returned through entitlement. Any missing key or bad cast is caught and counts as
        /// invalid.
        /// </summary>
        internal static bool Validate(SavedLicense state, out Dictionary<string, object> entitlement)
        {
            entitlement = null;
            try
            {
                if (state.ServerStatus == "revoked" || String.IsNullOrEmpty(state.Payload)) { return false; }
                Dictionary<string, object> payload = VerifyEnvelope(state.Payload, state.Signature);
                // A payload that carries a kind key is rejected, as are payloads without a license
                // id or activation id.
                if (payload == null || !payload.ContainsKey("licenseId") || !payload.ContainsKey("activationId") || payload.ContainsKey("kind")) { return false; }
                // Uses the later of the clock and the last time the license was seen, so moving
                // the clock back cannot extend the grace period.
                long now = Math.Max(UnixNow, state.LastSeen);
                // issuedAt may be up to 300 seconds ahead of now to allow for clock drift. With
                // now = 1000, issuedAt = 1300 passes and 1301 fails. graceUntil must not lie in
                // the past.
                if ((string)payload["issuer"] != "CampusOps HQ" ||
                    (string)payload["productId"] != "floattray" ||
                    (string)payload["environment"] != EnvironmentName ||
                    (string)payload["deviceId"] != DeviceId ||
                    Convert.ToInt32(payload["version"]) != 1 ||
                    Convert.ToInt32(payload["majorVersion"]) < 1 ||
                    Convert.ToInt64(payload["issuedAt"]) > now + 300 ||
                    Convert.ToInt64(payload["graceUntil"]) < now)
                { return false; }
                entitlement = payload;
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Returns the parsed payload only when the signature, an RSA SHA-256 signature over the
        /// Base64-decoded bytes, matches the embedded public key. Otherwise, or on any decoding
        /// error, it returns null.
        /// </summary>
        internal static Dictionary<string, object> VerifyEnvelope(string payload, string signature)
        {
            try
            {
                byte[] bytes = Convert.FromBase64String(payload);
                const string PublicKey = "<RSAKeyValue><Modulus>wm7+qvT/DsejjmqKT0VRLIBiKjmIr825HY+9k8ItuXWnX7X5H6Ax6w4brG9AFUb1yxBixZHJ7oPaXMEAjggSV1UloIyiHG47Kq41tjxN7uzTXuM3+B97EO23yzWMUAB8z9lio2Jk0y6Hd+EP8xtkpWX5ALaMyVHoljoUcJaAx5O4UlxFJyni3P2uVe5Gg0CGG67Suca6BNxaJmV+nQUZhTFTIATgyYYkUfe8UzUMgOnN84iYmclCdFcLXMYZmFjrfzegMo61TAme1svQN8+mah53pKnBwo+ETF7pL8QjsQAi2y3EEEpbp4yn6Hhv4Ye+WioLc29CH9HULYEgFQdu6w==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
                using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
                {
                    // Keeps the imported key out of the machine's key store.
                    rsa.PersistKeyInCsp = false;
                    rsa.FromXmlString(PublicKey);
                    if (!rsa.VerifyData(bytes, CryptoConfig.MapNameToOID("SHA256"), Convert.FromBase64String(signature))) { return null; }
                }
                return Json.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(bytes));
            }
            catch { return null; }
        }

        /// <summary>
        /// Posts the input as JSON to the base address plus the action name. A non-success status
        /// becomes a LicenseRequestException that carries the server's error text, if any, and the
        /// HTTP status code.
        /// </summary>
        internal static async Task<Dictionary<string, object>> Request(string action, object input)
        {
            using (var body = new StringContent(Json.Serialize(input), Encoding.UTF8, "application/json"))
            using (var response = await Http.PostAsync(Api + action, body))
            {
                string raw = await response.Content.ReadAsStringAsync();
                var dict = Json.Deserialize<Dictionary<string, object>>(raw);
                if (!response.IsSuccessStatusCode) { throw new LicenseRequestException(dict.ContainsKey("error") ? Convert.ToString(dict["error"]) : "Request failed.", (int)response.StatusCode); }
                return dict;
            }
        }

        /// <summary>
        /// The refresh flag only switches the endpoint. The returned entitlement is validated
        /// before Save, so a bad signature never reaches disk.
        /// </summary>
        internal static async Task<Dictionary<string, object>> Activate(string key, bool refresh = false)
        {
            Dictionary<string, object> response = await Request(refresh ? "refresh" : "activate", new { productId = "floattray", key = key.Trim(), deviceId = DeviceId, deviceName = "Windows PC" });
            Dictionary<string, object> entitlement = (Dictionary<string, object>)response["entitlement"];
            SavedLicense state = Load();
            state.Key = key.Trim();
            state.Payload = (string)entitlement["payload"];
            state.Signature = (string)entitlement["signature"];
            state.LastSeen = UnixNow;
            state.ServerStatus = "active";
            Dictionary<string, object> verified;
            if (!Validate(state, out verified)) { throw new Exception("The server returned an invalid license signature. Please contact support."); }
            Save(state);
            return response;
        }

        /// <summary>
        /// When the stored entitlement is still valid and its refreshAfter time has not passed,
        /// only LastSeen is advanced. Otherwise it asks the server again.
        /// </summary>
        internal static async Task RefreshIfDue()
        {
            SavedLicense state = Load();
            if (String.IsNullOrEmpty(state.Key)) { return; }
            Dictionary<string, object> entitlement;
            if (Validate(state, out entitlement) && Convert.ToInt64(entitlement["refreshAfter"]) > UnixNow) { state.LastSeen = Math.Max(state.LastSeen, UnixNow); Save(state); return; }
            try { await Activate(state.Key, true); }
            catch (LicenseRequestException ex) { if (ex.Status == 403 || ex.Status == 404) { state.ServerStatus = "revoked"; Save(state); } }
            catch { }
        }

        /// <summary>
        /// A random 32-byte claim, written as 64 hex characters, is saved before the request. That
        /// lets CheckPurchase prove ownership of the order later, even if the app restarts.
        /// </summary>
        internal static async Task<string> StartCheckout()
        {
            SavedLicense state = Load();
            var random = new byte[32];
            using (RandomNumberGenerator generator = RandomNumberGenerator.Create()) { generator.GetBytes(random); }
            state.Claim = BitConverter.ToString(random).Replace("-", "").ToLowerInvariant();
            state.OrderId = null;
            Save(state);
            Dictionary<string, object> response = await Request("checkout", new { productId = "floattray", deviceId = state.Claim });
            state.OrderId = (string)response["orderId"];
            Save(state);
            Uri url = new Uri((string)response["url"]);
            // Only an HTTPS address on the expected checkout host is returned for opening.
            if (url.Scheme != "https" || url.Host != "checkout.stripe.com") { throw new Exception("Unexpected payment destination."); }
            return url.AbsoluteUri;
        }

        /// <summary>
        /// Returns false until the server reports the order as active. Then it activates the key it
        /// received.
        /// </summary>
        internal static async Task<bool> CheckPurchase()
        {
            SavedLicense state = Load();
            if (String.IsNullOrEmpty(state.OrderId)) { return false; }
            Dictionary<string, object> response = await Request("claim", new { orderId = state.OrderId, deviceId = state.Claim });
            if ((string)response["status"] != "active") { return false; }
            await Activate((string)response["key"]);
            // Reloads because Activate saved its own copy. Saving the older state here would
            // overwrite the new entitlement.
            state = Load(); state.Claim = null; state.OrderId = null; Save(state);
            return true;
        }
    }

    /// <summary>
    /// Carries the HTTP status so callers can tell revocation (403/404) from other failures.
    /// </summary>
    internal sealed class LicenseRequestException : Exception
    {
        public int Status { get; private set; }
        public LicenseRequestException(string message, int status) : base(message) { Status = status; }
    }
}
