/*
 * Builds the per-user paths where the app keeps its data, and the default folders it watches. It
 * also appends exception text to an error log under the local data root. Settings and the log
 * share LocalRoot, so each creates that directory before writing.
 */
using System;
using System.Runtime.InteropServices;
using System.IO;

namespace SelraRix.FloatTray
{
    static class AppPaths
    {
        public static string LocalRoot
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SelraRix", "FloatTray"); }
        }
        public static string SettingsFile
        {
            get { return Path.Combine(LocalRoot, "settings.xml"); }
        }
        public static string CapturesFolder
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "FloatTray"); }
        }
        public static void Log(Exception ex)
        {
            try
            {
                // Each entry is a local-time sortable timestamp followed by the full exception
                // text. Any failure while logging is swallowed, so Log never throws to its caller.
                Directory.CreateDirectory(LocalRoot);
                File.AppendAllText(Path.Combine(LocalRoot, "errors.log"), DateTime.Now.ToString("s") + " " + ex + Environment.NewLine);
            }
            catch
            {
            }
        }
        public static string DefaultScreenshots()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "Screenshots");
        }
        public static string DefaultDownloads()
        {
            // Starts from the profile-relative folder and replaces it only when the shell call
            // returns zero with a non-null string. The buffer is freed in finally however the call
            // ends.
            string fallback = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
            IntPtr raw = IntPtr.Zero;
            try
            {
                Guid folder = new Guid("374DE290-123F-4565-9164-39C4925E467B");
                if (Native.SHGetKnownFolderPath(ref folder, 0, IntPtr.Zero, out raw) == 0 && raw != IntPtr.Zero)
                    fallback = Marshal.PtrToStringUni(raw) ?? fallback;
            }
            catch
            {
            }
            finally
            {
                if (raw != IntPtr.Zero) Marshal.FreeCoTaskMem(raw);
            }
            return fallback;
        }
    }
}
