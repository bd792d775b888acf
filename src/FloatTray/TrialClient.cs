/*
 * Keeps a signed, device-bound trial ticket. Start asks the license server for one, Accept
 * verifies and stores it, and Persist writes it to a local file encrypted with per-user DPAPI.
 * Load runs lazily from the properties: it decrypts and validates the file once and sets a time
 * anchor from the latest of the clock, the saved LastSeen and issuedAt. Time then advances from
 * that anchor by a monotonic stopwatch, so moving the clock back cannot extend the trial. The
 * remaining types hold RSA public keys and Win32 interop declarations.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace SelraRix.FloatTray
{
    /// <summary>
    /// Stored record holding the server's payload and signature as received, plus the last
    /// effective time written by Persist.
    /// </summary>
    internal sealed class SavedTrial
    {
        public string Payload { get; set; }
        public string Signature { get; set; }
        public long LastSeen { get; set; }
    }

    /// <summary>
    /// A separate signed two-week trial ticket.
    /// </summary>
    internal static class TrialClient
    {
        /// <summary>
        /// Measures time since the last Load or Accept; added to anchor, it gives a clock that
        /// never runs backwards within the process.
        /// </summary>
        private static readonly Stopwatch elapsed = new Stopwatch();
        private static SavedTrial saved;
        private static Dictionary<string, object> ticket;
        private static long anchor;
        /// <summary>
        /// Set when the system clock read more than 300 seconds before anchor at load. It stays set
        /// until Accept clears it, which keeps Active false.
        /// </summary>
        private static bool clockChanged;

        static string FilePath { get { return Path.Combine(SelraRix.FloatTray.AppPaths.LocalRoot, "trial.dat"); } }
        internal static bool HasTrial { get { Load(); return ticket != null; } }
        /// <summary>
        /// Example: anchor 1,000,000 with 60 s elapsed and the clock moved back to 900,000 gives
        /// 1,000,060.
        /// </summary>
        internal static long EffectiveNow { get { Load(); return Math.Max(LicenseClient.UnixNow, anchor + (long)elapsed.Elapsed.TotalSeconds); } }
        internal static long ExpiresAt { get { Load(); return ticket == null ? 0 : Convert.ToInt64(ticket["expiresAt"]); } }
        internal static bool Active { get { return HasTrial && !clockChanged && EffectiveNow < ExpiresAt; } }
        internal static string Status
        {
            get
            {
                if (!HasTrial) return "Start your 14-day free trial";
                if (clockChanged) return "Connect to verify your trial";
                if (!Active) return "Trial ended — purchase required";
                // Rounds remaining days up, showing at least 1. Example: 103,680 s (1.2 days)
                // shows 2, and 30 s shows 1.
                return "Free trial — " + Math.Max(1, (int)Math.Ceiling((ExpiresAt - EffectiveNow) / 86400.0)) + " days remaining";
            }
        }

        /// <summary>
        /// Returns the payload fields only if the signature verifies and the issuer, kind, product,
        /// environment, this device's id and version 1 all match. Any exception, such as a missing
        /// key or a bad cast, yields null.
        /// </summary>
        private static Dictionary<string, object> Validate(SavedTrial state)
        {
            try
            {
                var t = LicenseClient.VerifyEnvelope(state.Payload, state.Signature);
                if (t == null || (string)t["issuer"] != "IxnoVio HQ" ||
                    (string)t["kind"] != "trial" || (string)t["productId"] != "floattray" ||
                    (string)t["environment"] != "live" ||
                    (string)t["deviceId"] != LicenseClient.DeviceId || Convert.ToInt32(t["version"]) != 1) return null;
                long start = Convert.ToInt64(t["startedAt"]), end = Convert.ToInt64(t["expiresAt"]);
                // Requires a positive start, a span of exactly 1,209,600 s (14 days), and an
                // issuedAt no earlier than startedAt.
                if (start <= 0 || end - start != 14L * 24 * 60 * 60 || Convert.ToInt64(t["issuedAt"]) < start) return null;
                return t;
            }
            catch { return null; }
        }
        private static void Load()
        {
            // Runs once per process, because saved is non-null afterwards; Accept replaces it
            // directly.
            if (saved != null) return;
            // A missing or undecryptable file becomes an empty record that fails validation, so
            // HasTrial is false.
            try { saved = LicenseClient.Json.Deserialize<SavedTrial>(Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(FilePath), null, DataProtectionScope.CurrentUser))); }
            catch { saved = null; }
            saved = saved ?? new SavedTrial();
            ticket = Validate(saved);
            anchor = Math.Max(LicenseClient.UnixNow, saved.LastSeen);
            if (ticket != null) anchor = Math.Max(anchor, Convert.ToInt64(ticket["issuedAt"]));
            // Example: anchor 1,000,000 and clock 999,600 gives 999,900 < 1,000,000, so the flag
            // is set; a clock 200 s behind is tolerated.
            clockChanged = LicenseClient.UnixNow + 300 < anchor;
            elapsed.Restart();
        }
        internal static void Persist()
        {
            Load();
            if (ticket == null) return;
            // The saved LastSeen raises the floor for the next Load, so a clock rolled back
            // between runs is still detected.
            saved.LastSeen = EffectiveNow;
            var data = ProtectedData.Protect(Encoding.UTF8.GetBytes(LicenseClient.Json.Serialize(saved)), null, DataProtectionScope.CurrentUser);
            Directory.CreateDirectory(SelraRix.FloatTray.AppPaths.LocalRoot);
            // Writing to a temporary file and then swapping it in avoids a truncated trial file.
            // File.Replace needs an existing destination, so Move handles the first save.
            var temporary = FilePath + ".tmp";
            File.WriteAllBytes(temporary, data);
            if (File.Exists(FilePath)) File.Replace(temporary, FilePath, null); else File.Move(temporary, FilePath);
        }
        /// <summary>
        /// Throws if Validate rejects the ticket and leaves the current state unchanged; otherwise
        /// it resets the anchor and stopwatch and then persists.
        /// </summary>
        internal static void Accept(string payload, string signature)
        {
            var candidate = new SavedTrial { Payload = payload, Signature = signature };
            var parsed = Validate(candidate);
            if (parsed == null) throw new Exception("The server returned an invalid trial signature. Contact support.");
            saved = candidate;
            ticket = parsed;
            anchor = Convert.ToInt64(ticket["issuedAt"]);
            elapsed.Restart();
            clockChanged = false;
            Persist();
        }
        internal static async Task Start()
        {
            // Exceptions from the request or from casting the "trial" object propagate to the
            // caller.
            var result = await LicenseClient.Request("trial", new { productId = "floattray", deviceId = LicenseClient.DeviceId });
            var trial = (Dictionary<string, object>)result["trial"];
            Accept((string)trial["payload"], (string)trial["signature"]);
        }
    }

    internal static class LicenseTrust
    {
        internal const bool SalesReady = true;
        internal const string TestPublicKey = "<RSAKeyValue><Modulus>kS8Ej+4Y+r+aREN+VKv3Fah4Di1gUDcxe8+bA10PVbNRc7P+X+gFftQhWCmDHYQvugkqgtk1n4uBYPUrAAmHjIOKbyrMJxv6Jle5HX7Wc/+QewDGBh3Mlk9etrKsPTswusesEsgK6779nEXybQ1D+UgPTQ4ykarZHqKL4xwqnw6F6/a/IgtO1xJCxEc8VnRVrG/fe5QD/TM53iBx2QjGgRc2h47UJjcS3Vy6dV0znmisqofqTuE+n8SyEi+Iw6AAdx8WLoEH8CLta+01btBlga0ir25I4lbbnAt/V7EX3wx+QEVgFzexd4vslU8/ma+J4i81NL6OrTkI+8QB+3Jlew==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
        internal const string LivePublicKey = "<RSAKeyValue><Modulus>wm7+qvT/DsejjmqKT0VRLIBiKjmIr825HY+9k8ItuXWnX7X5H6Ax6w4brG9AFUb1yxBixZHJ7oPaXMEAjggSV1UloIyiHG47Kq41tjxN7uzTXuM3+B97EO23yzWMUAB8z9lio2Jk0y6Hd+EP8xtkpWX5ALaMyVHoljoUcJaAx5O4UlxFJyni3P2uVe5Gg0CGG67Suca6BNxaJmV+nQUZhTFTIATgyYYkUfe8UzUMgOnN84iYmclCdFcLXMYZmFjrfzegMo61TAme1svQN8+mah53pKnBwo+ETF7pL8QjsQAi2y3EEEpbp4yn6Hhv4Ye+WioLc29CH9HULYEgFQdu6w==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
    }

    internal static class Native
    {
        public const int WM_CLIPBOARDUPDATE = 0x31D;
        public const int WM_HOTKEY = 0x312;
        /// <summary>
        /// UnregisterHotKey must pass the same id that was used at registration.
        /// </summary>
        public const int HOTKEY_ID = 0xA1B0;
        public const int MOD_CONTROL = 0x2;
        public const int MOD_SHIFT = 0x4;
        public const int GWL_EXSTYLE = -20;
        /// <summary>
        /// WS_EX_NOACTIVATE keeps a window from taking focus on click. WS_EX_TOOLWINDOW keeps it
        /// out of the taskbar and Alt+Tab.
        /// </summary>
        public const int WS_EX_NOACTIVATE = 0x08000000;
        public const int WS_EX_TOOLWINDOW = 0x80;
        public const int VK_SPACE = 0x20;

        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool AddClipboardFormatListener(IntPtr hwnd);

        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool RemoveClipboardFormatListener(IntPtr hwnd);

        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool RegisterHotKey(IntPtr hwnd, int id, int mods, int key);

        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool UnregisterHotKey(IntPtr hwnd, int id);

        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool DestroyIcon(IntPtr hIcon);

        [DllImport("user32.dll", EntryPoint = "GetWindowLongW", SetLastError = true)]
        public static extern int GetWindowLong(IntPtr hwnd, int index);

        [DllImport("user32.dll", EntryPoint = "SetWindowLongW", SetLastError = true)]
        public static extern int SetWindowLong(IntPtr hwnd, int index, int style);

        /// <summary>
        /// The caller owns the returned path pointer and frees it with CoTaskMemFree.
        /// </summary>
        [DllImport("shell32.dll")]
        public static extern int SHGetKnownFolderPath(ref Guid rfid, uint flags,
            IntPtr token, out IntPtr path);
    }
}
