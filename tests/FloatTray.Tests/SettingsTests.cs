/*
 * Saves settings through AppSettings, reads them back and checks which values survive. Choices the
 * menu offers round-trip, values outside them fall back to defaults field by field, and a
 * truncated XML file yields every default.
 */
using System.IO;
using Xunit;

namespace SelraRix.FloatTray.Tests
{
    [Collection("Profile")]
    public sealed class SettingsTests
    {
        public SettingsTests() { Profile.Clear(); }

        [Fact]
        public void MenuChoicesComeBackFromSettingsXml()
        {
            new AppSettings { MaxCards = 5, AutoHideSeconds = 0, WatchDownloads = false, EnableHotkey = false, ScreenshotsFolder = "/shots" }.Save();

            AppSettings loaded = AppSettings.Load();

            Assert.True(File.Exists(AppPaths.SettingsFile));
            Assert.Equal(5, loaded.MaxCards);
            Assert.Equal(0, loaded.AutoHideSeconds);
            Assert.False(loaded.WatchDownloads);
            Assert.False(loaded.EnableHotkey);
            Assert.Equal("/shots", loaded.ScreenshotsFolder);
        }

        [Fact]
        public void ChoicesOutsideTheMenuLoadAsDefaults()
        {
            new AppSettings { MaxCards = 9, AutoHideSeconds = 45, WatchClipboard = false }.Save();

            AppSettings loaded = AppSettings.Load();

            // 9 and 45 are not menu choices, so MaxCards falls back to 4 and AutoHideSeconds to
            // 30, while the WatchClipboard value that was saved is kept.
            Assert.Equal(4, loaded.MaxCards);
            Assert.Equal(30, loaded.AutoHideSeconds);
            Assert.False(loaded.WatchClipboard);
        }

        [Fact]
        public void UnreadableSettingsXmlLoadsDefaults()
        {
            Directory.CreateDirectory(AppPaths.LocalRoot);
            // The element is left unclosed, so the file can't be parsed and Load must fall back to
            // defaults instead of throwing.
            File.WriteAllText(AppPaths.SettingsFile, "<AppSettings><MaxCards>five");

            AppSettings loaded = AppSettings.Load();

            Assert.Equal(4, loaded.MaxCards);
            Assert.Equal(30, loaded.AutoHideSeconds);
            Assert.True(loaded.WatchClipboard && loaded.EnableHotkey);
        }
    }
}
