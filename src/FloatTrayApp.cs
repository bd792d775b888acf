/*
 * Runs a tray-resident WPF application that gathers recent clipboard images and new files from two
 * watched folders into a short, newest-first list shown on a preview window. Clipboard updates
 * arrive as window messages on the hidden tray window. Folder events go through a size-stability
 * poll. Both paths end in AddCapture, which drops duplicates, merges clipboard and folder copies
 * of the same screenshot by pixel hash, caps the list and redraws the window. Every capture path
 * and watcher setup checks CanUseFeatures, and a one-second timer re-evaluates it to restart
 * watchers and repaint the tray icon. The hotkey and clipboard listener need a window handle, so
 * they are registered in SourceInitialized.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Win32;
using WinForms = System.Windows.Forms;

namespace SelraRix.FloatTray
{
    internal sealed class FloatTrayApp : Application
    {
    /// <summary>
    /// Newest entry at index 0. Evictable entries are capped at 30. Shared by AddCapture and
    /// MergeScreenshot, and passed whole to the window for display.
    /// </summary>
    private readonly List<CaptureEntry> entries = new List<CaptureEntry>();
    private WinForms.NotifyIcon notify;
    /// <summary>
    /// Kept so the previous icon can be disposed after a replacement icon has been assigned, and
    /// again on exit.
    /// </summary>
    private System.Drawing.Icon currentTrayIcon;
    private bool monitoringPaused;
    private FileSystemWatcher screenshotWatcher;
    private FileSystemWatcher downloadWatcher;
    private HwndSource source;
    /// <summary>
    /// Zero until SourceInitialized runs. UpdateHotkey returns early while it is zero.
    /// </summary>
    private IntPtr handle;
    private bool hotkeyRegistered;
    private bool clipboardRegistered;
    /// <summary>
    /// Clipboard updates before this UTC time are ignored. SuppressClipboardMonitor moves it two
    /// seconds ahead.
    /// </summary>
    private DateTime ignoreClipboardUntil = DateTime.MinValue;
    /// <summary>
    /// Hash and time of the last saved clipboard image. The same hash arriving within 5 seconds is
    /// dropped.
    /// </summary>
    private string recentImageHash = "";
    private DateTime recentImageAt = DateTime.MinValue;
    private LicenseWindow licenseWindow;
    /// <summary>
    /// Last observed CanUseFeatures value. RefreshAccess restarts watchers only when the value
    /// differs from this.
    /// </summary>
    private bool lastAccess;
    /// <summary>
    /// Counts one-second ticks. Every 60th tick persists trial and license timestamps, and every
    /// 3600th refreshes the license.
    /// </summary>
    private int accessTicks;
    private readonly DispatcherTimer accessTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };

    public AppSettings Settings { get; private set; }
    public TrayWindow Window { get; private set; }

    /// <summary>
    /// Recomputed on every read by loading and validating the saved license or checking the trial.
    /// It is read per timer tick and per clipboard message, so it is never cached. The claims
    /// output is discarded.
    /// </summary>
    internal bool CanUseFeatures
    {
        get
        {
            Dictionary<string, object> claims;
            return LicenseClient.Validate(LicenseClient.Load(), out claims) || TrialClient.Active;
        }
    }

    /// <summary>
    /// Returns true at once when features are allowed. Otherwise it refreshes state and shows the
    /// license window, then returns false so the caller can stop.
    /// </summary>
    internal bool EnsureAccess()
    {
        if (CanUseFeatures) return true;
        RefreshAccess();
        ShowLicenseWindow();
        return false;
    }

    /// <summary>
    /// Watchers are rebuilt only on a change of access. For example, when a trial lapses, access is
    /// false and lastAccess is true, so watchers are disposed and not recreated, and the window is
    /// hidden. The icon, tooltip and license status are refreshed on every call.
    /// </summary>
    internal void RefreshAccess()
    {
        bool access = CanUseFeatures;
        if (access != lastAccess)
        {
            lastAccess = access;
            RestartWatchers();
            if (!access) { Window.Hide(); ShowLicenseWindow(); }
        }
        RefreshNotifyAppearance();
        if (licenseWindow != null) licenseWindow.UpdateStatus();
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // Dispatcher exceptions are logged and marked handled, so a failure in one handler does
        // not end the process.
        DispatcherUnhandledException += delegate(object sender, DispatcherUnhandledExceptionEventArgs args)
        {
            AppPaths.Log(args.Exception);
            args.Handled = true;
        };

        Settings = AppSettings.Load();
        Directory.CreateDirectory(AppPaths.LocalRoot);
        Directory.CreateDirectory(AppPaths.CapturesFolder);

        Window = new TrayWindow(this);
        // NOACTIVATE keeps the window from taking focus, and TOOLWINDOW keeps it off the taskbar.
        // The hook receives the clipboard and hotkey messages handled in WndProc.
        Window.SourceInitialized += delegate
        {
            handle = new WindowInteropHelper(Window).Handle;
            int exStyle = Native.GetWindowLong(handle, Native.GWL_EXSTYLE);
            Native.SetWindowLong(handle, Native.GWL_EXSTYLE, exStyle | Native.WS_EX_NOACTIVATE | Native.WS_EX_TOOLWINDOW);
            source = HwndSource.FromHwnd(handle);
            if (source != null) source.AddHook(WndProc);
            clipboardRegistered = Native.AddClipboardFormatListener(handle);
            UpdateHotkey();
        };

        // Showing the window at zero opacity and hiding it at once forces handle creation, which
        // runs SourceInitialized, without a visible flash. This lets the hotkey and listener exist
        // while the tray starts hidden.
        Window.Opacity = 0;
        Window.Show();
        Window.Hide();
        Window.Opacity = 1;

        SetupNotifyIcon();
        // Seeded before the first RefreshAccess, so that call restarts watchers only if access
        // actually changes.
        lastAccess = CanUseFeatures;
        RestartWatchers();
        // Rewriting the Run entry at each start keeps it pointing at the current executable path.
        if (Settings.LaunchAtLogin) SetStartup(true);

        // Queued so the license refresh runs after startup finishes. Access is then re-evaluated
        // with the refreshed result.
        Dispatcher.BeginInvoke(new Action(async () =>
        {
            await LicenseClient.RefreshIfDue();
            RefreshAccess();
        }));
        accessTimer.Tick += async delegate
        {
            RefreshAccess();
            // Runs on ticks 60, 120, 180 and so on. Errors are logged so the timer keeps running.
            if (++accessTicks % 60 == 0)
            {
                try
                {
                    TrialClient.Persist();
                    SavedLicense record = LicenseClient.Load();
                    if (!string.IsNullOrEmpty(record.Payload))
                    {
                        // LastSeen never moves backward: the larger of the stored value and now is
                        // kept. It is saved only when a license payload exists.
                        record.LastSeen = Math.Max(record.LastSeen, LicenseClient.UnixNow);
                        LicenseClient.Save(record);
                    }
                }
                catch (Exception ex) { AppPaths.Log(ex); }
            }
            // Tick 3600, about one hour. On that tick the 60-tick branch above also runs first.
            if (accessTicks % 3600 == 0)
            {
                await LicenseClient.RefreshIfDue();
                RefreshAccess();
            }
        };
        accessTimer.Start();
        // Shown on the first run, or whenever access is missing at startup. The flag is saved so
        // the first-run notice appears once.
        if (!Settings.TrialNoticeShown || !CanUseFeatures)
        {
            ShowLicenseWindow();
            Settings.TrialNoticeShown = true;
            Settings.Save();
        }
    }

    /// <summary>
    /// One license window at a time. Closed clears the field, so the next call creates a fresh
    /// window instead of reusing a closed one.
    /// </summary>
    public void ShowLicenseWindow()
    {
        if (licenseWindow == null)
        {
            licenseWindow = new LicenseWindow();
            licenseWindow.Closed += delegate { licenseWindow = null; };
        }
        licenseWindow.Show();
        licenseWindow.Activate();
    }

    /// <summary>
    /// The timer stops first so no tick runs during teardown. The hotkey is released with the same
    /// id it was registered under, and the tray icon is hidden before disposal.
    /// </summary>
    protected override void OnExit(ExitEventArgs e)
    {
        accessTimer.Stop();
        try { TrialClient.Persist(); } catch (Exception ex) { AppPaths.Log(ex); }
        DisposeWatcher(ref screenshotWatcher);
        DisposeWatcher(ref downloadWatcher);
        if (hotkeyRegistered) Native.UnregisterHotKey(handle, 41288);
        if (clipboardRegistered) Native.RemoveClipboardFormatListener(handle);
        if (source != null) source.RemoveHook(WndProc);
        if (notify != null) { notify.Visible = false; notify.Dispose(); }
        if (currentTrayIcon != null) { currentTrayIcon.Dispose(); currentTrayIcon = null; }
        base.OnExit(e);
    }

    /// <summary>
    /// A clipboard update schedules a read only when access, pause state, the setting and the
    /// suppression window all allow it, and the message is left unhandled. Hotkey id 41288 toggles
    /// the window. The result is always zero.
    /// </summary>
    private IntPtr WndProc(IntPtr hwnd, int message, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (message == Native.WM_CLIPBOARDUPDATE && CanUseFeatures && !monitoringPaused && Settings.WatchClipboard && DateTime.UtcNow >= ignoreClipboardUntil)
        {
            ScheduleClipboardRead();
        }
        else if (message == Native.WM_HOTKEY && wParam.ToInt32() == 41288)
        {
            Window.ToggleVisible();
            handled = true;
        }
        return IntPtr.Zero;
    }

    /// <summary>
    /// Polls every 180 ms with its own timer and counter per message. Null images and COMExceptions
    /// are retried up to 5 attempts. For example, a busy clipboard on ticks 1 to 4 and success on
    /// tick 5 saves the image, while failure on tick 5 gives up. A missing image or any other error
    /// stops at once.
    /// </summary>
    private void ScheduleClipboardRead()
    {
        int attempts = 0;
        var timer = new DispatcherTimer();
        timer.Interval = TimeSpan.FromMilliseconds(180);
        timer.Tick += delegate
        {
            attempts++;
            // Conditions are checked again because pausing, disabling or suppression can happen
            // between the message and the tick.
            if (!CanUseFeatures || monitoringPaused || !Settings.WatchClipboard || DateTime.UtcNow < ignoreClipboardUntil)
            {
                timer.Stop();
                return;
            }

            try
            {
                if (!Clipboard.ContainsImage())
                {
                    timer.Stop();
                    return;
                }
                BitmapSource image = Clipboard.GetImage();
                if (image == null)
                {
                    if (attempts >= 5)
                    {
                        timer.Stop();
                    }
                    return;
                }
                // Stopping before saving means this timer saves the image at most once.
                timer.Stop();
                SaveClipboardImage(image);
            }
            catch (COMException)
            {
                // The clipboard may still be busy. Retry for up to 5 attempts.
                if (attempts >= 5) timer.Stop();
            }
            catch (Exception ex)
            {
                AppPaths.Log(ex);
                timer.Stop();
            }
        };
        timer.Start();
    }

    /// <summary>
    /// Drops a repeat of the last image within 5 seconds. It then tries to attach the image to a
    /// folder screenshot already listed. Only if that fails does it write a PNG to the captures
    /// folder and add an entry marked as seen on the clipboard.
    /// </summary>
    private void SaveClipboardImage(BitmapSource image)
    {
        if (!CanUseFeatures) return;
        string fingerprint = ImageFingerprint(image);
        if (fingerprint == recentImageHash && DateTime.UtcNow.Subtract(recentImageAt).TotalSeconds < 5) return;
        recentImageHash = fingerprint;
        recentImageAt = DateTime.UtcNow;

        if (MergeScreenshot(fingerprint, true, null)) return;

        byte[] bytes;
        using (var output = new MemoryStream())
        {
            PngBitmapEncoder encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(image));
            encoder.Save(output);
            bytes = output.ToArray();
        }

        // Local time to the millisecond plus the first 5 characters of a dashless GUID, so two
        // saves in the same millisecond still get distinct names.
        string fileName = "Screenshot-" + DateTime.Now.ToString("yyyyMMdd-HHmmss-fff") + "-" + Guid.NewGuid().ToString("N").Substring(0, 5) + ".png";
        string filePath = Path.Combine(AppPaths.CapturesFolder, fileName);
        File.WriteAllBytes(filePath, bytes);
        AddCapture(filePath, "Screenshot", fingerprint, true);
    }

    public void AddFile(string filePath, string captureSource)
    {
        AddCapture(filePath, captureSource, null, false);
    }

    /// <summary>
    /// Converts to Bgra32 so identical pixels in different source formats hash the same. It then
    /// feeds width and height as 4-byte values and each row into SHA-256 and returns Base64. The
    /// dimensions separate same-byte images of different shape, such as 2x8 and 4x4.
    /// </summary>
    private static string ImageFingerprint(BitmapSource image)
    {
        var normalized = new FormatConvertedBitmap(image, PixelFormats.Bgra32, null, 0);
        // One reusable row buffer: a 1920-pixel-wide image gives a stride of 7680 bytes. checked
        // raises OverflowException instead of wrapping on huge widths.
        int stride = checked(normalized.PixelWidth * 4);
        byte[] pixels = new byte[stride];
        using (var sha = SHA256.Create())
        {
            byte[] dimensions = BitConverter.GetBytes(normalized.PixelWidth).Concat(BitConverter.GetBytes(normalized.PixelHeight)).ToArray();
            sha.TransformBlock(dimensions, 0, dimensions.Length, dimensions, 0);
            for (int y = 0; y < normalized.PixelHeight; y++)
            {
                normalized.CopyPixels(new System.Windows.Int32Rect(0, y, normalized.PixelWidth, 1), pixels, stride, 0);
                sha.TransformBlock(pixels, 0, pixels.Length, pixels, 0);
            }
            // Finalizes with no extra input so sha.Hash becomes readable.
            sha.TransformFinalBlock(new byte[0], 0, 0);
            return Convert.ToBase64String(sha.Hash);
        }
    }

    /// <summary>
    /// Finds a Screenshot entry with the same fingerprint, added within the last 15 seconds and not
    /// in the future, whose other half is missing. Clipboard calls match folder-only entries and
    /// set ClipboardSeen. File calls match clipboard-only entries and record the file path. For
    /// example, a clipboard entry at t and a matching file at t+3 merge, while a file at t+16
    /// becomes a new entry. An empty fingerprint never merges.
    /// </summary>
    private bool MergeScreenshot(string fingerprint, bool clipboard, string filePath)
    {
        if (string.IsNullOrEmpty(fingerprint)) return false;
        DateTime now = DateTime.UtcNow;
        CaptureEntry existing = entries.FirstOrDefault(x => x.Source == "Screenshot" && x.ImageFingerprint == fingerprint && now >= x.AddedUtc && now.Subtract(x.AddedUtc).TotalSeconds < 15 && (clipboard ? !x.ClipboardSeen : x.ClipboardSeen && x.ScreenshotFilePath == null));
        if (existing == null) return false;
        if (clipboard) existing.ClipboardSeen = true;
        else existing.ScreenshotFilePath = filePath;
        return true;
    }

    /// <summary>
    /// Rejects the capture when access is missing, the file is missing, or the path is already
    /// listed. Folder screenshots are hashed and may merge into a clipboard entry. Anything else is
    /// inserted at the front, followed by eviction and a redraw. Errors are logged, not thrown.
    /// </summary>
    private void AddCapture(string filePath, string captureSource, string fingerprint, bool clipboard)
    {
        if (!CanUseFeatures) return;
        try
        {
            if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath)) return;
            // ScreenshotFilePath is checked too because a merged folder file is stored only there,
            // and a later event for that path must not add it again.
            if (entries.Any(x => string.Equals(x.FilePath, filePath, StringComparison.OrdinalIgnoreCase) || string.Equals(x.ScreenshotFilePath, filePath, StringComparison.OrdinalIgnoreCase))) return;
            if (captureSource == "Screenshot" && !clipboard)
            {
                try
                {
                    // The sharing flags let the writer keep the file open or delete it. OnLoad
                    // decodes the pixels fully so the stream can close. On failure the fingerprint
                    // stays null and no merge happens.
                    using (var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                    {
                        fingerprint = ImageFingerprint(BitmapFrame.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad));
                    }
                }
                catch (Exception ex) { AppPaths.Log(ex); }
                if (MergeScreenshot(fingerprint, false, filePath)) return;
            }
            entries.Insert(0, new CaptureEntry { FilePath = filePath, Source = captureSource, AddedUtc = DateTime.UtcNow, ImageFingerprint = fingerprint, ClipboardSeen = clipboard, ScreenshotFilePath = captureSource == "Screenshot" && !clipboard ? filePath : null });
            // The list is newest-first, so the last unpinned entry is the oldest evictable one. If
            // every entry is pinned, the loop stops and the list may exceed 30.
            while (entries.Count > 30)
            {
                // Keep pinned captures and only evict the oldest unpinned capture.
                CaptureEntry evict = entries.LastOrDefault(x => !x.Pinned);
                if (evict == null)
                {
                    break;
                }
                entries.Remove(evict);
            }
            Window.Display(entries);
        }
        catch (Exception ex)
        {
            AppPaths.Log(ex);
        }
    }

    /// <summary>
    /// Redraws the whole window and restarts its auto-hide countdown.
    /// </summary>
    public void UpdateEntry(CaptureEntry entry)
    {
        Window.Render();
        Window.RestartHideCountdown();
    }

    public void SuppressClipboardMonitor()
    {
        // Both WndProc and scheduled reads skip clipboard changes until this time passes.
        ignoreClipboardUntil = DateTime.UtcNow.AddSeconds(2);
    }

    public void ExitApp()
    {
        // After Shutdown, OnExit releases the timer, watchers, hotkey, listener, hook and tray
        // icon.
        Window.AllowClose();
        Shutdown();
    }

    public void OpenCapturesFolder()
    {
        // Recreated first so opening the folder works even if it was deleted.
        Directory.CreateDirectory(AppPaths.CapturesFolder);
        Process.Start(new ProcessStartInfo(AppPaths.CapturesFolder) { UseShellExecute = true });
    }

    /// <summary>
    /// Always disposes both watchers, then recreates only those allowed and enabled. Pause, access
    /// changes and folder or setting changes all go through this. A field stays null when its
    /// folder is blank or missing.
    /// </summary>
    public void RestartWatchers()
    {
        DisposeWatcher(ref screenshotWatcher);
        DisposeWatcher(ref downloadWatcher);

        if (CanUseFeatures && !monitoringPaused && Settings.WatchScreenshots) screenshotWatcher = CreateWatcher(Settings.ScreenshotsFolder, "Screenshot");
        if (CanUseFeatures && !monitoringPaused && Settings.WatchDownloads) downloadWatcher = CreateWatcher(Settings.DownloadsFolder, "Download");
        RefreshNotifyAppearance();
    }

    /// <summary>
    /// Watches only the top level of the folder. Renamed is handled like Created, so a file
    /// finished under a temporary name is seen under its final name. Returns null on a blank or
    /// missing folder or on any setup failure.
    /// </summary>
    private FileSystemWatcher CreateWatcher(string folder, string captureSource)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder)) return null;
            var watcher = new FileSystemWatcher(folder);
            watcher.IncludeSubdirectories = false;
            watcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.CreationTime;
            // Watcher events are raised off the UI thread. QueueStableFile moves the polling onto
            // the Dispatcher.
            watcher.Created += delegate(object sender, FileSystemEventArgs args) { QueueStableFile(args.FullPath, captureSource); };
            watcher.Renamed += delegate(object sender, RenamedEventArgs args) { QueueStableFile(args.FullPath, captureSource); };
            watcher.Error += delegate(object sender, ErrorEventArgs args) { AppPaths.Log(args.GetException()); };
            watcher.EnableRaisingEvents = true;
            return watcher;
        }
        catch (Exception ex)
        {
            AppPaths.Log(ex);
            return null;
        }
    }

    /// <summary>
    /// Polls every 450 ms for at most 12 checks, about 5.4 seconds. A file is accepted once it
    /// exists, is non-empty and has the same size as at the previous check. lastSize starts at -1,
    /// so the first check never accepts. For example, sizes 0, 5000, 8000, 8000 add the file on the
    /// fourth tick.
    /// </summary>
    private void QueueStableFile(string filePath, string captureSource)
    {
        try
        {
            if (monitoringPaused || !AllowedFile(filePath, captureSource)) return;
            Dispatcher.BeginInvoke(new Action(delegate
            {
                int checks = 0;
                long lastSize = -1;
                var timer = new DispatcherTimer();
                timer.Interval = TimeSpan.FromMilliseconds(450);
                timer.Tick += delegate
                {
                    checks++;
                    if (monitoringPaused) { timer.Stop(); return; }
                    try
                    {
                        var info = new FileInfo(filePath);
                        if (info.Exists && info.Length > 0 && info.Length == lastSize)
                        {
                            timer.Stop();
                            AddFile(filePath, captureSource);
                            return;
                        }
                        lastSize = info.Exists ? info.Length : -1;
                    }
                    catch (IOException)
                    {
                        // The browser may still be writing or scanning the file.
                    }
                    catch (UnauthorizedAccessException)
                    {
                        timer.Stop();
                        return;
                    }
                    // A file whose size keeps changing, or that stays empty, is dropped after the
                    // twelfth check.
                    if (checks >= 12) timer.Stop();
                };
                timer.Start();
            }));
        }
        catch (Exception ex)
        {
            AppPaths.Log(ex);
        }
    }

    /// <summary>
    /// Extensions are lowercased, so ".PNG" matches. A screenshot source accepts only the listed
    /// image types. A download source accepts any extension not on the blocklist. A file with no
    /// extension is always rejected.
    /// </summary>
    private static bool AllowedFile(string filePath, string captureSource)
    {
        string ext = Path.GetExtension(filePath).ToLowerInvariant();
        if (string.IsNullOrEmpty(ext)) return false;
        if (captureSource == "Screenshot") return ext == ".png" || ext == ".jpg" || ext == ".jpeg" || ext == ".bmp" || ext == ".gif" || ext == ".webp";

        string[] blocked = { ".tmp", ".part", ".crdownload", ".download", ".partial", ".exe", ".msi", ".msix", ".bat", ".cmd", ".ps1", ".dll", ".zip", ".rar", ".7z", ".iso", ".torrent" };
        return !blocked.Contains(ext);
    }

    /// <summary>
    /// Turns events off before disposal and ignores errors. The ref parameter clears the caller's
    /// field so later calls see no watcher.
    /// </summary>
    private static void DisposeWatcher(ref FileSystemWatcher watcher)
    {
        if (watcher == null) return;
        try
        {
            watcher.EnableRaisingEvents = false;
            watcher.Dispose();
        }
        catch { }
        watcher = null;
    }

    /// <summary>
    /// Does nothing until the handle exists. It releases any earlier registration, then registers
    /// Ctrl+Shift+Space under id 41288 when enabled. hotkeyRegistered records whether
    /// RegisterHotKey succeeded, which fails if the combination is already taken.
    /// </summary>
    public void UpdateHotkey()
    {
        if (handle == IntPtr.Zero) return;
        if (hotkeyRegistered)
        {
            Native.UnregisterHotKey(handle, 41288);
            hotkeyRegistered = false;
        }
        if (Settings.EnableHotkey)
        {
            hotkeyRegistered = Native.RegisterHotKey(handle, 41288, Native.MOD_CONTROL | Native.MOD_SHIFT, Native.VK_SPACE);
        }
    }

    private bool SourcesEnabled
    {
        get { return Settings.WatchClipboard || Settings.WatchScreenshots || Settings.WatchDownloads; }
    }

    /// <summary>
    /// Checks run in order of precedence: missing access first, then pause, then no enabled source,
    /// else running.
    /// </summary>
    private string CurrentStatus
    {
        get
        {
            if (!CanUseFeatures) return "Activation required";
            if (monitoringPaused) return "Paused";
            if (!SourcesEnabled) return "Idle";
            return "Running";
        }
    }

    /// <summary>
    /// Draws the embedded artwork at 48x48 and adds a dark 17-pixel circle at 31,31 with an
    /// 11-pixel dot at 34,34. Both centres fall at 39.5, so the dot sits centred in the circle.
    /// GetHicon creates an unmanaged handle, so a managed clone is returned and the handle is
    /// destroyed in finally.
    /// </summary>
    private static System.Drawing.Icon MakeTrayIcon(bool inactive)
    {
        using (var icon = new System.Drawing.Bitmap(48, 48))
        using (var g = System.Drawing.Graphics.FromImage(icon))
        {
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            g.Clear(System.Drawing.Color.Transparent);
            using (Stream stream = BrandAssets.OpenIconStream())
            {
                if (stream == null) throw new InvalidOperationException("The embedded FloatTray icon is missing.");
                using (System.Drawing.Image artwork = System.Drawing.Image.FromStream(stream))
                    g.DrawImage(artwork, new System.Drawing.Rectangle(0, 0, 48, 48));
            }
            using (var mask = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(22, 27, 45)))
                g.FillEllipse(mask, 31, 31, 17, 17);
            using (var statusBrush = new System.Drawing.SolidBrush(inactive
                ? System.Drawing.Color.FromArgb(250, 191, 96)
                : System.Drawing.Color.FromArgb(54, 233, 178)))
            g.FillEllipse(statusBrush, 34, 34, 11, 11);
            IntPtr hIcon = icon.GetHicon();
            try { return (System.Drawing.Icon)System.Drawing.Icon.FromHandle(hIcon).Clone(); }
            finally { Native.DestroyIcon(hIcon); }
        }
    }

    /// <summary>
    /// Assigns the new icon before disposing the old one, so the tray never holds a disposed icon.
    /// The icon shows as inactive when access is missing, monitoring is paused or no source is
    /// enabled.
    /// </summary>
    private void RefreshNotifyAppearance()
    {
        if (notify == null) return;
        System.Drawing.Icon previous = currentTrayIcon;
        // The operating status is shown in the tooltip and menu, and on the preview-tray card.
        currentTrayIcon = MakeTrayIcon(!CanUseFeatures || monitoringPaused || !SourcesEnabled);
        notify.Icon = currentTrayIcon;
        notify.Text = "FloatTray - " + CurrentStatus + " | IxnoVio HQ";
        if (previous != null) previous.Dispose();
        if (Window != null) Window.SetMonitoringStatus(CurrentStatus);
    }

    private void ToggleMonitoring()
    {
        // RestartWatchers disposes or recreates the watchers and repaints the icon. Clipboard
        // reads check monitoringPaused directly.
        monitoringPaused = !monitoringPaused;
        RestartWatchers();
    }

    /// <summary>
    /// Left click toggles the window. The context menu is rebuilt on every Opening, so labels and
    /// check marks reflect the current state.
    /// </summary>
    private void SetupNotifyIcon()
    {
        notify = new WinForms.NotifyIcon();
        RefreshNotifyAppearance();
        notify.Visible = true;
        notify.MouseClick += delegate(object sender, WinForms.MouseEventArgs args)
        {
            if (args.Button == WinForms.MouseButtons.Left) Window.ToggleVisible();
        };

        var context = new WinForms.ContextMenuStrip();
        context.Opening += delegate
        {
            context.Items.Clear();
            var status = new WinForms.ToolStripMenuItem("FloatTray  |  " + CurrentStatus);
            status.Enabled = false;
            context.Items.Add(status);
            AddMenu(context.Items, Window.IsVisible ? "Hide preview tray" : "Show preview tray", delegate { Window.ToggleVisible(); });
            AddMenu(context.Items, monitoringPaused ? "Resume monitoring" : "Pause monitoring", delegate { ToggleMonitoring(); });
            context.Items.Add(new WinForms.ToolStripSeparator());
            // The clipboard toggle only repaints because it has no watcher. The folder toggles
            // rebuild watchers.
            AddToggle(context.Items, "Capture clipboard images / Win+Shift+S", Settings.WatchClipboard, delegate(bool value) { Settings.WatchClipboard = value; Settings.Save(); RefreshNotifyAppearance(); });
            AddToggle(context.Items, "Watch Screenshots folder", Settings.WatchScreenshots, delegate(bool value) { Settings.WatchScreenshots = value; Settings.Save(); RestartWatchers(); });
            AddToggle(context.Items, "Watch Downloads folder", Settings.WatchDownloads, delegate(bool value) { Settings.WatchDownloads = value; Settings.Save(); RestartWatchers(); });

            context.Items.Add(new WinForms.ToolStripSeparator());
            var hideMenu = new WinForms.ToolStripMenuItem("Auto-hide");
            foreach (int seconds in new int[] { 10, 30, 60, 120, 0 })
            {
                // For example, 10 becomes "10 seconds", 60 becomes "1 minute", 120 becomes "2
                // minutes" and 0 becomes "Never".
                string label = seconds == 0 ? "Never" : seconds < 60 ? seconds + " seconds" : seconds / 60 + (seconds == 60 ? " minute" : " minutes");
                // The bool is ignored, so clicking always selects this value. Each closure holds
                // its own loop value.
                AddToggle(hideMenu.DropDownItems, label, Settings.AutoHideSeconds == seconds, delegate(bool unused) { Settings.AutoHideSeconds = seconds; Settings.Save(); Window.RestartHideCountdown(); });
            }
            context.Items.Add(hideMenu);

            var countMenu = new WinForms.ToolStripMenuItem("Number of previews");
            foreach (int count in new int[] { 3, 4, 5 })
            {
                AddToggle(countMenu.DropDownItems, count.ToString(), Settings.MaxCards == count, delegate(bool unused) { Settings.MaxCards = count; Settings.Save(); Window.Render(); });
            }
            context.Items.Add(countMenu);
            AddToggle(context.Items, "Enable Ctrl+Shift+Space shortcut", Settings.EnableHotkey, delegate(bool value) { Settings.EnableHotkey = value; Settings.Save(); UpdateHotkey(); });
            // SetStartup updates and saves the setting itself, and only after the registry change
            // succeeds.
            AddToggle(context.Items, "Start with Windows", Settings.LaunchAtLogin, delegate(bool value) { SetStartup(value); });

            context.Items.Add(new WinForms.ToolStripSeparator());
            AddMenu(context.Items, "Choose Screenshots folder...", delegate { ChooseFolder(true); });
            AddMenu(context.Items, "Choose Downloads folder...", delegate { ChooseFolder(false); });
            AddMenu(context.Items, "Open saved captures", delegate { OpenCapturesFolder(); });
            context.Items.Add(new WinForms.ToolStripSeparator());
            AddMenu(context.Items, "License & Activation", delegate { ShowLicenseWindow(); });
            AddMenu(context.Items, "About FloatTray", delegate
            {
                WinForms.MessageBox.Show("FloatTray v1.0.0\nIxnoVio HQ\n\n14-day free trial. Then $10.99 USD once for two Windows PCs, plus applicable tax.\n\nGreen dot: monitoring is running. Amber dot: paused/idle.\n\nCtrl+Shift+Space: show or hide preview tray.", "About FloatTray", WinForms.MessageBoxButtons.OK, WinForms.MessageBoxIcon.Information);
            });
            AddMenu(context.Items, "Exit FloatTray", delegate { ExitApp(); });
        };
        notify.ContextMenuStrip = context;
    }

    /// <summary>
    /// Writes the quoted executable path under the per-user Run key, so paths with spaces stay
    /// intact. Disabling removes the value without failing when it is absent. Failures are logged
    /// and shown, and the setting is left unchanged.
    /// </summary>
    private void SetStartup(bool enable)
    {
        try
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", true))
            {
                if (key == null) throw new InvalidOperationException("Windows startup registry key was unavailable.");
                if (enable) key.SetValue("SelraRix.FloatTray", "\"" + Process.GetCurrentProcess().MainModule.FileName + "\"");
                else key.DeleteValue("SelraRix.FloatTray", false);
            }
            Settings.LaunchAtLogin = enable;
            Settings.Save();
        }
        catch (Exception ex)
        {
            AppPaths.Log(ex);
            WinForms.MessageBox.Show("Could not change Windows startup: " + ex.Message, "FloatTray", WinForms.MessageBoxButtons.OK, WinForms.MessageBoxIcon.Warning);
        }
    }

    /// <summary>
    /// Opens at the current folder. Cancel leaves the settings untouched, and OK saves the new
    /// folder and rebuilds watchers.
    /// </summary>
    private void ChooseFolder(bool screenshots)
    {
        using (var dialog = new WinForms.FolderBrowserDialog())
        {
            dialog.Description = screenshots ? "Select the Screenshots folder to monitor" : "Select the Downloads folder to monitor";
            dialog.SelectedPath = screenshots ? Settings.ScreenshotsFolder : Settings.DownloadsFolder;
            if (dialog.ShowDialog() != WinForms.DialogResult.OK) return;
            if (screenshots) Settings.ScreenshotsFolder = dialog.SelectedPath;
            else Settings.DownloadsFolder = dialog.SelectedPath;
            Settings.Save();
            RestartWatchers();
        }
    }

    private static void AddMenu(WinForms.ToolStripItemCollection items, string label, Action callback)
    {
        var item = new WinForms.ToolStripMenuItem(label);
        item.Click += delegate { callback(); };
        items.Add(item);
    }

    /// <summary>
    /// The callback receives the opposite of the state when the menu was built. This stays correct
    /// because the menu is rebuilt on each opening.
    /// </summary>
    private static void AddToggle(WinForms.ToolStripItemCollection items, string label, bool enabled, Action<bool> callback)
    {
        var item = new WinForms.ToolStripMenuItem(label);
        item.Checked = enabled;
        item.Click += delegate { callback(!enabled); };
        items.Add(item);
    }
    }
}
