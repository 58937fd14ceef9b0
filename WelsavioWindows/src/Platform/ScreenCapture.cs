using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using Welsavio.Core.Screenshot;

namespace Welsavio.Windows.Platform;

/// <summary>
/// Every display frozen at one instant, with the monitors and the top-level windows over it, all
/// in device pixels of the virtual screen (the process is per-monitor DPI aware).
/// </summary>
internal sealed class ScreenCapture
{
    private readonly BitmapSource _image;
    private readonly PxRect _bounds;

    public IReadOnlyList<PxRect> Screens { get; }

    /// <summary>Visible top-level windows, front to back: the first one under the pointer wins.</summary>
    public IReadOnlyList<PxRect> Windows { get; }

    private ScreenCapture(BitmapSource image, PxRect bounds, IReadOnlyList<PxRect> screens, IReadOnlyList<PxRect> windows)
    {
        _image = image;
        _bounds = bounds;
        Screens = screens;
        Windows = windows;
    }

    /// <summary>Copies the whole virtual screen in one BitBlt, so every display shows the same moment.</summary>
    public static ScreenCapture Take()
    {
        int x = GetSystemMetrics(SM_XVIRTUALSCREEN), y = GetSystemMetrics(SM_YVIRTUALSCREEN);
        int width = GetSystemMetrics(SM_CXVIRTUALSCREEN), height = GetSystemMetrics(SM_CYVIRTUALSCREEN);

        var screenDc = GetDC(0);
        var memoryDc = CreateCompatibleDC(screenDc);
        var bitmap = CreateCompatibleBitmap(screenDc, width, height);
        var previous = SelectObject(memoryDc, bitmap);
        try
        {
            // CAPTUREBLT takes layered windows (menus, tooltips, the pet) along.
            BitBlt(memoryDc, 0, 0, width, height, screenDc, x, y, SRCCOPY | CAPTUREBLT);
            SelectObject(memoryDc, previous);
            var image = Imaging.CreateBitmapSourceFromHBitmap(bitmap, 0, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
            image.Freeze();
            return new ScreenCapture(image, new PxRect(x, y, width, height), Monitors(), TopLevelWindows());
        }
        finally
        {
            DeleteObject(bitmap);
            DeleteDC(memoryDc);
            ReleaseDC(0, screenDc);
        }
    }

    /// <summary>The part of the frozen image under <paramref name="rect"/>, clipped to the virtual screen.</summary>
    public BitmapSource Crop(PxRect rect)
    {
        var inside = rect.Intersect(_bounds);
        // Edges are rounded, not sizes, so neighbouring crops meet without a gap.
        int left = (int)Math.Round(inside.X - _bounds.X), top = (int)Math.Round(inside.Y - _bounds.Y);
        int right = (int)Math.Round(inside.Right - _bounds.X), bottom = (int)Math.Round(inside.Bottom - _bounds.Y);
        var crop = new CroppedBitmap(_image, new Int32Rect(left, top, right - left, bottom - top));
        crop.Freeze();
        return crop;
    }

    public static PxPoint CursorPosition()
    {
        GetCursorPos(out var p);
        return new PxPoint(p.X, p.Y);
    }

    /// <summary>Sizes the window to cover one monitor exactly, in device pixels, whatever its DPI.</summary>
    public static void PlaceAt(Window window, PxRect rect)
    {
        var handle = new WindowInteropHelper(window).Handle;
        SetWindowPos(handle, 0, (int)rect.X, (int)rect.Y, (int)rect.Width, (int)rect.Height, SWP_NOZORDER | SWP_NOACTIVATE);
    }

    private static List<PxRect> Monitors()
    {
        var screens = new List<PxRect>();
        EnumDisplayMonitors(0, 0, (monitor, _, _, _) =>
        {
            var info = new MONITORINFO { cbSize = Marshal.SizeOf<MONITORINFO>() };
            if (GetMonitorInfo(monitor, ref info)) screens.Add(info.rcMonitor.ToPx());
            return true;
        }, 0);
        return screens;
    }

    /// <summary>EnumWindows walks the Z order from the top, which is the order selection wants.</summary>
    private static List<PxRect> TopLevelWindows()
    {
        var windows = new List<PxRect>();
        EnumWindows((hwnd, _) =>
        {
            // Skips what cannot be seen or clicked: hidden, minimised, cloaked (other virtual
            // desktops, suspended UWP frames) and click-through overlays.
            if (!IsWindowVisible(hwnd) || IsIconic(hwnd)) return true;
            if (DwmGetWindowAttribute(hwnd, DWMWA_CLOAKED, out int cloaked, sizeof(int)) == 0 && cloaked != 0) return true;
            if ((GetWindowLongPtr(hwnd, GWL_EXSTYLE) & WS_EX_TRANSPARENT) != 0) return true;

            // The extended frame leaves out the invisible resize borders GetWindowRect includes.
            if (DwmGetWindowAttribute(hwnd, DWMWA_EXTENDED_FRAME_BOUNDS, out RECT frame, Marshal.SizeOf<RECT>()) != 0
                && !GetWindowRect(hwnd, out frame)) return true;
            var rect = frame.ToPx();
            if (!rect.IsEmpty) windows.Add(rect);
            return true;
        }, 0);
        return windows;
    }

    private const int SM_XVIRTUALSCREEN = 76, SM_YVIRTUALSCREEN = 77, SM_CXVIRTUALSCREEN = 78, SM_CYVIRTUALSCREEN = 79;
    private const int SRCCOPY = 0x00CC0020, CAPTUREBLT = 0x40000000;
    private const uint SWP_NOZORDER = 0x0004, SWP_NOACTIVATE = 0x0010;
    private const int DWMWA_EXTENDED_FRAME_BOUNDS = 9, DWMWA_CLOAKED = 14;
    private const int GWL_EXSTYLE = -20;
    private const nint WS_EX_TRANSPARENT = 0x20;

    [StructLayout(LayoutKind.Sequential)]
    private struct RECT
    {
        public int Left, Top, Right, Bottom;

        public readonly PxRect ToPx() => new(Left, Top, Right - Left, Bottom - Top);
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct POINT
    {
        public int X, Y;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MONITORINFO
    {
        public int cbSize;
        public RECT rcMonitor, rcWork;
        public uint dwFlags;
    }

    private delegate bool MonitorEnumProc(nint monitor, nint hdc, nint rect, nint data);
    private delegate bool WindowEnumProc(nint hwnd, nint data);

    [DllImport("user32.dll")]
    private static extern int GetSystemMetrics(int index);

    [DllImport("user32.dll")]
    private static extern nint GetDC(nint hwnd);

    [DllImport("user32.dll")]
    private static extern int ReleaseDC(nint hwnd, nint hdc);

    [DllImport("gdi32.dll")]
    private static extern nint CreateCompatibleDC(nint hdc);

    [DllImport("gdi32.dll")]
    private static extern nint CreateCompatibleBitmap(nint hdc, int width, int height);

    [DllImport("gdi32.dll")]
    private static extern nint SelectObject(nint hdc, nint obj);

    [DllImport("gdi32.dll")]
    private static extern bool BitBlt(nint dest, int x, int y, int width, int height, nint source, int sourceX, int sourceY, int rop);

    [DllImport("gdi32.dll")]
    private static extern bool DeleteObject(nint obj);

    [DllImport("gdi32.dll")]
    private static extern bool DeleteDC(nint hdc);

    [DllImport("user32.dll")]
    private static extern bool GetCursorPos(out POINT point);

    [DllImport("user32.dll")]
    private static extern bool SetWindowPos(nint hwnd, nint after, int x, int y, int width, int height, uint flags);

    [DllImport("user32.dll")]
    private static extern bool EnumDisplayMonitors(nint hdc, nint clip, MonitorEnumProc callback, nint data);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern bool GetMonitorInfo(nint monitor, ref MONITORINFO info);

    [DllImport("user32.dll")]
    private static extern bool EnumWindows(WindowEnumProc callback, nint data);

    [DllImport("user32.dll")]
    private static extern bool IsWindowVisible(nint hwnd);

    [DllImport("user32.dll")]
    private static extern bool IsIconic(nint hwnd);

    [DllImport("user32.dll")]
    private static extern bool GetWindowRect(nint hwnd, out RECT rect);

    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW", ExactSpelling = true)]
    private static extern nint GetWindowLongPtr(nint hwnd, int index);

    [DllImport("dwmapi.dll")]
    private static extern int DwmGetWindowAttribute(nint hwnd, int attribute, out int value, int size);

    [DllImport("dwmapi.dll")]
    private static extern int DwmGetWindowAttribute(nint hwnd, int attribute, out RECT value, int size);
}
