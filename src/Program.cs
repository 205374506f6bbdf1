/*
 * Starts one instance of the pet and supplies the hidden shell window it listens through. Main
 * sets DPI awareness before any window exists, holds a named mutex so a second launch returns at
 * once, and runs the Pet context. ShellWindow turns clipboard, display, setting, taskbar-restart
 * and tray messages into events.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace Pip {
	internal sealed class ShellWindow : NativeWindow, IDisposable {
		internal const int TrayCallback = 0x8001;
		private readonly int taskbarCreated;
		internal event Action ClipboardChanged;
		internal event Action DisplayChanged;
		internal event Action TaskbarCreated;
		internal event Action<int, Point> TrayMessage;

		internal ShellWindow() {
			// Registering by name gets the message sent when the taskbar is recreated.
			taskbarCreated = Native.RegisterWindowMessage("TaskbarCreated");
			CreateHandle(new CreateParams {
				Caption = "Pip - Shell",
				Style = Native.Popup,
				ExStyle = Native.NoActivate | Native.ToolWindow
			});
		}

		protected override void WndProc(ref Message message) {
			if (message.Msg == TrayCallback) {
				// The low 16 bits of LParam carry the tray mouse message; tray callbacks skip base
				// processing.
				int value = (int)((long)message.LParam & 0xffff);
				if (TrayMessage != null) TrayMessage(value, Native.MessagePoint(message.WParam));
				return;
			}
			if (message.Msg == Native.WmClipboardUpdate && ClipboardChanged != null) ClipboardChanged();
			if (message.Msg == taskbarCreated && TaskbarCreated != null) TaskbarCreated();
			if (message.Msg == Native.WmDisplayChange || message.Msg == Native.WmSettingChange) {
				if (DisplayChanged != null) DisplayChanged();
			}
			base.WndProc(ref message);
		}

		public void Dispose() {
			if (Handle != IntPtr.Zero) DestroyHandle();
		}
	}

	internal static class Program {
		[STAThread]
		private static void Main() {
			Native.SetProcessDpiAwarenessContext(new IntPtr(-4));
			bool created;
			using (Mutex mutex = new Mutex(true, "Local\\Pip.TaskbarFox.DesktopPet", out created)) {
				if (!created) return;
				Application.EnableVisualStyles();
				Application.SetCompatibleTextRenderingDefault(false);
				using (Pet pet = new Pet()) Application.Run(pet);
			}
		}
	}
}
