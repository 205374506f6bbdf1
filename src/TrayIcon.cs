/*
 * Puts Pip's icon in the notification area and draws its menu in a layered window. The host window
 * forwards tray callbacks to Receive, which toggles the menu and picks an anchor point, and Show
 * places the menu inside the work area. Tick runs repeatedly: it retries registration, closes the
 * menu on Escape or a click outside, and redraws when the hovered row or the sleep state changes.
 * A command fires only when press and release land on the same row, and the row index is cast to
 * TrayAction, so row 0 is Feed, 1 Sleep and 2 Exit.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;

namespace Pip {
    internal enum TrayAction { Feed, Sleep, Exit }

    // The notification icon, and the menu it opens on a click or a
    // context-menu request.
    internal sealed class TrayIcon : IDisposable {
        private const uint Id = 1u;
        /// <summary>
        /// These are NIN_SELECT and NIN_KEYSELECT, which the shell sends once notify-icon version 4
        /// is accepted.
        /// </summary>
        private const int Select = 0x0400;
        private const int KeySelect = 0x0401;

        /// <summary>
        /// Mirrors NOTIFYICONDATAW, so field order and the fixed string sizes must match for Size
        /// and Shell_NotifyIcon to agree.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct IconData {
            internal uint Size;
            internal IntPtr Window;
            internal uint Id, Flags;
            internal int Message;
            internal IntPtr Icon;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            internal string Tip;
            internal uint State, StateMask;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            internal string Info;
            internal uint Version;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
            internal string InfoTitle;
            internal uint InfoFlags;
            internal Guid Guid;
            internal IntPtr BalloonIcon;
        }

        /// <summary>
        /// Mirrors NOTIFYICONIDENTIFIER for Shell_NotifyIconGetRect.
        /// </summary>
        private struct IconId {
            internal uint Size;
            internal IntPtr Window;
            internal uint Id;
            internal Guid Guid;
        }

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern bool Shell_NotifyIcon(uint message, ref IconData icon);

        [DllImport("shell32.dll")]
        private static extern int Shell_NotifyIconGetRect(ref IconId id, out Native.PixelRect rect);

        private readonly ShellWindow host;
        private readonly Icon icon;
        private readonly LayeredWindow menu;
        private readonly Art art;
        private readonly Func<bool> asleep;
        private Rectangle bounds;
        private float scale;
        private bool added, versionFour;
        private bool leftWasDown, rightWasDown, lastAsleep;
        /// <summary>
        /// Menu row indexes, where -1 means no row.
        /// </summary>
        private int highlighted = -1, pressed = -1;
        /// <summary>
        /// Registration is not retried before this time, in the same seconds that Tick receives.
        /// </summary>
        private double nextRegister;

        internal event Action<TrayAction> Command;

        internal TrayIcon(ShellWindow host, Art art, Func<bool> asleep) {
            this.host = host;
            this.art = art;
            this.asleep = asleep;
            icon = art.LoadIcon();
            menu = new LayeredWindow("Pip - Tray menu", false, false);
            // The pressed row is kept so AcceptClick can require the release on that same row.
            menu.LeftDown += delegate(Point point) { pressed = RowAt(point); };
            menu.LeftUp += AcceptClick;
            host.TrayMessage += Receive;
            // When the taskbar is recreated, its icons are gone and must be added again.
            host.TaskbarCreated += Register;
            Register();
        }

        private IconData Data() {
            return new IconData {
                Size = (uint)Marshal.SizeOf(typeof(IconData)),
                Window = host.Handle, Id = Id,
                Message = ShellWindow.TrayCallback, Icon = icon.Handle,
                Tip = "Pip - Taskbar fox", Info = "", InfoTitle = ""
            };
        }

        private void Register() {
            IconData data = Data();
            // NIF_MESSAGE, NIF_ICON, NIF_TIP and NIF_SHOWTIP; message 0 is NIM_ADD, 4 is
            // NIM_SETVERSION and 2 is NIM_DELETE.
            data.Flags = 1u | 2u | 4u | 0x80u;
            added = Shell_NotifyIcon(0, ref data);
            if (!added) { return; }
            data.Version = 4u;
            versionFour = Shell_NotifyIcon(4, ref data);
        }

        private void Receive(int message, Point anchor) {
            switch (message) {
            case Native.WmContextMenu:
            case Select: break;
            case KeySelect: break;
            default:
                // Without version 4 the shell sends plain mouse messages, so only a right-button
                // up (0x0205) or a left-button up opens the menu.
                if (versionFour ||
                    (message != 0x0205 &&
                     message != Native.WmLeftUp)) { return; }
                break;
            }
            // A second activation while the menu is open closes it.
            if (menu.Visible) { Hide(); return; }

            // A keyboard selection, or an anchor of (-1,-1), has no usable point, so the menu
            // anchors at the middle of the icon's top edge. For example, an icon spanning 100 to
            // 124 with its top at 1040 gives (112,1040). If the rectangle call fails, the cursor
            // is used.
            if (message == KeySelect || anchor == new Point(-1, -1)) {
                IconId identity = new IconId {
                    Size = (uint)Marshal.SizeOf(typeof(IconId)), Window = host.Handle, Id = Id
                };
                Native.PixelRect rect;
                anchor = Shell_NotifyIconGetRect(ref identity, out rect) == 0
                    ? new Point(rect.Left + (rect.Right - rect.Left) / 2, rect.Top)
                    : Native.CursorPosition();
            } else if (!versionFour || anchor == Point.Empty) {
                // Older shells send no point, and an empty point is treated the same way.
                anchor = Native.CursorPosition();
            }
            Show(anchor);
        }

        private void Show(Point anchor) {
            Perch perch = Perch.At(anchor);
            Rectangle work = perch.Work;
            scale = perch.Scale;
            // At a scale of 1.5 the menu is 347 by 303 pixels.
            int width = (int)Math.Ceiling(231 * scale), height = (int)Math.Ceiling(202 * scale);
            int gap = (int)Math.Round(8 * scale);
            // The menu is centred on the anchor, then kept gap pixels inside the work area. With a
            // work area from 0 to 1920, a width of 231, a gap of 8 and an anchor X of 1900, x
            // becomes 1681.
            int x = Math.Max(work.Left + gap,
                Math.Min(work.Right - width - gap, anchor.X - width / 2));
            // The menu opens above the anchor, sits on the work-area bottom when the anchor is at
            // or below it, and drops below the anchor when there is no room above.
            int y = anchor.Y - height - gap;
            if (anchor.Y >= work.Bottom - gap) { y = work.Bottom - height - gap; }
            if (y < work.Top + gap) { y = anchor.Y + gap; }
            y = Math.Max(work.Top + gap, Math.Min(work.Bottom - height - gap, y));

            bounds = new Rectangle(x, y, width, height);
            // Buttons already held when the menu opens, such as the click that opened it, are not
            // read as a fresh click outside.
            leftWasDown = Native.KeyDown(Native.VkLeftButton);
            rightWasDown = Native.KeyDown(Native.VkRightButton);
            pressed = -1;
            highlighted = RowAt(Native.CursorPosition());
            Redraw();
            menu.Raise();
        }

        private int RowAt(Point point) {
            if (!bounds.Contains(point)) { return -1; }
            return Art.MenuRow((point.X - bounds.X) / scale, (point.Y - bounds.Y) / scale);
        }

        private void AcceptClick(Point point) {
            int row = RowAt(point);
            if (pressed < 0 || row != pressed) { pressed = -1; return; }
            Hide();
            if (Command != null) { Command((TrayAction)row); }
        }

        private void Redraw() {
            lastAsleep = asleep();
            // The sleep state is saved so Tick can redraw the menu when it changes.
            menu.Render(bounds, delegate(Graphics graphics) {
                graphics.ScaleTransform(scale, scale);
                art.DrawMenu(graphics, highlighted, lastAsleep);
            });
        }

        internal void Tick(double now) {
            // While registration fails, it is retried every 3 seconds.
            if (!added && now >= nextRegister) {
                nextRegister = now + 3;
                Register();
            }
            if (!menu.Visible) { return; }
            Point point = Native.CursorPosition();
            bool left = Native.KeyDown(Native.VkLeftButton), right = Native.KeyDown(Native.VkRightButton);
            // Escape, or a button that is down now but was up on the previous tick, with the
            // cursor outside the menu, closes it.
            if (Native.KeyDown(Native.VkEscape) || (!bounds.Contains(point) &&
                ((left && !leftWasDown) || (right && !rightWasDown)))) {
                Hide(); return;
            }
            leftWasDown = left; rightWasDown = right;
            int row = RowAt(point);
            if (row != highlighted || lastAsleep != asleep()) { highlighted = row; Redraw(); }
        }

        internal void Raise() { menu.Raise(); }
        private void Hide() { menu.Hide(); pressed = -1; }

        public void Dispose() {
            host.TrayMessage -= Receive;
            host.TaskbarCreated -= Register;
            IconData data = Data();
            // The icon is deleted only if it was added.
            if (added) { Shell_NotifyIcon(2, ref data); }
            menu.Dispose();
            icon.Dispose();
        }
    }
}
