/*
 * Adds a hook to the window's message loop once its native handle exists, and answers
 * WM_GETMINMAXINFO so that a maximised window fills only the work area of the monitor nearest to
 * it. The structs copy the Win32 layouts, which lets the pointer in lParam be read into a struct,
 * changed and written back.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace Dordatra;

public partial class MainWindow : Window
{
    /// <summary>
    /// Field order must match the native MINMAXINFO, because Marshal.PtrToStructure reads the
    /// fields by position.
    /// </summary>
    struct MINMAXINFO
    {
        public POINT Reserved;
        public POINT MaxSize;
        public POINT MaxPosition;
        public POINT MinTrackSize;
        public POINT MaxTrackSize;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    struct MONITORINFO
    {
        /// <summary>
        /// GetMonitorInfo needs this set to the struct's byte size, which is done before the call
        /// in WndProc.
        /// </summary>
        public int Size;
        public RECT Monitor;
        public RECT Work;
        public int Flags;
    }

    struct POINT
    {
        public int X;
        public int Y;
    }

    struct RECT
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }

    [DllImport("user32.dll")]
    static extern bool FlashWindow(IntPtr hWnd, bool bInvert);

    [DllImport("user32.dll")]
    static extern IntPtr MonitorFromWindow(IntPtr hwnd, int flags);

    [DllImport("user32.dll", CharSet = CharSet.Auto)]
    static extern bool GetMonitorInfo(IntPtr monitor, ref MONITORINFO info);

    /// <summary>
    /// The window draws its own title bar, so Windows is told to maximise it to the work area of its
    /// monitor, not over the taskbar.
    /// </summary>
    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        // The hook is added here because the native handle exists only from OnSourceInitialized
        // on.
        HwndSource.FromHwnd(new WindowInteropHelper(this).Handle).AddHook(WndProc);
    }

    IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        const int WM_GETMINMAXINFO = 0x0024, MONITOR_DEFAULTTONEAREST = 2;
        // Returning zero while leaving handled false passes every other message on unchanged.
        if (msg != WM_GETMINMAXINFO) return IntPtr.Zero;
        var monitor = MonitorFromWindow(hwnd, MONITOR_DEFAULTTONEAREST);
        var mi = new MONITORINFO { Size = Marshal.SizeOf<MONITORINFO>() };
        // If there is no monitor or the call fails, the default maximise values stay as they are.
        if (monitor == IntPtr.Zero || !GetMonitorInfo(monitor, ref mi)) return IntPtr.Zero;
        // Left unhandled, so WPF still applies MinWidth and MinHeight to the same message.
        var mmi = Marshal.PtrToStructure<MINMAXINFO>(lParam);
        // The position is relative to the monitor's origin: a monitor at Left 1920, Top 0 with a
        // 40-pixel taskbar on top gives (0, 40).
        mmi.MaxPosition = new POINT { X = mi.Work.Left - mi.Monitor.Left, Y = mi.Work.Top - mi.Monitor.Top };
        // A work area from 0 to 1920 and from 0 to 1040 gives a size of 1920 by 1040.
        mmi.MaxSize = new POINT { X = mi.Work.Right - mi.Work.Left, Y = mi.Work.Bottom - mi.Work.Top };
        Marshal.StructureToPtr(mmi, lParam, true);
        return IntPtr.Zero;
    }
}
