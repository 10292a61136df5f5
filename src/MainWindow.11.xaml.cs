using System.Runtime.InteropServices;
using System.Windows;

namespace Dordatra;

public partial class MainWindow : Window
{
    /// <summary>
    /// Field order and int widths follow the Win32 layout these structs are marshalled to, so
    /// fields must not be reordered or resized.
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
        /// Win32 requires this to hold the struct's byte size before the call fills it.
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
}
