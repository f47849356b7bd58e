/*
 * Declares P/Invoke signatures for user32 and gdi32, plus the constants and the RECT struct those
 * calls take, with no logic of its own. Callers pass in window handles. A region made by
 * CreateRectRgn is a GDI object that the caller owns and must free with DeleteObject.
 */
using System;
using System.Runtime.InteropServices;

// The Win32 calls the card makes: DPI awareness, the extended window style, the window
// region and raising another program's window. Under Mono they throw, and each caller
// catches that.
internal static class Native {
    /// <summary>
    /// Index for GetWindowLong and SetWindowLong that selects the extended style, which is where
    /// the two WS_EX flags below live.
    /// </summary>
    public const int GWL_EXSTYLE = -20;
    public const int WS_EX_APPWINDOW = 0x00040000;
    public const int WS_EX_TOOLWINDOW = 0x00000080;
    public const int SW_RESTORE = 9;
    /// <summary>
    /// Region kinds returned by GetRgnBox and GetWindowRgn: empty, a single rectangle, or more than
    /// one rectangle.
    /// </summary>
    public const int NULLREGION = 1;
    public const int SIMPLEREGION = 2;
    public const int COMPLEXREGION = 3;

    /// <summary>
    /// Sequential layout keeps the fields in Win32 order, so GetRgnBox can fill the struct through
    /// its out parameter.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct RECT {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }

    [DllImport("user32.dll")]
    public static extern bool SetProcessDPIAware();

    [DllImport("user32.dll")]
    public static extern int GetWindowLong(IntPtr hWnd, int nIndex);

    [DllImport("user32.dll")]
    public static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

    /// <summary>
    /// Copies the window's region into a region handle the caller already made, for example with
    /// CreateRectRgn, and returns one of the region kinds above.
    /// </summary>
    [DllImport("user32.dll")]
    public static extern int GetWindowRgn(IntPtr hWnd, IntPtr hRgn);

    [DllImport("user32.dll")]
    public static extern bool IsIconic(IntPtr hWnd);

    [DllImport("user32.dll")]
    public static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

    [DllImport("user32.dll")]
    public static extern bool SetForegroundWindow(IntPtr hWnd);

    [DllImport("gdi32.dll")]
    public static extern IntPtr CreateRectRgn(int left, int top, int right, int bottom);

    [DllImport("gdi32.dll")]
    public static extern int GetRgnBox(IntPtr hrgn, out RECT lprc);

    [DllImport("gdi32.dll")]
    public static extern bool DeleteObject(IntPtr hObject);
}
