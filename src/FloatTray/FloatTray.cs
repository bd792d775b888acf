/*
 * Builds a borderless, topmost WPF tray window that shows recent capture entries as cards in a
 * horizontal scroll row, and holds a plain record of license fields. The owner app passes its
 * entry list to Display, which copies it into the visible list, rebuilds the cards in Render and
 * shows the window. Each card sends clicks to a clipboard copy, drags to a file drop and
 * context-menu choices back to the owner. A dispatcher timer hides the window after the configured
 * seconds unless the pointer is over it or an entry is pinned. Moving the window by hand stops
 * later shows from snapping it back to the work-area corner, and closing only hides it until
 * AllowClose is called.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Drawing.Imaging;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Forms = System.Windows.Forms;

namespace SelraRix.FloatTray {
sealed class TrayWindow : Window {
    readonly FloatTrayApp app;
    readonly StackPanel cards;
    readonly TextBlock itemCount, monitoringStatus;
    readonly DispatcherTimer hideTimer;
    /// <summary>
    /// Holds the entries from the last Display call; Render sorts and trims this list, and the hide
    /// countdown checks it for pinned entries.
    /// </summary>
    readonly List<CaptureEntry> visible = new List<CaptureEntry>();
    /// <summary>
    /// Card-relative position of the last left press, compared against the system drag distances to
    /// tell a click from a drag.
    /// </summary>
    Point pressPoint;
    /// <summary>
    /// hovered blocks auto-hide, manuallyMoved stops ShowTray from resetting the position,
    /// dragStarted stops the copy on release after a drag, and allowClose lets OnClosing pass a
    /// close through.
    /// </summary>
    bool hovered, manuallyMoved, dragStarted, allowClose;

    /// <summary>
    /// A new brush is parsed on every call, and an invalid hex string throws; freezing makes the
    /// brush immutable so it can be shared.
    /// </summary>
    static SolidColorBrush Brush(string hex) { var b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex)); b.Freeze(); return b; }
    static TextBlock Label(string text, double size, string color, FontWeight weight) {
        return new TextBlock { Text = text, FontSize = size, Foreground = Brush(color), FontWeight = weight, VerticalAlignment = VerticalAlignment.Center };
    }

    public TrayWindow(FloatTrayApp owner) {
        app = owner;
        Width = 493;
        SizeToContent = SizeToContent.Height;
        WindowStyle = WindowStyle.None; ResizeMode = ResizeMode.NoResize; ShowInTaskbar = false;
        // ShowActivated false keeps the tray from taking focus from the foreground app;
        // transparency needs the None style set above and lets the rounded corners and shadow
        // show.
        ShowActivated = false; AllowsTransparency = true; Background = Brushes.Transparent;
        WindowStartupLocation = WindowStartupLocation.Manual; Topmost = true; Title = "FloatTray";
        FontFamily = new FontFamily("Segoe UI");

        var frame = new Border { Background = Brush("#151B2C"), BorderBrush = Brush("#34405D"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(17), Padding = new Thickness(14, 12, 14, 13), Effect = new DropShadowEffect { Color = Colors.Black, Opacity = .35, BlurRadius = 22, ShadowDepth = 4 } };
        Content = frame;
        var stack = new StackPanel(); frame.Child = stack;
        var header = new DockPanel { LastChildFill = false, Margin = new Thickness(2, 0, 2, 11) }; stack.Children.Add(header);
        var titleStack = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        DockPanel.SetDock(titleStack, Dock.Left); header.Children.Add(titleStack);
        var appIcon = BrandAssets.LoadWpfIcon();
        if (appIcon != null) titleStack.Children.Add(new Image { Source = appIcon, Width = 24, Height = 24, Stretch = Stretch.Uniform, Margin = new Thickness(0, 0, 8, 0) });
        titleStack.Children.Add(Label("FloatTray", 15, "#F4F6FF", FontWeights.SemiBold));
        var creditText = Label("  by CampusOps HQ", 10, "#9CAAC6", FontWeights.Normal);
        titleStack.Children.Add(creditText);
        monitoringStatus = Label("  ● RUNNING", 9, "#48E8B8", FontWeights.Bold);
        titleStack.Children.Add(monitoringStatus);
        var close = SmallButton("×", "Hide preview tray", () => Hide()); DockPanel.SetDock(close, Dock.Right); header.Children.Add(close);
        var reset = SmallButton("⌂", "Return tray to taskbar corner", () => ResetPosition()); DockPanel.SetDock(reset, Dock.Right); header.Children.Add(reset);
        // A double-click resets the position. A single press on the header starts a native window
        // drag, except when the event's original source is a Button.
        header.MouseLeftButtonDown += (sender, args) => {
            if (args.ClickCount == 2) { ResetPosition(); return; }
            if (args.OriginalSource is Button) return;
            if (args.LeftButton == MouseButtonState.Pressed) {
                // DragMove returns only after the button is released, so manuallyMoved is set once
                // the drag ends; it throws InvalidOperationException if the button is already up,
                // which is ignored.
                try { DragMove(); manuallyMoved = true; }
                catch (InvalidOperationException) { }
            }
        };

        // Cards overflow into a horizontal scrollbar while vertical scrolling stays off, so the
        // window keeps the height of one row; CanContentScroll false scrolls by pixels rather than
        // by card.
        var scroll = new ScrollViewer { HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Disabled, CanContentScroll = false };
        stack.Children.Add(scroll);
        cards = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        scroll.Content = cards;
        var footer = new DockPanel { LastChildFill = false, Margin = new Thickness(2, 10, 2, 0) }; stack.Children.Add(footer);
        footer.Children.Add(Label("DRAG TO SHARE  ·  CLICK TO COPY  ·  HOVER TO PREVIEW", 10, "#8796B5", FontWeights.SemiBold));
        itemCount = Label("0 items", 10, "#9AA6C4", FontWeights.Normal); DockPanel.SetDock(itemCount, Dock.Right); footer.Children.Add(itemCount);
        // Entering the window cancels a pending hide, and leaving starts the full countdown again.
        MouseEnter += (_, _) => { hovered = true; hideTimer.Stop(); };
        MouseLeave += (_, _) => { hovered = false; RestartHideCountdown(); };
        // The timer is created after the handlers above capture it, which works because those
        // handlers run only on later mouse events.
        hideTimer = new DispatcherTimer();
        // Acts as a one-shot timer: each tick stops it, and if the pointer is still over the
        // window the countdown starts over instead of hiding.
        hideTimer.Tick += (_, _) => { hideTimer.Stop(); if (!hovered) Hide(); else RestartHideCountdown(); };
        // A move while the left button is down counts as a manual drag, which also covers moves
        // not started from the header handler.
        LocationChanged += (_, _) => { if (IsVisible && IsLoaded && Mouse.LeftButton == MouseButtonState.Pressed) manuallyMoved = true; };
        // visible is still empty here, so the first layout shows the placeholder card.
        Render();
    }

    /// <summary>
    /// Only the exact, case-sensitive text "Running" gets the green color, and every other state is
    /// amber; a null state throws at ToUpperInvariant.
    /// </summary>
    public void SetMonitoringStatus(string state) {
        monitoringStatus.Text = "  ● " + state.ToUpperInvariant();
        monitoringStatus.Foreground = Brush(state == "Running" ? "#48E8B8" : "#FABB60");
    }

    static Button SmallButton(string text, string tooltip, Action click) {
        var button = new Button { Content = text, Width = 28, Height = 26, Margin = new Thickness(3, 0, 0, 0), FontSize = 18, Padding = new Thickness(0), Foreground = Brush("#C5CEE2"), Background = Brush("#29334D"), BorderThickness = new Thickness(0), ToolTip = tooltip, Cursor = Cursors.Hand };
        button.Click += (_, _) => click(); return button;
    }

    /// <summary>
    /// Replaces the list instead of merging into it, so the caller must pass the full set each
    /// time.
    /// </summary>
    public void Display(IEnumerable<CaptureEntry> allEntries) { visible.Clear(); visible.AddRange(allEntries); Render(); ShowTray(); }

    public void Render() {
        if (cards == null) return;
        cards.Children.Clear();
        // Pinned entries come first, each group newest first, and then the list is cut to
        // MaxCards. Example: with MaxCards 3, two pinned and three unpinned entries give both
        // pinned entries plus the newest unpinned one.
        var ordered = visible.Where(x => x.Pinned).OrderByDescending(x => x.AddedUtc)
            .Concat(visible.Where(x => !x.Pinned).OrderByDescending(x => x.AddedUtc)).Take(app.Settings.MaxCards).ToList();
        // Allows 174 per card plus 39, with a floor of 383, but no wider than the work area less
        // 32 (with a floor of 320). Example: MaxCards 5 gives 909, which is kept if the work area
        // is at least 941 wide.
        Width = Math.Min(Math.Max(383, 39 + app.Settings.MaxCards * 174), Math.Max(320, SystemParameters.WorkArea.Width - 32));
        // Counts every entry passed in, including those cut off by MaxCards.
        itemCount.Text = visible.Count == 1 ? "1 item" : visible.Count + " items";
        if (ordered.Count == 0) {
            var empty = new Border { Background = Brush("#202941"), CornerRadius = new CornerRadius(11), Height = 105, Width = Width - 32, Padding = new Thickness(15) };
            var panel = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            panel.Children.Add(Label("Your next screenshot appears here", 13, "#F0F2FF", FontWeights.SemiBold));
            panel.Children.Add(new TextBlock { Text = "Press Win + Shift + S to capture a region.", FontSize = 11, Foreground = Brush("#A3B1D1"), Margin = new Thickness(0,7,0,0) });
            empty.Child = panel; cards.Children.Add(empty); return;
        }
        foreach (var entry in ordered) cards.Children.Add(CreateCard(entry));
    }

    FrameworkElement CreateCard(CaptureEntry entry) {
        var card = new Border {
            Width = 166, Height = 155, CornerRadius = new CornerRadius(11), Background = Brush("#242E47"),
            BorderBrush = Brush(entry.Pinned ? "#907BFF" : "#35415F"), BorderThickness = new Thickness(1), Margin = new Thickness(0,0,7,0), Padding = new Thickness(7,7,7,6), Cursor = Cursors.Hand
        };
        var stack = new StackPanel(); card.Child = stack;
        var previewFrame = new Border { Width = 150, Height = 96, CornerRadius = new CornerRadius(7), Background = Brush("#11182A"), ClipToBounds = true };
        stack.Children.Add(previewFrame);
        BitmapImage bitmap = GetPreview(entry.FilePath);
        if (bitmap != null) {
            previewFrame.Child = new Image { Source = bitmap, Width = 150, Height = 96, Stretch = Stretch.Uniform };
            card.ToolTip = MakeImageTooltip(entry, bitmap);
            ToolTipService.SetInitialShowDelay(card, 350);
            ToolTipService.SetShowDuration(card, 30000);
            ToolTipService.SetBetweenShowDelay(card, 100);
        } else {
            // Non-image files show their extension, cut to seven characters, as a text badge; a
            // file with no extension shows an empty badge.
            var ext = Path.GetExtension(entry.FilePath).TrimStart('.').ToUpperInvariant();
            if (ext.Length > 7) ext = ext.Substring(0, 7);
            previewFrame.Child = new TextBlock { Text = ext, Foreground = Brush("#DEE3F4"), FontSize = 15, FontWeight = FontWeights.Bold, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            card.ToolTip = Path.GetFileName(entry.FilePath) + "\nDrag to another app or click to copy.";
        }
        var text = Label(Path.GetFileName(entry.FilePath), 10, "#F4F5FF", FontWeights.SemiBold); text.TextTrimming = TextTrimming.CharacterEllipsis; text.Width = 148; text.Margin = new Thickness(0,5,0,1);
        stack.Children.Add(text);
        var meta = Label((entry.Source == "Download" ? "● DOWNLOAD" : "● SCREENSHOT") + " · " + entry.AddedUtc.ToLocalTime().ToString("HH:mm:ss") + (entry.Pinned ? "  PIN" : ""), 8, entry.Source == "Download" ? "#55DDB2" : "#AB9BFF", FontWeights.Bold);
        stack.Children.Add(meta);

        // Preview events reach the card before its children, so the press, move and release are
        // seen whichever child is under the pointer.
        card.PreviewMouseLeftButtonDown += (sender, e) => { pressPoint = e.GetPosition(card); dragStarted = false; };
        card.PreviewMouseMove += (sender, e) => {
            if (e.LeftButton != MouseButtonState.Pressed || dragStarted) return;
            Point point = e.GetPosition(card);
            // Movement within the system drag distance on both axes still counts as a click.
            if (Math.Abs(point.X - pressPoint.X) <= SystemParameters.MinimumHorizontalDragDistance && Math.Abs(point.Y - pressPoint.Y) <= SystemParameters.MinimumVerticalDragDistance) return;
            // The flag is set before the existence check, so crossing the threshold over a missing
            // file still stops the copy on release.
            dragStarted = true;
            if (!File.Exists(entry.FilePath)) return;
            try {
                DataObject data = new DataObject(DataFormats.FileDrop, new[] { entry.FilePath });
                if (!app.EnsureAccess()) return;
                // DoDragDrop blocks until the drop finishes or is cancelled, so the countdown
                // below restarts only after the drag ends.
                DragDrop.DoDragDrop(card, data, DragDropEffects.Copy);
            } catch (Exception ex) { AppPaths.Log(ex); }
            RestartHideCountdown();
        };
        card.PreviewMouseLeftButtonUp += (_, _) => { if (!dragStarted) CopyEntry(entry); };

        var menu = new ContextMenu();
        // The entry is changed in place and handed to the owner; this menu's header keeps the
        // pinned state from when the card was built, so the card must be rebuilt to show the
        // change.
        AddEntryAction(menu, entry.Pinned ? "Unpin" : "Pin preview", () => { entry.Pinned = !entry.Pinned; app.UpdateEntry(entry); });
        AddEntryAction(menu, "Copy to clipboard", () => CopyEntry(entry));
        AddEntryAction(menu, "Open file", () => OpenFile(entry));
        AddEntryAction(menu, "Reveal in File Explorer", () => RevealFile(entry));
        // Every clipboard write in this window is preceded by SuppressClipboardMonitor.
        AddEntryAction(menu, "Copy file path", () => { app.SuppressClipboardMonitor(); Clipboard.SetText(entry.FilePath); });
        card.ContextMenu = menu;
        return card;
    }

    /// <summary>
    /// Reuses the card's preview bitmap, capped at 540 by 340, in a tooltip placed above the card.
    /// </summary>
    static ToolTip MakeImageTooltip(CaptureEntry entry, BitmapImage bitmap) {
        var panel = new StackPanel { MaxWidth = 540 };
        panel.Children.Add(new Image { Source = bitmap, MaxWidth = 540, MaxHeight = 340, Stretch = Stretch.Uniform });
        panel.Children.Add(new TextBlock { Text = Path.GetFileName(entry.FilePath), TextWrapping = TextWrapping.Wrap, Foreground = Brush("#F4F5FF"), FontSize = 12, Margin = new Thickness(0,10,0,3) });
        panel.Children.Add(Label("Drag to share · Click to copy", 11, "#A3B1D1", FontWeights.Normal));
        return new ToolTip { Content = panel, Background = Brush("#151B2C"), BorderBrush = Brush("#516181"), BorderThickness = new Thickness(1), Padding = new Thickness(12), Placement = System.Windows.Controls.Primitives.PlacementMode.Top };
    }

    static BitmapImage GetPreview(string path) {
        string ext = Path.GetExtension(path).ToLowerInvariant();
        // Only these extensions are decoded; any other file, including one with no extension, gets
        // the text badge.
        if (!new[] { ".png", ".jpg", ".jpeg", ".gif", ".bmp", ".tif", ".tiff" }.Contains(ext)) return null;
        try {
            BitmapImage image = new BitmapImage();
            image.BeginInit();
            // Sharing ReadWrite and Delete lets other processes write, rename or delete the file
            // while the preview is read.
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)) {
                // This decoder is used only to read the first frame's pixel size, which decides
                // which axis to cap.
                BitmapDecoder metadata = BitmapDecoder.Create(stream, BitmapCreateOptions.DelayCreation, BitmapCacheOption.None);
                bool portrait = metadata.Frames[0].PixelHeight > metadata.Frames[0].PixelWidth;
                // Rewinds so the BitmapImage reads the same stream from its start.
                stream.Position = 0;
                image.StreamSource = stream;
                // OnLoad decodes fully during EndInit, which must run inside the using block
                // because the stream closes right after.
                image.CacheOption = BitmapCacheOption.OnLoad;
                // Only one decode dimension is set, so the aspect ratio is kept. Example: a
                // 3000x2000 image decodes at 960x640, and a 1080x1920 one at 405x720; a square
                // image is capped by width.
                if (portrait) image.DecodePixelHeight = Math.Min(720, metadata.Frames[0].PixelHeight);
                else image.DecodePixelWidth = Math.Min(960, metadata.Frames[0].PixelWidth);
                image.EndInit();
            }
            // Freezing makes the bitmap read-only and usable across threads; any failure to open
            // or decode gives null, and the card then shows the badge.
            image.Freeze(); return image;
        } catch { return null; }
    }
    static void AddEntryAction(ContextMenu menu, string title, Action callback) {
        MenuItem item = new MenuItem { Header = title };
        item.Click += (_, _) => callback();
        menu.Items.Add(item);
    }

    /// <summary>
    /// Images go to the clipboard as a full-size bitmap, while other files, or images that fail to
    /// load, go as a file-drop list; a missing file is skipped without any message.
    /// </summary>
    void CopyEntry(CaptureEntry entry) {
        if (!app.EnsureAccess()) return;
        if (!File.Exists(entry.FilePath)) return;
        try {
            app.SuppressClipboardMonitor();
            BitmapImage image = GetPreviewFull(entry.FilePath);
            if (image != null) Clipboard.SetImage(image);
            else Clipboard.SetFileDropList(new StringCollection { entry.FilePath });
            RestartHideCountdown();
        } catch (Exception ex) { AppPaths.Log(ex); }
    }
    static BitmapImage GetPreviewFull(string path) {
        string ext = Path.GetExtension(path).ToLowerInvariant();
        if (!new[] { ".png", ".jpg", ".jpeg", ".gif", ".bmp", ".tif", ".tiff" }.Contains(ext)) return null;
        // Unlike GetPreview, this decodes at native size from a file URI; a relative path makes
        // the Uri constructor throw, which returns null.
        try { BitmapImage image = new BitmapImage(); image.BeginInit(); image.CacheOption = BitmapCacheOption.OnLoad; image.UriSource = new Uri(path, UriKind.Absolute); image.EndInit(); image.Freeze(); return image; }
        catch { return null; }
    }

    static void OpenFile(CaptureEntry entry) { try { Process.Start(new ProcessStartInfo(entry.FilePath) { UseShellExecute = true }); } catch (Exception ex) { AppPaths.Log(ex); } }
    /// <summary>
    /// The /select switch with the quoted path opens Explorer with the file highlighted.
    /// </summary>
    static void RevealFile(CaptureEntry entry) { try { Process.Start("explorer.exe", "/select,\"" + entry.FilePath + "\""); } catch (Exception ex) { AppPaths.Log(ex); } }

    public void ToggleVisible() { if (IsVisible) Hide(); else ShowTray(); }
    void ShowTray() {
        if (!app.EnsureAccess()) return;
        // Each show snaps the window to the corner unless the user has moved it since the last
        // reset.
        if (!manuallyMoved) ResetPosition();
        // Topmost is set again after Show to keep the window above others.
        Show(); Topmost = true; RestartHideCountdown();
    }
    public void ResetPosition() {
        // OnStartup's hidden first Show has laid the window out; UpdateLayout measures later Renders, so ActualHeight is current.
        UpdateLayout();
        var work = SystemParameters.WorkArea;
        // Places the window at the bottom right of the work area with 17 and 18 pixel gaps, but
        // never closer than 8 pixels to the top-left edges. Example: with a 1920x1040 work area,
        // width 909 and height 220 give Left 994 and Top 802.
        Left = Math.Max(work.Left + 8, work.Right - Width - 17);
        Top = Math.Max(work.Top + 8, work.Bottom - ActualHeight - 18);
        // Cleared after the move: a header double-click holds the button down, so LocationChanged takes this move for a drag.
        manuallyMoved = false;
    }
    public void RestartHideCountdown() {
        hideTimer.Stop();
        // No countdown runs while the window is hidden, when auto-hide is zero, while it is
        // hovered, or while any entry is pinned; the interval is read from settings on each
        // restart.
        if (!IsVisible || app.Settings.AutoHideSeconds == 0 || hovered || visible.Any(x => x.Pinned)) return;
        hideTimer.Interval = TimeSpan.FromSeconds(app.Settings.AutoHideSeconds); hideTimer.Start();
    }
    public void AllowClose() { allowClose = true; }
    /// <summary>
    /// Until AllowClose has been called, a close request is cancelled and turned into a hide, so
    /// the same window stays alive for later Display calls.
    /// </summary>
    protected override void OnClosing(CancelEventArgs e) { if (!allowClose) { e.Cancel = true; Hide(); } base.OnClosing(e); }
}

/// <summary>
/// Holds license fields as settable properties with no logic of its own; strings start as null and
/// LastSeen as zero.
/// </summary>
sealed class SavedLicense {
    public string Key { get; set; }
    public string Payload { get; set; }
    public string Signature { get; set; }
    public string Claim { get; set; }
    public string OrderId { get; set; }
    public long LastSeen { get; set; }
    public string ServerStatus { get; set; }
}
}
