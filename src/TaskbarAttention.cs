/*
 * Flashes a window's taskbar button through the Win32 FlashWindowEx call when the window is not
 * active.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace FenvaTra;

internal static class TaskbarAttention
{
    /// <summary>
    /// Field order and widths mirror the native FLASHWINFO struct, whose byte size goes in Size.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct FlashInfo
    {
        public uint Size;
        public nint Window;
        public uint Flags;
        public uint Count;
        public uint Timeout;
    }

    [DllImport("user32.dll")]
    private static extern bool FlashWindowEx(ref FlashInfo info);

    public static void Request(Window window)
    {
        // Skipped in the test harness, for an active window, or while the window has no native
        // handle yet.
        if (App.IsTestHarness || window.IsActive) return;
        var handle = new WindowInteropHelper(window).Handle;
        if (handle == IntPtr.Zero) return;
        var info = new FlashInfo
        {
            Size = (uint)Marshal.SizeOf<FlashInfo>(),
            Window = handle,
            Flags = 0x0Eu, // FLASHW_TRAY | FLASHW_TIMERNOFG
            Count = 3,
            Timeout = 0
        };
        FlashWindowEx(ref info);
    }
}
