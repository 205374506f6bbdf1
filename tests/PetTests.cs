/*
 * Drives Pet through reflection on its private fields and methods, so each test calls Tick, Fall,
 * Grab, Follow, Release, CheckIdle and TrayCommand itself instead of waiting for real input or
 * time. Helpers read and write fields by name, force a mode with Enter, fake a throw relative to
 * the real pointer, pump the message loop until landing, and put text on the clipboard with xclip.
 * Tests run one at a time, and every pet made by NewPet is stopped after each test.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Pip.Tests {
	/// <summary>
	/// Runs on the X display that the README's test command starts: two screens side by side,
	/// 1280 x 800 and 1024 x 768, at 144 dpi (scale 1.5), with the stand-in from stubs/. The
	/// taskbar bands are 40 px tall, so the floors are 760 and 728.
	/// </summary>
	public class PetTests : IDisposable {
		/// <summary>
		/// Only private instance members are looked up. A misspelt name makes GetField or GetMethod
		/// return null and the helper throws NullReferenceException.
		/// </summary>
		private const BindingFlags Hidden = BindingFlags.NonPublic | BindingFlags.Instance;
		private static readonly Rectangle Second = new Rectangle(1280, 0, 1024, 768);
		private readonly List<Pet> pets = new List<Pet>();

		private static object Get(object target, string name) { return target.GetType().GetField(name, Hidden).GetValue(target); }
		private static void Set(object target, string name, object value) { target.GetType().GetField(name, Hidden).SetValue(target, value); }
		private static object Call(object target, string name, params object[] args) { return target.GetType().GetMethod(name, Hidden).Invoke(target, args); }
		/// <summary>
		/// Reads the private Now property through its getter's method name.
		/// </summary>
		private static double Now(Pet pet) { return (double)Call(pet, "get_Now"); }
		private static string Mode(Pet pet) { return Get(pet, "mode").ToString(); }
		private static Perch PerchOf(Pet pet) { return (Perch)Get(pet, "perch"); }

		private Pet NewPet() {
			// Registering every pet here lets Dispose stop them all, including pets from a test
			// that failed partway.
			pets.Add(new Pet());
			return pets[pets.Count - 1];
		}

		/// <summary>
		/// Mono can't destroy a NativeWindow that isn't a Control's, so Pet.Dispose fails there.
		/// Each pet is stopped instead: a message to a window of another test's thread would hold
		/// up Mono's message loop on this one.
		/// </summary>
		public void Dispose() {
			foreach (Pet pet in pets) {
				((System.Windows.Forms.Timer)Get(pet, "timer")).Stop();
				((ClipboardListener)Get(pet, "clipboard")).Dispose();
				((LayeredWindow)Get(pet, "body")).Hide();
				((LayeredWindow)Get(pet, "effects")).Hide();
			}
		}

		private static void Enter(Pet pet, string mode, double duration) {
			// The mode name is parsed into Pet's private nested Mode enum; an unknown name throws
			// ArgumentException.
			Call(pet, "Enter", Enum.Parse(typeof(Pet).GetNestedType("Mode", BindingFlags.NonPublic), mode), Now(pet), duration);
		}

		/// <summary>
		/// A release measures its speed from the grab to where the pointer is, so grabbing away
		/// from the pointer and following to it throws the fox by that distance.
		/// </summary>
		private static void Throw(Pet pet, int dx, int dy, int sleep) {
			Point pointer = Native.CursorPosition();
			// The grab point is set dx, dy away from the pointer, so following to the pointer
			// moves the fox by exactly that distance.
			Call(pet, "Grab", new Point(pointer.X - dx, pointer.Y - dy));
			Call(pet, "Follow", pointer, Now(pet));
			Thread.Sleep(sleep);
			Call(pet, "Release", Now(pet));
		}

		/// <summary>
		/// Runs the program's own message loop and timer until the fox is on the ground.
		/// </summary>
		private static void Land(Pet pet) {
			Stopwatch clock = Stopwatch.StartNew();
			// The 8-second cap ends the wait even if the fox never lands; the assertions that
			// follow then catch it.
			while ((Mode(pet) == "Airborne" || Mode(pet) == "Landing") && clock.Elapsed.TotalSeconds < 8) {
				Application.DoEvents();
				Thread.Sleep(5);
			}
		}

		private static void Copy(string text) {
			ProcessStartInfo start = new ProcessStartInfo("xclip", "-selection clipboard") { UseShellExecute = false, RedirectStandardInput = true };
			using (Process xclip = Process.Start(start)) {
				xclip.StandardInput.Write(text);
				xclip.StandardInput.Close();
				// Waiting for xclip to exit means the clipboard holds the text before the test
				// goes on.
				xclip.WaitForExit();
			}
		}

		[Fact]
		public void StartSitsOnTheTaskbarOfThePointersMonitor() {
			Pet pet = NewPet();
			LayeredWindow body = (LayeredWindow)Get(pet, "body");
			Native.PixelRect shown;
			// The perch is chosen from the monitor under the pointer when the pet starts.
			Assert.Equal(Native.MonitorAt(Native.CursorPosition()), PerchOf(pet).Monitor);
			Assert.Equal("Rest", Mode(pet));
			Assert.True(body.Visible);
			Assert.True(Native.GetWindowRect(body.Handle, out shown));
			// The feet stand 169 units below the top of the drawn window: 253.5 px at scale 1.5.
			Assert.InRange(PerchOf(pet).Floor - shown.Top, 253f, 254f);
		}

		[Fact]
		public void MonitorsGiveTheirOwnFloorAndScaleAndTheFoxFollowsItsDrag() {
			// Floors are each screen's bottom less the 40 px taskbar: 800 - 40 = 760 and 768 - 40
			// = 728. A point at y 900, below the second screen's 768 rows, still resolves to that
			// monitor.
			Perch main = Perch.At(new Point(100, 100)), second = Perch.At(new Point(1400, 100));
			Assert.Equal(new Rectangle(0, 0, 1280, 800), main.Screen);
			Assert.Equal(760f, main.Floor);
			Assert.Equal(Second, second.Screen);
			Assert.Equal(728f, second.Floor);
			Assert.Equal(1.5f, second.Scale);
			Assert.Equal(second.Monitor, Perch.At(new Point(2400, 900)).Monitor);

			Pet pet = NewPet();
			Call(pet, "Grab", new Point(600, 700));
			// Dragging across the screen boundary moves the perch to the second screen during the
			// drag, before any release.
			Call(pet, "Follow", new Point(1900, 300), Now(pet));
			Assert.Equal(Second, PerchOf(pet).Screen);
			Call(pet, "Release", Now(pet));
			Land(pet);
			Assert.Equal(Second, PerchOf(pet).Screen);
			Assert.Equal(728f, (float)Get(pet, "y"));
		}

		[Fact]
		public void RestThenWalksInStepsAndTurnsAtTheMargin() {
			Pet pet = NewPet();
			// Placed at the right margin with a Rest that has already expired, the next Tick
			// starts a Patrol that must face left (-1).
			Set(pet, "x", PerchOf(pet).Right);
			Enter(pet, "Rest", 0);
			Call(pet, "Tick", null, EventArgs.Empty);
			Assert.Equal("Patrol", Mode(pet));
			Assert.Equal(-1, (int)Get(pet, "facing"));
			// The walk advances 8.8 phases a second, a frame each.
			double started = (double)Get(pet, "started");
			// Times of 0.5 to 3.5 phases past the start land mid-frame, for example 1.5 / 8.8 =
			// 0.17 s, giving the four-frame cycle StepA, Stand, StepB, Stand.
			IEnumerable<object> frames = new[] { 0.5, 1.5, 2.5, 3.5 }.Select(phase => Get(Call(pet, "Pose", started + phase / 8.8), "Sprite"));
			Assert.Equal(new object[] { Sprite.StepA, Sprite.Stand, Sprite.StepB, Sprite.Stand }, frames);
			float before = (float)Get(pet, "x");
			// The pause gives Tick elapsed time to turn into movement.
			Thread.Sleep(30);
			Call(pet, "Tick", null, EventArgs.Empty);
			Assert.True((float)Get(pet, "x") < before);
		}

		[Fact]
		public void PatShowsTheHeartAndSettles() {
			Pet pet = NewPet();
			// This is a point 40 px above the feet, inside the body's drawn window, pressed and
			// released at the same spot.
			Point fox = Point.Round(new PointF((float)Get(pet, "x"), (float)Get(pet, "y") - 40));
			((Action<Point>)Get(Get(pet, "body"), "LeftDown"))(fox);
			((Action<Point>)Get(Get(pet, "body"), "LeftUp"))(fox);
			Assert.InRange(Now(pet) - (double)Get(pet, "heartAt"), 0, 0.5);
			Assert.Equal("Rest", Mode(pet));
		}

		[Fact]
		public void ReleaseSettlesHopsOrThrowsByItsSpeed() {
			Pet pet = NewPet();
			// 20 px in 0.2 s is 57 px/s once scaled, too slow to leave the floor.
			Throw(pet, 20, 0, 200);
			Assert.Equal("Rest", Mode(pet));
			// The same 20 px with no pause is a far higher speed, enough for a hop that starts
			// upward with a negative vy.
			Throw(pet, 20, 0, 0);
			Assert.Equal("Airborne", Mode(pet));
			Assert.True((float)Get(pet, "vy") < 0);
			Land(pet);

			// The throw is 300 px right and 200 px up.
			Throw(pet, 300, -200, 0);
			Assert.Equal("Airborne", Mode(pet));
			int impacts = 0;
			double impactAt = (double)Get(pet, "impactAt");
			for (int step = 0; step < 1000 && Mode(pet) == "Airborne"; step++) {
				// Fixed 16 ms steps with a clock one second further on each time make every bounce
				// record a new impactAt. Counting those changes counts the impacts, while x must
				// stay between the perch margins throughout.
				Call(pet, "Fall", 0.016f, Now(pet) + step);
				if ((double)Get(pet, "impactAt") != impactAt) impacts++;
				impactAt = (double)Get(pet, "impactAt");
				Assert.InRange((float)Get(pet, "x"), PerchOf(pet).Left, PerchOf(pet).Right);
			}
			// Two bounces at most, then the landing.
			Assert.Equal("Landing", Mode(pet));
			Assert.InRange(impacts, 1, 3);
			Assert.Equal(PerchOf(pet).Floor, (float)Get(pet, "y"));
		}

		[Fact]
		public void EachCopyIsToldByItsKindOnce() {
			// Copied before the pet exists, this must not be told: the first settle expects None.
			Copy("https://example.org/before");
			Pet pet = NewPet();
			ClipboardListener clipboard = (ClipboardListener)Get(pet, "clipboard");
			// Pumps messages until lastRead changes or the time runs out, then reports the kind
			// only if the pet went into Reacting.
			Func<double, CopyKind> settle = delegate(double seconds) {
				uint read = (uint)Get(clipboard, "lastRead");
				// A copy is done with once the listener has read the sequence number it brought.
				for (Stopwatch clock = Stopwatch.StartNew(); clock.Elapsed.TotalSeconds < seconds && (uint)Get(clipboard, "lastRead") == read; Thread.Sleep(10)) Application.DoEvents();
				return Mode(pet) == "Reacting" ? (CopyKind)Get(pet, "copy") : CopyKind.None;
			};
			Assert.Equal(CopyKind.None, settle(1));
			// Read with kinds at the same index: a link containing a space and the empty text
			// expect None, while a bare www address expects Link.
			string[] texts = { "https://example.org/a b", "-1 234,50 %", "if (a == b) {", "total += 1;\nnext", string.Join(" ", Enumerable.Repeat("words", 50)), "hello there", "", "www.example.org" };
			CopyKind[] kinds = { CopyKind.None, CopyKind.Number, CopyKind.Code, CopyKind.Code, CopyKind.LongText, CopyKind.None, CopyKind.None, CopyKind.Link };
			for (int i = 0; i < texts.Length; i++) {
				// A fresh 60-second Rest before each copy clears the last reaction, so only the
				// new copy can cause Reacting.
				Enter(pet, "Rest", 60);
				Copy(texts[i]);
				Assert.Equal(kinds[i], settle(3));
			}
			// A second notice of the same copy is not read again.
			Enter(pet, "Rest", 60);
			clipboard.Changed();
			Assert.Equal(CopyKind.None, settle(1));
		}

		[Fact]
		public void FeedAndCopyInFlightWaitForTheLanding() {
			Pet pet = NewPet();
			Throw(pet, 300, -200, 0);
			// Feed and the copy both arrive mid-flight. After landing, feeding comes first, and
			// ending it at once lets the next Tick react to the held copy.
			Call(pet, "TrayCommand", TrayAction.Feed);
			Copy("https://example.org/in-flight");
			Land(pet);
			Assert.Equal("Feeding", Mode(pet));
			Enter(pet, "Feeding", 0);
			Call(pet, "Tick", null, EventArgs.Empty);
			Assert.Equal("Reacting", Mode(pet));
			Assert.Equal(CopyKind.Link, (CopyKind)Get(pet, "copy"));
		}

		[Fact]
		public void SleepLastsUntilWakeAndWaitsForTheLanding() {
			Pet pet = NewPet();
			Func<bool> asleep = (Func<bool>)Get(Get(pet, "tray"), "asleep");
			Call(pet, "TrayCommand", TrayAction.Sleep);
			Assert.Equal("Dozing", Mode(pet));
			// A Dozing that has already expired turns into Sleep on the next Tick.
			Enter(pet, "Dozing", 0);
			Call(pet, "Tick", null, EventArgs.Empty);
			Assert.Equal("Sleep", Mode(pet));
			Assert.True(asleep());
			// A second Sleep command while asleep wakes the fox.
			Call(pet, "TrayCommand", TrayAction.Sleep);
			Assert.Equal("Rest", Mode(pet));
			Assert.False(asleep());

			Throw(pet, 300, -200, 0);
			Call(pet, "TrayCommand", TrayAction.Sleep);
			Assert.Equal("Airborne", Mode(pet));
			Land(pet);
			Assert.Equal("Dozing", Mode(pet));
			// Grabbing the fox clears the sleep state the tray shows.
			Call(pet, "Grab", Native.CursorPosition());
			Assert.False(asleep());
		}

		[Fact]
		public void IdleSleepNeedsBothThisProgramAndTheSystemIdle() {
			Pet pet = NewPet();
			// Moving the pointer marks the system as active. Even with the program idle for 61 s,
			// CheckIdle then keeps the fox awake and wakes one already asleep.
			Process.Start("xdotool", "mousemove_relative 1 1").WaitForExit();
			Set(pet, "activity", Now(pet) - 61);
			Call(pet, "CheckIdle", Now(pet));
			Assert.Equal("Rest", Mode(pet));
			Enter(pet, "Sleep", double.PositiveInfinity);
			Call(pet, "CheckIdle", Now(pet));
			Assert.Equal("Rest", Mode(pet));
		}

		[Fact]
		public void TrayMenuRowsRunTheirActions() {
			Pet pet = NewPet();
			TrayIcon tray = (TrayIcon)Get(pet, "tray");
			LayeredWindow menu = (LayeredWindow)Get(tray, "menu");
			bool ended = false;
			// ThreadExit firing is how the Exit row is observed.
			pet.ThreadExit += delegate { ended = true; };
			Func<float, Point> open = delegate(float y) {
				// Keyboard selection anchors the menu on the icon, just above the taskbar.
				Call(tray, "Receive", 0x401, new Point(-1, -1));
				Rectangle bounds = (Rectangle)Get(tray, "bounds");
				Assert.True(menu.Visible);
				// The menu's bottom sits 12 px above the 760 floor.
				Assert.Equal(760 - 12, bounds.Bottom);
				// 173 px / 1.5 is about 115 units, the x used to find the rows below; menu units
				// in y are scaled by 1.5 into pixels.
				return new Point(bounds.X + 173, bounds.Y + (int)(y * 1.5f));
			};
			Action<Point> click = delegate(Point point) {
				((Action<Point>)Get(menu, "LeftDown"))(point);
				((Action<Point>)Get(menu, "LeftUp"))(point);
			};
			float[] middles = new float[3];
			for (int row = 0; row < 3; row++) {
				// Scanning every unit row at x 115 finds each row's span. The middles are 83.5,
				// 127.5 and 171.5, from rows 62 to 105, 106 to 149 and 150 to 193.
				IEnumerable<float> ys = Enumerable.Range(0, 202).Select(y => (float)y).Where(y => Art.MenuRow(115, y) == row);
				middles[row] = (ys.First() + ys.Last()) / 2;
			}
			Assert.True(middles[0] < middles[1] && middles[1] < middles[2]);
			using (Bitmap plain = new Bitmap(231, 202))
			using (Bitmap marked = new Bitmap(231, 202))
			using (Graphics g = Graphics.FromImage(plain))
			using (Graphics h = Graphics.FromImage(marked)) {
				((Art)Get(pet, "art")).DrawMenu(g, -1, false);
				((Art)Get(pet, "art")).DrawMenu(h, 1, false);
				// x 14 lies inside the highlight band, which starts at 8, so only the highlighted
				// middle row differs there.
				Assert.Equal(plain.GetPixel(14, (int)middles[0]), marked.GetPixel(14, (int)middles[0]));
				Assert.NotEqual(plain.GetPixel(14, (int)middles[1]), marked.GetPixel(14, (int)middles[1]));
			}

			// y 20 falls in the header, so the click runs nothing. A second open then toggles the
			// still-shown menu closed.
			click(open(20));
			Assert.Equal("Rest", Mode(pet));
			Call(tray, "Receive", 0x401, new Point(-1, -1));
			Assert.False(menu.Visible);
			// The rows run in turn: Feed starts Feeding, Sleep starts Dozing, and Exit ends the
			// thread; each click also closes the menu.
			click(open(middles[0]));
			Assert.Equal("Feeding", Mode(pet));
			Assert.False(menu.Visible);
			click(open(middles[1]));
			Assert.Equal("Dozing", Mode(pet));
			click(open(middles[2]));
			Assert.True(ended);
		}
	}
}
