/*
 * Holds the user's options, with defaults set in the constructor, and stores them as XML under the
 * local data root. Load falls back to defaults on any failure and coerces out-of-range values.
 * Save writes a temp file and swaps it in, logging rather than throwing on failure.
 */
using System;
using System.IO;
using System.Xml.Serialization;

namespace SelraRix.FloatTray
{
    [Serializable]
    public sealed class AppSettings
    {
        public bool WatchClipboard { get; set; }
        public bool WatchScreenshots { get; set; }
        public bool WatchDownloads { get; set; }
        public bool LaunchAtLogin { get; set; }
        public bool EnableHotkey { get; set; }
        public bool TrialNoticeShown { get; set; }
        public int AutoHideSeconds { get; set; }
        public int MaxCards { get; set; }
        public string ScreenshotsFolder { get; set; }
        public string DownloadsFolder { get; set; }

        /// <summary>
        /// XmlSerializer also runs this constructor, so elements missing from a stored file keep
        /// these defaults. TrialNoticeShown stays false.
        /// </summary>
        public AppSettings()
        {
            WatchClipboard = true;
            WatchScreenshots = true;
            WatchDownloads = true;
            LaunchAtLogin = false;
            EnableHotkey = true;
            AutoHideSeconds = 30;
            MaxCards = 4;
            ScreenshotsFolder = AppPaths.DefaultScreenshots();
            DownloadsFolder = AppPaths.DefaultDownloads();
        }

        public static AppSettings Load()
        {
            try
            {
                using (var stream = File.OpenRead(AppPaths.SettingsFile))
                {
                    var settings = (AppSettings)new XmlSerializer(typeof(AppSettings)).Deserialize(stream);
                    // MaxCards outside 3 to 5 becomes 4, and AutoHideSeconds outside the listed
                    // set becomes 30, so a stored 45 reads back as 30.
                    if (settings.MaxCards < 3 || settings.MaxCards > 5) settings.MaxCards = 4;
                    if (settings.AutoHideSeconds != 0 && settings.AutoHideSeconds != 10 &&
                        settings.AutoHideSeconds != 30 && settings.AutoHideSeconds != 60 &&
                        settings.AutoHideSeconds != 120) settings.AutoHideSeconds = 30;
                    return settings;
                }
            }
            catch
            {
                return new AppSettings();
            }
        }

        public void Save()
        {
            try
            {
                Directory.CreateDirectory(AppPaths.LocalRoot);
                var temp = AppPaths.SettingsFile + ".tmp";
                using (var stream = File.Create(temp))
                    new XmlSerializer(typeof(AppSettings)).Serialize(stream, this);
                // File.Move fails if the target exists, so the old file is deleted first.
                if (File.Exists(AppPaths.SettingsFile)) File.Delete(AppPaths.SettingsFile);
                File.Move(temp, AppPaths.SettingsFile);
            }
            catch (Exception ex)
            {
                AppPaths.Log(ex);
            }
        }
    }
}
