/*
 * Remembers each resizable window's size in settings under a caller-chosen kind key. When the
 * native handle appears, it restores the saved size, clamped between the window's minimums and the
 * monitor's working area. When the window closes, it stores the restore bounds and saves settings
 * only if either dimension changed by at least one unit.
 */
using System;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using Forms = System.Windows.Forms;

namespace FenvaTra;

public sealed class SavedWindowSize
{
    public double Width { get; set; }
    public double Height { get; set; }
}

internal static class WindowSizePersistence
{
    public static void Attach(Window window, LauncherSettings settings, string kind)
    {
        // Windows that cannot be resized are neither restored nor recorded.
        if (window.ResizeMode is ResizeMode.NoResize or ResizeMode.CanMinimize)
            return;

        // Restore once the native window handle exists. SourceInitialized
        // fires only once and before the window is shown.
        window.SourceInitialized += (_, _) =>
        {
            if (!settings.WindowSizes.TryGetValue(kind, out var saved) ||
                saved is null ||
                !double.IsFinite(saved.Width) ||
                !double.IsFinite(saved.Height) ||
                saved.Width < 1 ||
                saved.Height < 1)
                return;

            // Clamp against the working area of the monitor the window is on.
            var area = Forms.Screen.FromHandle(new WindowInteropHelper(window).Handle).WorkingArea;
            var dpi = VisualTreeHelper.GetDpi(window);
            // WorkingArea is in device pixels; dividing by the DPI scale gives WPF units, so 2880
            // pixels at 150% becomes 1920.
            var maxWidth = area.Width / dpi.DpiScaleX;
            var maxHeight = area.Height / dpi.DpiScaleY;
            // The minimum wins over the screen cap: the outer Max keeps the cap at or above
            // MinWidth, so even a small monitor never yields a width below MinWidth.
            window.Width = Math.Min(Math.Max(window.MinWidth, saved.Width), Math.Max(window.MinWidth, maxWidth));
            window.Height = Math.Min(Math.Max(window.MinHeight, saved.Height), Math.Max(window.MinHeight, maxHeight));
        };

        // Save from WPF's restore bounds, captured while the window is closing.
        var closingBounds = Rect.Empty;
        // RestoreBounds holds the normal-state size even when the window closes maximized or
        // minimized.
        window.Closing += (_, _) => closingBounds = window.RestoreBounds;
        window.Closed += (_, _) =>
        {
            var bounds = closingBounds;
            // An empty or degenerate rectangle is rejected, so nothing is saved if no usable
            // bounds were captured.
            if (!double.IsFinite(bounds.Width) || !double.IsFinite(bounds.Height) || bounds.Width <= 0 || bounds.Height <= 0)
                return;

            var width = Math.Max(window.MinWidth, bounds.Width);
            var height = Math.Max(window.MinHeight, bounds.Height);
            // Changes under one unit in both dimensions skip the write and the save.
            if (settings.WindowSizes.TryGetValue(kind, out var old) && old is not null && Math.Abs(old.Width - width) < 1 && Math.Abs(old.Height - height) < 1)
                return;
            settings.WindowSizes[kind] = new SavedWindowSize { Width = width, Height = height };
            // Only I/O and access failures are logged and swallowed; any other exception
            // propagates.
            try { settings.Save(); }
            catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException) { DiagnosticLog.Write("settings", $"Window size could not be saved: {ex.GetType().Name}"); }
        };
    }
}
