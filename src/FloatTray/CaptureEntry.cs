/*
 * Holds one captured item's file path, source, pin flag, add time, image fingerprint and related
 * flags.
 */
using System;

namespace SelraRix.FloatTray
{
    sealed class CaptureEntry
    {
        public string FilePath;
        public string Source;
        public bool Pinned;
        public DateTime AddedUtc;
        public string ImageFingerprint;
        public bool ClipboardSeen;
        public string ScreenshotFilePath;
    }
}
