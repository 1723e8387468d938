using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

namespace WondersWallpaper
{
    // Puts the window inside the desktop itself: between the wallpaper and the icons.
    internal static class Desktop
    {
        private const uint SMTO_NORMAL = 0, SWP_NOACTIVATE = 0x0010, SWP_SHOWWINDOW = 0x0040, SWP_NOZORDER = 0x0004;
        private const int GWL_STYLE = -16, WS_CHILD = 0x40000000, WS_POPUP = unchecked((int)0x80000000);
        private const int WS_CAPTION = 0x00C00000, WS_THICKFRAME = 0x00040000;
        private delegate bool EnumWindowsProc(IntPtr hwnd, IntPtr lParam);

        [StructLayout(LayoutKind.Sequential)]
        private struct RECT { public int Left, Top, Right, Bottom; }

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr FindWindow(string cls, string name);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr FindWindowEx(IntPtr parent, IntPtr after, string cls, string name);
        [DllImport("user32.dll")]
        private static extern IntPtr SendMessageTimeout(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam,
            uint flags, uint timeout, out IntPtr result);
        [DllImport("user32.dll")]
        private static extern bool EnumWindows(EnumWindowsProc cb, IntPtr lParam);
        [DllImport("user32.dll")]
        private static extern IntPtr SetParent(IntPtr child, IntPtr parent);
        [DllImport("user32.dll")]
        private static extern bool SetWindowPos(IntPtr hWnd, IntPtr after, int x, int y, int cx, int cy, uint flags);
        [DllImport("user32.dll")]
        private static extern int GetWindowLong(IntPtr hWnd, int idx);
        [DllImport("user32.dll")]
        private static extern int SetWindowLong(IntPtr hWnd, int idx, int value);
        [DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetClassName(IntPtr hWnd, StringBuilder name, int max);
        [DllImport("user32.dll")]
        private static extern bool GetWindowRect(IntPtr hWnd, out RECT rect);
        [DllImport("user32.dll")]
        private static extern bool IsZoomed(IntPtr hWnd);
        [DllImport("user32.dll")]
        private static extern bool IsIconic(IntPtr hWnd);
        [DllImport("user32.dll")]
        private static extern bool IsWindowVisible(IntPtr hWnd);
        private static readonly IntPtr HWND_BOTTOM = new IntPtr(1);

        // What loaded. "behind the icons" is the only good answer.
        public static string Mode = "not attached";

        /// <summary>
        /// Tries three placements in order and returns the parent the window was put into, or
        /// IntPtr.Zero when it was only sent to the bottom of the window stack. Mode records which
        /// branch ran.
        /// </summary>
        public static IntPtr Attach(IntPtr hwnd, Rectangle screenBounds)
        {
            var progman = FindWindow("Progman", null);
            if (progman == IntPtr.Zero)
            {
                Mode = "no Progman window";
                return PlaceAtBottom(hwnd, screenBounds);
            }

            // Ask Progman to create the wallpaper layer behind the icons.
            IntPtr r;
            // Both sends time out after 1000 ms, so a hung Explorer cannot freeze the UI thread
            // for long. Their results are ignored; the window search below checks what actually
            // exists.
            SendMessageTimeout(progman, 0x052C, new IntPtr(0x0D), new IntPtr(1), SMTO_NORMAL, 1000, out r);
            SendMessageTimeout(progman, 0x052C, IntPtr.Zero, IntPtr.Zero, SMTO_NORMAL, 1000, out r);

            // Find whichever window holds the icons.
            var defViewParent = IntPtr.Zero;
            var workerw = IntPtr.Zero;
            // The callback always returns true, so every top-level window is visited; if more than
            // one holds SHELLDLL_DefView, the last one wins. workerw is the next top-level WorkerW
            // after that window in Z order.
            EnumWindows((top, p) =>
            {
                if (FindWindowEx(top, IntPtr.Zero, "SHELLDLL_DefView", null) != IntPtr.Zero)
                {
                    defViewParent = top;
                    workerw = FindWindowEx(IntPtr.Zero, top, "WorkerW", null);
                }
                return true;
            }, IntPtr.Zero);

            // Child positions are measured from the virtual-screen origin, which is negative when
            // a display sits left of or above the primary. With the virtual screen at X = -1920, a
            // screen at X = 0 is placed at X = 1920.
            var v = SystemInformation.VirtualScreen;

            // Windows 10: the icons are hosted by one of the spawned WorkerW windows.
            if (workerw != IntPtr.Zero && defViewParent != progman)
            {
                MakeChild(hwnd, workerw);
                SetWindowPos(hwnd, IntPtr.Zero, screenBounds.X - v.X, screenBounds.Y - v.Y,
                    screenBounds.Width, screenBounds.Height, SWP_NOACTIVATE | SWP_SHOWWINDOW | SWP_NOZORDER);
                Mode = "behind the icons (WorkerW)";
                return workerw;
            }

            // Windows 11 24H2+ can move the icon view under Progman itself.
            var progmanWorkerW = FindWindowEx(progman, IntPtr.Zero, "WorkerW", null);
            var iconView = FindWindowEx(progman, IntPtr.Zero, "SHELLDLL_DefView", null);
            if (iconView != IntPtr.Zero)
            {
                MakeChild(hwnd, progman);
                // Passing iconView as the insert-after window puts the scene directly beneath the
                // icon view among Progman's children.
                SetWindowPos(hwnd, iconView, screenBounds.X - v.X, screenBounds.Y - v.Y,
                    screenBounds.Width, screenBounds.Height, SWP_NOACTIVATE | SWP_SHOWWINDOW);
                // progmanWorkerW only changes the Mode text.
                Mode = progmanWorkerW != IntPtr.Zero ? "behind the icons (Progman, Windows 11 24H2+)" : "behind the icons (Progman)";
                return progman;
            }

            // Last resort: on top of the wallpaper, under every window. Never use TOP here:
            // a TOPMOST scene window floats over every app on the computer.
            Mode = "bottom of the window stack (desktop host not found)";
            return PlaceAtBottom(hwnd, screenBounds);
        }

        private static IntPtr PlaceAtBottom(IntPtr hwnd, Rectangle b)
        {
            // Zero tells the caller the window has no desktop parent.
            SetWindowPos(hwnd, HWND_BOTTOM, b.X, b.Y, b.Width, b.Height, SWP_NOACTIVATE | SWP_SHOWWINDOW);
            return IntPtr.Zero;
        }

        private static void MakeChild(IntPtr hwnd, IntPtr parent)
        {
            var style = GetWindowLong(hwnd, GWL_STYLE);
            // A window cannot be WS_POPUP and WS_CHILD at once. Without the caption and frame it
            // fills its rectangle with no border.
            style = (style & ~WS_POPUP & ~WS_CAPTION & ~WS_THICKFRAME) | WS_CHILD;
            SetWindowLong(hwnd, GWL_STYLE, style);
            SetParent(hwnd, parent);
        }

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern bool SystemParametersInfo(uint action, uint param, StringBuilder value, uint winIni);
        private const uint SPI_GETDESKWALLPAPER = 115, SPI_SETDESKWALLPAPER = 20, SPIF_SENDCHANGE = 2;

        // The scene sits exactly where the wallpaper was, so quitting just means asking Windows to
        // paint that same picture again. Removing the window alone leaves a black screen until the
        // next desktop repaint.
        public static void RestoreWallpaper()
        {
            // 520 characters are reserved for the path. If the query fails, the wallpaper is not
            // set again.
            var path = new StringBuilder(520);
            if (SystemParametersInfo(SPI_GETDESKWALLPAPER, (uint)path.Capacity, path, 0))
                SystemParametersInfo(SPI_SETDESKWALLPAPER, 0, path, SPIF_SENDCHANGE);
        }

        // True if a window is sitting on top of the desktop and hiding it.
        public static bool IsScreenCovered(Rectangle screenBounds)
        {
            var w = GetForegroundWindow();
            if (w == IntPtr.Zero) return false;

            var cls = new StringBuilder(64);
            GetClassName(w, cls, cls.Capacity);
            var name = cls.ToString();
            // The desktop and taskbar windows never count as covering, even when they have focus.
            if (name == "Progman" || name == "WorkerW" || name == "Shell_TrayWnd" || name == "Shell_SecondaryTrayWnd")
                return false;
            if (!IsWindowVisible(w) || IsIconic(w)) return false;

            RECT r;
            if (!GetWindowRect(w, out r)) return false;
            var rect = Rectangle.FromLTRB(r.Left, r.Top, r.Right, r.Bottom);
            if (!rect.IntersectsWith(screenBounds)) return false;

            // A maximised window covers the screen it is maximised on.
            if (IsZoomed(w))
                return Screen.FromHandle(w).Bounds == screenBounds;

            var overlap = Rectangle.Intersect(rect, screenBounds);
            // Covered means at least 95% of the screen area. On 1920×1080 that is 1,969,920 px.
            // The long math matters: 7680×4320×95 = 3,151,872,000 would overflow an int.
            return (long)overlap.Width * overlap.Height >= (long)screenBounds.Width * screenBounds.Height * 95 / 100;
        }
    }
}
