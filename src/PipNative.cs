/*
 * Wraps Win32 calls for cursor, key and idle state, monitor DPI, taskbar geometry, clipboard
 * access and layered windows so the rest of the program works with plain `Point` and `Rectangle`
 * values. `Perch` takes one snapshot of the monitor under a point and derives a floor line (the
 * work-area bottom, raised to the top of any bottom-docked taskbar) plus left, right and ceiling
 * limits inset by DPI-scaled margins. `LayeredWindow` is a non-activating topmost popup whose
 * per-pixel-alpha content is painted with GDI+ into a DIB section and pushed with
 * `UpdateLayeredWindow`. Its first successful `Render` shows the window, and left-button clicks
 * are reported in screen coordinates using the bounds of the last successful render.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Pip
{
    internal static class Native
    {
        /// <summary>
        /// Sequential layout makes these structs match the Win32 POINT, SIZE and RECT layouts that
        /// the imported functions read and write.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct PixelPoint
        {
            internal int X;
            internal int Y;
            internal PixelPoint(int x, int y) { X = x; Y = y; }
        }

        [StructLayout(LayoutKind.Sequential)]
        internal struct PixelSize
        {
            internal int Width;
            internal int Height;
            internal PixelSize(int width, int height) { Width = width; Height = height; }
        }

        [StructLayout(LayoutKind.Sequential)]
        internal struct PixelRect
        {
            internal int Left;
            internal int Top;
            internal int Right;
            internal int Bottom;
            /// <summary>
            /// Converts edge coordinates into a `Rectangle`; Right and Bottom are exclusive, so
            /// Left 0 and Right 1920 give Width 1920.
            /// </summary>
            internal Rectangle Rectangle { get { return Rectangle.FromLTRB(Left, Top, Right, Bottom); } }
        }

        /// <summary>
        /// `Size` must hold the struct's byte size before `GetLastInputInfo` is called, which
        /// `IdleMilliseconds` does.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct LastInputInfo
        {
            internal uint Size;
            internal uint Tick;
        }

        /// <summary>
        /// `Size` must be set to the struct size before `GetMonitorInfo`, as `Perch.At` does;
        /// `Monitor` is the full monitor rectangle and `Work` excludes docked bars.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct MonitorInfo
        {
            internal int Size;
            internal PixelRect Monitor;
            internal PixelRect Work;
            internal uint Flags;
        }

        /// <summary>
        /// Mirrors the 40-byte BITMAPINFOHEADER; `Dib` fills it with a negative height to request a
        /// top-down bitmap.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct BitmapInfo
        {
            internal int HeaderSize;
            internal int Width;
            internal int Height;
            internal short Planes;
            internal short BitsPerPixel;
            internal uint Compression;
            internal uint ImageSize;
            internal int XResolution;
            internal int YResolution;
            internal uint ColorsUsed;
            internal uint ImportantColors;
        }

        /// <summary>
        /// Pack 1 keeps the four bytes contiguous like BLENDFUNCTION; `Operation` left at 0 means
        /// source-over blending.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        internal struct Blend
        {
            internal byte Operation;
            internal byte Flags;
            internal byte Opacity;
            internal byte AlphaFormat;
        }

        internal const int WmMouseActivate = 0x21;
        internal const int WmSetCursor = 0x20;
        internal const int WmLeftDown = 0x0201;
        internal const int WmLeftUp = 0x0202;
        internal const int WmContextMenu = 0x007B;
        internal const int WmClipboardUpdate = 0x031D;
        internal const int WmDisplayChange = 0x007E;
        internal const int WmSettingChange = 0x001A;
        internal const int NoActivate = 0x08000000;
        internal const int ToolWindow = 0x00000080;
        /// <summary>
        /// WS_POPUP is 0x80000000, which exceeds `int.MaxValue`, so it needs an unchecked cast to
        /// fit the `int` style field.
        /// </summary>
        internal const int Popup = unchecked((int)0x80000000);
        internal const int VkLeftButton = 0x01;
        internal const int VkRightButton = 0x02;
        internal const int VkEscape = 0x1B;

        [DllImport("user32.dll")]
        internal static extern bool GetCursorPos(out PixelPoint point);

        [DllImport("user32.dll")]
        internal static extern short GetAsyncKeyState(int key);

        [DllImport("user32.dll")]
        private static extern bool GetLastInputInfo(ref LastInputInfo info);

        [DllImport("kernel32.dll")]
        private static extern uint GetTickCount();

        [DllImport("user32.dll")]
        internal static extern bool SetProcessDpiAwarenessContext(IntPtr context);

        [DllImport("user32.dll")]
        private static extern IntPtr MonitorFromPoint(PixelPoint point, uint flags);

        [DllImport("shcore.dll")]
        private static extern int GetDpiForMonitor(IntPtr monitor, int type, out uint x, out uint y);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        internal static extern bool GetMonitorInfo(IntPtr monitor, ref MonitorInfo info);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        internal static extern IntPtr FindWindow(string className, string title);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        internal static extern IntPtr FindWindowEx(IntPtr parent, IntPtr after, string className, string title);

        [DllImport("user32.dll")]
        internal static extern bool GetWindowRect(IntPtr window, out PixelRect rect);

        [DllImport("user32.dll")]
        internal static extern bool SetWindowPos(IntPtr window, IntPtr after, int x, int y, int width, int height, uint flags);

        [DllImport("user32.dll")]
        internal static extern bool ShowWindow(IntPtr window, int command);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        internal static extern IntPtr LoadCursor(IntPtr instance, IntPtr name);

        [DllImport("user32.dll")]
        internal static extern IntPtr SetCursor(IntPtr cursor);

        [DllImport("user32.dll", SetLastError = true)]
        internal static extern bool UpdateLayeredWindow(IntPtr window, IntPtr screen, ref PixelPoint destination, ref PixelSize size, IntPtr source, ref PixelPoint origin, uint key, ref Blend blend, uint flags);

        [DllImport("gdi32.dll")]
        internal static extern IntPtr CreateCompatibleDC(IntPtr source);

        [DllImport("gdi32.dll")]
        internal static extern bool DeleteDC(IntPtr dc);

        /// <summary>
        /// `SetLastError` lets `Dib` read the failure code through `Marshal.GetLastWin32Error` when
        /// no section is created.
        /// </summary>
        [DllImport("gdi32.dll", SetLastError = true)]
        internal static extern IntPtr CreateDIBSection(IntPtr dc, ref BitmapInfo info, uint usage, out IntPtr pixels, IntPtr section, uint offset);

        [DllImport("gdi32.dll")]
        internal static extern IntPtr SelectObject(IntPtr dc, IntPtr bitmap);

        [DllImport("gdi32.dll")]
        internal static extern bool DeleteObject(IntPtr bitmap);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        internal static extern int RegisterWindowMessage(string name);

        [DllImport("user32.dll")]
        internal static extern bool AddClipboardFormatListener(IntPtr window);

        [DllImport("user32.dll")]
        internal static extern bool RemoveClipboardFormatListener(IntPtr window);

        [DllImport("user32.dll")]
        internal static extern uint GetClipboardSequenceNumber();

        [DllImport("user32.dll")]
        internal static extern bool IsClipboardFormatAvailable(uint format);

        [DllImport("user32.dll")]
        internal static extern bool OpenClipboard(IntPtr window);

        [DllImport("user32.dll")]
        internal static extern bool CloseClipboard();

        [DllImport("user32.dll")]
        internal static extern IntPtr GetClipboardData(uint format);

        [DllImport("kernel32.dll")]
        internal static extern IntPtr GlobalLock(IntPtr memory);

        [DllImport("kernel32.dll")]
        internal static extern bool GlobalUnlock(IntPtr memory);

        [DllImport("kernel32.dll")]
        internal static extern UIntPtr GlobalSize(IntPtr memory);

        internal static bool KeyDown(int key)
        {
            // Only the high bit of the result (0x8000) is tested, meaning the key is held right
            // now; the low "pressed since last call" bit is ignored.
            return (GetAsyncKeyState(key) & 0x8000) != 0;
        }

        internal static Point CursorPosition()
        {
            PixelPoint point;
            GetCursorPos(out point);
            return new Point(point.X, point.Y);
        }

        /// <summary>
        /// Mouse messages pack x into the low 16 bits and y into the next 16, both signed; casting
        /// each to `short` keeps negative coordinates, e.g. 0xFFF60014 gives (20, -10).
        /// </summary>
        internal static Point MessagePoint(IntPtr value)
        {
            var number = value.ToInt64();
            return new Point((short)number, (short)(number >> 16));
        }

        /// <summary>
        /// Returns 0 when the query fails. The subtraction runs in `uint`, so it stays correct
        /// across tick-counter wraparound: now 100 and last input 4294967290 give 106; a negative
        /// result after the `int` cast is clamped to 0.
        /// </summary>
        internal static uint IdleMilliseconds()
        {
            var info = new LastInputInfo { Size = (uint)Marshal.SizeOf(typeof(LastInputInfo)) };
            if (!GetLastInputInfo(ref info)) return 0;
            var elapsed = (int)(GetTickCount() - info.Tick);
            return (uint)Math.Max(0, elapsed);
        }

        internal static IntPtr MonitorAt(Point point)
        {
            // Flag 2 is MONITOR_DEFAULTTONEAREST, so a point outside every monitor still maps to
            // the closest one.
            return MonitorFromPoint(new PixelPoint(point.X, point.Y), 2);
        }

        /// <summary>
        /// Type 0 asks for the effective DPI; the scale is the horizontal DPI over 96, e.g. 144
        /// gives 1.5, and any failing HRESULT gives 1.
        /// </summary>
        internal static float MonitorScale(IntPtr monitor)
        {
            uint x;
            uint y;
            var result = GetDpiForMonitor(monitor, 0, out x, out y);
            return result == 0 ? x / 96f : 1f;
        }

        internal static void Raise(IntPtr window, bool show)
        {
            // Handle -1 is HWND_TOPMOST; 0x0213 combines no-size, no-move, no-activate and
            // no-owner-z-order, and 0x0040 additionally shows the window.
            SetWindowPos(window, new IntPtr(-1), 0, 0, 0, 0, (uint)(0x0213 + (show ? 0x0040 : 0)));
        }
    }

    /// <summary>
    /// Immutable snapshot of one monitor: the horizontal limits sit 66 scaled pixels inside the
    /// work area and the ceiling 151 scaled pixels below the monitor top.
    /// </summary>
    internal sealed class Perch
    {
        internal readonly IntPtr Monitor;
        internal readonly Rectangle Screen;
        internal readonly Rectangle Work;
        internal readonly float Scale;
        internal readonly float Floor;
        internal readonly float Left;
        internal readonly float Right;
        internal readonly float Ceiling;

        private Perch(IntPtr monitor, Rectangle screen, Rectangle work, float scale, float floor)
        {
            Monitor = monitor;
            Screen = screen;
            Work = work;
            Scale = scale;
            Floor = floor;
            // With work area 0..1920 and scale 1.5, Left is 99 and Right is 1821; `Right` is
            // clamped to `Left` and `Ceiling` to `Floor`, so Left <= Right and Ceiling <= Floor
            // hold even on tiny monitors.
            Left = work.Left + 66f * scale;
            Right = Math.Max(Left, work.Right - 66f * scale);
            Ceiling = Math.Min(floor, screen.Top + 151f * scale);
        }

        internal static Perch At(Point point)
        {
            var monitor = Native.MonitorAt(point);
            var info = new Native.MonitorInfo { Size = Marshal.SizeOf(typeof(Native.MonitorInfo)) };
            // If monitor info cannot be read, the primary screen's working area stands in for both
            // rectangles, with scale 1 and its bottom as the floor.
            if (!Native.GetMonitorInfo(monitor, ref info))
            {
                var fallback = System.Windows.Forms.Screen.PrimaryScreen.WorkingArea;
                return new Perch(monitor, fallback, fallback, 1f, fallback.Bottom);
            }

            var bounds = info.Monitor.Rectangle;
            var work = info.Work.Rectangle;
            var scale = Native.MonitorScale(monitor);
            // Starts at the higher of the work-area bottom and two scaled pixels above the monitor
            // bottom; bounds bottom 1080 with work bottom 1040 at scale 1 gives 1040.
            var floor = Math.Min(work.Bottom, bounds.Bottom - 2f * scale);
            // The primary taskbar is checked first, then every secondary taskbar is enumerated by
            // passing the previous handle back in until none remains; each check can only raise
            // the floor through `Math.Min`.
            floor = TaskbarFloor(Native.FindWindow("Shell_TrayWnd", null), bounds, scale, floor);
            var handle = IntPtr.Zero;
            while ((handle = Native.FindWindowEx(IntPtr.Zero, handle, "Shell_SecondaryTrayWnd", null)) != IntPtr.Zero)
                floor = TaskbarFloor(handle, bounds, scale, floor);
            return new Perch(monitor, bounds, work, scale, floor);
        }

        /// <summary>
        /// Accepts only a bar docked along this monitor's bottom: its overlap must span half the
        /// width, stand at least 14 scaled pixels tall, start in the lower half and reach within 2
        /// scaled pixels of the bottom. For screen 0,0,1920,1080 and a taskbar at 0,1032,1920,1080,
        /// all four tests pass and the floor becomes 1032; a side or off-monitor taskbar fails them
        /// and leaves the floor unchanged.
        /// </summary>
        private static float TaskbarFloor(IntPtr taskbar, Rectangle screen, float scale, float floor)
        {
            Native.PixelRect measured;
            if (taskbar == IntPtr.Zero || !Native.GetWindowRect(taskbar, out measured)) return floor;
            var overlap = Rectangle.Intersect(measured.Rectangle, screen);
            var horizontal = overlap.Width >= screen.Width / 2;
            var vertical = overlap.Height >= 14f * scale;
            var lower = overlap.Top > screen.Top + screen.Height / 2;
            var endAligned = overlap.Bottom >= screen.Bottom - 2f * scale;
            return horizontal && vertical && lower && endAligned ? Math.Min(floor, overlap.Top) : floor;
        }
    }

    internal sealed class LayeredWindow : NativeWindow, IDisposable
    {
        private readonly IntPtr cursor;
        private Dib surface;

        internal bool Visible { get; private set; }
        internal Rectangle Bounds { get; private set; }
        internal event Action<Point> LeftDown;
        internal event Action<Point> LeftUp;

        internal LayeredWindow(string caption, bool passThrough, bool handCursor)
        {
            // 0x00080000 makes the window layered and 0x8 makes it topmost; 0x20 lets mouse input
            // fall through to windows beneath when `passThrough` is set.
            CreateHandle(new CreateParams
            {
                Caption = caption,
                Style = Native.Popup,
                ExStyle = Native.NoActivate | 0x00080000 | Native.ToolWindow | 0x00000008 | (passThrough ? 0x20 : 0)
            });
            // 32649 is the stock hand cursor and 32512 the arrow; it is loaded once here and
            // applied on every WM_SETCURSOR.
            cursor = Native.LoadCursor(IntPtr.Zero, new IntPtr(handCursor ? 32649 : 32512));
        }

        /// <summary>
        /// Reuses the drawing surface while the size is unchanged and recreates it otherwise.
        /// `paint` draws with the origin at the top-left of `bounds`.
        /// </summary>
        internal void Render(Rectangle bounds, Action<Graphics> paint)
        {
            if (surface == null || surface.Size != bounds.Size)
            {
                if (surface != null) surface.Dispose();
                surface = new Dib(bounds.Size);
            }
            using (var graphics = Graphics.FromImage(surface.Bitmap))
            {
                // The surface is reused between frames, so it must be cleared or pixels from the
                // previous frame would remain.
                graphics.Clear(Color.Transparent);
                graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
                paint(graphics);
            }
            var destination = new Native.PixelPoint(bounds.X, bounds.Y);
            var size = new Native.PixelSize(bounds.Width, bounds.Height);
            var source = new Native.PixelPoint(0, 0);
            // AlphaFormat 1 makes the window use each pixel's alpha, which the premultiplied ARGB
            // surface supplies; flag 2 on the call selects alpha blending.
            var blend = new Native.Blend { Opacity = 255, AlphaFormat = 1 };
            if (!Native.UpdateLayeredWindow(Handle, IntPtr.Zero, ref destination, ref size, surface.Dc, ref source, 0, ref blend, 2)) return;
            // Reached only after a successful update, so `Bounds` and `Visible` always describe
            // what is actually on screen.
            Bounds = bounds;
            if (!Visible)
            {
                Native.Raise(Handle, true);
                Visible = true;
            }
        }

        internal void Raise()
        {
            // Re-asserts topmost order without showing the window; does nothing while hidden.
            if (Visible) Native.Raise(Handle, false);
        }

        internal void Hide()
        {
            if (!Visible) return;
            // Command 0 hides the window; with `Visible` false, the next `Render` shows it again.
            Native.ShowWindow(Handle, 0);
            Visible = false;
        }

        protected override void WndProc(ref Message message)
        {
            switch (message.Msg)
            {
                case Native.WmMouseActivate:
                    // 3 means activation is refused and the click is not discarded, so clicking
                    // never takes focus from the active window.
                    message.Result = new IntPtr(3);
                    return;
                case Native.WmSetCursor:
                    Native.SetCursor(cursor);
                    // Returning 1 stops default handling from replacing the cursor just set.
                    message.Result = new IntPtr(1);
                    return;
                case Native.WmLeftDown:
                case Native.WmLeftUp:
                    // Both messages are consumed without reaching the base handler, whether or not
                    // a handler is attached.
                    var handler = message.Msg == Native.WmLeftDown ? LeftDown : LeftUp;
                    if (handler != null)
                    {
                        var point = Native.MessagePoint(message.LParam);
                        // Client coordinates plus the last rendered origin give screen
                        // coordinates: Bounds at (500,300) and a click at (10,20) report
                        // (510,320).
                        handler(new Point(Bounds.X + point.X, Bounds.Y + point.Y));
                    }
                    return;
            }
            base.WndProc(ref message);
        }

        public void Dispose()
        {
            if (Handle != IntPtr.Zero) DestroyHandle();
            if (surface != null) surface.Dispose();
        }

        /// <summary>
        /// Pairs a memory DC holding a 32-bit DIB section with a GDI+ `Bitmap` over the same pixel
        /// memory, so GDI+ drawing lands directly in the pixels `UpdateLayeredWindow` reads from
        /// `Dc`.
        /// </summary>
        private sealed class Dib : IDisposable
        {
            internal readonly IntPtr Dc;
            internal readonly Size Size;
            internal readonly Bitmap Bitmap;
            private readonly IntPtr dib;
            private readonly IntPtr previous;

            internal Dib(Size size)
            {
                Size = size;
                Dc = Native.CreateCompatibleDC(IntPtr.Zero);
                // A negative height makes the DIB top-down so its rows match the `Bitmap`'s row
                // order; 32-bit rows need no padding, so the stride is width times 4.
                var info = new Native.BitmapInfo { HeaderSize = 40, Width = size.Width, Height = -size.Height, Planes = 1, BitsPerPixel = 32 };
                IntPtr pixels;
                dib = Native.CreateDIBSection(Dc, ref info, 0, out pixels, IntPtr.Zero, 0);
                if (dib == IntPtr.Zero)
                {
                    // The error code is read before `DeleteDC`, which could otherwise overwrite
                    // it, and the DC is released before throwing.
                    var error = Marshal.GetLastWin32Error();
                    Native.DeleteDC(Dc);
                    throw new System.ComponentModel.Win32Exception(error);
                }
                previous = Native.SelectObject(Dc, dib);
                Bitmap = new Bitmap(size.Width, size.Height, size.Width * 4, PixelFormat.Format32bppPArgb, pixels);
            }

            public void Dispose()
            {
                // The `Bitmap` goes first because it points into the DIB's memory; the previous
                // object is restored so the DIB is not selected when deleted.
                Bitmap.Dispose();
                Native.SelectObject(Dc, previous);
                Native.DeleteObject(dib);
                Native.DeleteDC(Dc);
            }
        }
    }
}
