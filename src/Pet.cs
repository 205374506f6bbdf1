/*
 * Runs a desktop pet from a 16 ms WinForms timer: each Tick re-resolves the display under the pet,
 * polls the clipboard and idle time, advances a state machine over Mode, and redraws two layered
 * windows, one for the body and one for effects. Grab and release events from the body window and
 * tray commands push the machine into Held, Airborne, Feeding or sleep, and Settle is the common
 * exit that replays a feed or clipboard reaction deferred while the pet was moving. x and y are
 * the sprite's foot point in screen pixels, kept inside the perch bounds, and speeds and sizes
 * scale with the perch's Scale. Enter stamps started and deadline, which drive both the timed
 * transitions and the animation age used by Pose.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Pip {
	internal sealed class Pet : ApplicationContext {
		/// <summary>
		/// Held, Airborne and Landing count as InMotion; modes ended only by events get an infinite
		/// deadline.
		/// </summary>
		private enum Mode { Rest, Patrol, Held, Airborne, Landing, Dozing, Sleep, Feeding, Reacting }
		/// <summary>
		/// Per-frame drawing values from Pose: stretch factors around 1, a rotation angle, and
		/// Lift, an upward offset in unscaled units.
		/// </summary>
		private struct Look {
			internal Sprite Sprite;
			internal float Wide;
			internal float Tall;
			internal float Angle;
			internal float Lift;
		}
		/// <summary>
		/// Timestamped cursor positions queued while held, from which Release estimates the throw
		/// speed.
		/// </summary>
		private struct PointerSample {
			internal readonly Point Point;
			internal readonly double Time;
			internal PointerSample(Point point, double time) { Point = point; Time = time; }
		}
		/// <summary>
		/// Seconds of both no pet interaction and no system input before the pet dozes.
		/// </summary>
		private const double SleepAfter = 60.0;
		private readonly Stopwatch clock = Stopwatch.StartNew();
		private readonly Random random = new Random();
		private readonly Art art = new Art();
		private readonly ShellWindow host = new ShellWindow();
		private readonly LayeredWindow body = new LayeredWindow("Pip - Pet", false, true);
		private readonly LayeredWindow effects = new LayeredWindow("Pip - Effects", true, false);
		private readonly ClipboardListener clipboard;
		private readonly Timer timer = new Timer { Interval = 16 };
		private readonly TrayIcon tray;
		private readonly Queue<PointerSample> samples = new Queue<PointerSample>();
		private Perch perch;
		private Mode mode;
		private double started;
		private double deadline;
		private double lastTick;
		private double nextDisplay;
		private double nextTopmost;
		private double nextDraw;
		private double nextIdleCheck;
		/// <summary>
		/// The Hello bubble shows while Now is below this, which is 4.3 s after start; any
		/// interaction sets it to 0 to cancel it.
		/// </summary>
		private double greetingUntil = 4.30;
		/// <summary>
		/// Starting at -10 keeps the heart and impact animations, which only draw during the first
		/// 0.95 s and 0.45 s after these stamps, hidden until first set.
		/// </summary>
		private double heartAt = -10;
		private double impactAt = -10;
		/// <summary>
		/// Time of the last clipboard copy, tray command, grab or release, compared by CheckIdle.
		/// </summary>
		private double activity;
		private float x;
		private float y;
		private float vx;
		private float vy;
		private float tilt;
		private float impactX;
		private float impactY;
		private float impactSize;
		private int facing = 1;
		/// <summary>
		/// Floor rebounds left in the current throw; Release sets it to 2.
		/// </summary>
		private int bounces;
		/// <summary>
		/// Sleep requested from the tray: Settle dozes instead of resting, and CheckIdle never
		/// wakes the pet while it is set.
		/// </summary>
		private bool stayAsleep;
		/// <summary>
		/// Feed and copy reactions arriving while InMotion wait here until Settle.
		/// </summary>
		private bool pendingFeed;
		private bool disposed;
		private CopyKind copy;
		private CopyKind pendingCopy;
		private Point grabStart;
		/// <summary>
		/// Offsets keep the grabbed point under the cursor, and grabDistance, the largest Manhattan
		/// distance from grabStart, tells a click from a drag.
		/// </summary>
		private float grabOffsetX;
		private float grabOffsetY;
		private float grabDistance;

		/// <summary>
		/// Starts 69% across the working area of the monitor under the cursor, on its floor,
		/// resting for 0.9 s, and renders once before the timer runs so both windows appear at
		/// once.
		/// </summary>
		internal Pet() {
			perch = Perch.At(Native.CursorPosition());
			x = Clamp(perch.Work.Left + perch.Work.Width * 0.69f, perch.Left, perch.Right);
			y = perch.Floor;
			activity = Now;
			Enter(Mode.Rest, Now, 0.90);
			body.LeftDown += Grab;
			body.LeftUp += ReleasedInside;
			clipboard = new ClipboardListener(host.Handle);
			host.ClipboardChanged += clipboard.Changed;
			// Zeroing nextDisplay makes the next Tick re-resolve the perch.
			host.DisplayChanged += delegate { nextDisplay = 0; };
			tray = new TrayIcon(host, art, delegate { return stayAsleep || mode == Mode.Sleep || mode == Mode.Dozing; });
			tray.Command += TrayCommand;
			lastTick = Now;
			Render(lastTick);
			timer.Tick += Tick;
			timer.Start();
		}

		private double Now { get { return clock.Elapsed.TotalSeconds; } }
		private float Scale { get { return perch.Scale; } }
		private bool InMotion { get { return mode == Mode.Held || mode == Mode.Airborne || mode == Mode.Landing; } }

		private void Enter(Mode next, double now, double duration) {
			mode = next;
			started = now;
			deadline = now + duration;
		}

		private void Tick(object sender, EventArgs args) {
			double now = Now;
			// dt is capped at 0.045 s so a stalled timer cannot make the pet jump or tunnel
			// through bounds.
			float dt = (float)Math.Min(0.045, now - lastTick);
			lastTick = now;
			if (now >= nextDisplay) {
				nextDisplay = now + 0.90;
				// A held pet follows the cursor's monitor; otherwise a point 22 scaled pixels
				// above the feet picks the monitor the body is on.
				Point place = mode == Mode.Held
					? Native.CursorPosition()
					: Point.Round(new PointF(x, y - 22f * Scale));
				UpdatePerch(place);
			}
			CopyKind copied = clipboard.Check(now);
			if (copied != CopyKind.None) {
				activity = now;
				// Reactions are not started mid-flight; Settle plays the latest one on landing.
				if (InMotion) pendingCopy = copied;
				else React(copied, now);
			}
			if (now >= nextIdleCheck) {
				nextIdleCheck = now + 0.15;
				CheckIdle(now);
			}

			switch (mode) {
			case Mode.Rest:
				if (now >= deadline) {
					// At an edge the pet faces inward before it walks.
					if (x >= perch.Right - 2) facing = -1;
					if (x <= perch.Left + 2) facing = 1;
					Enter(Mode.Patrol, now, 3.6 + random.NextDouble() * 2.8);
				}
				break;
			case Mode.Patrol:
				// Walks 73 scaled px/s; at scale 1.5 and dt 0.016 that is about 1.75 px per tick.
				x = Clamp(x + facing * 73f * Scale * dt, perch.Left, perch.Right);
				if (now >= deadline || x <= perch.Left || x >= perch.Right) {
					// Hitting an edge always turns the pet around; a timed stop turns it one time
					// in three.
					if (x <= perch.Left || x >= perch.Right || random.Next(3) == 0) facing = -facing;
					Enter(Mode.Rest, now, 1.3 + random.NextDouble() * 1.9);
				}
				break;
			case Mode.Held:
				Follow(Native.CursorPosition(), now);
				// Polling the button catches releases made outside the body window, which raises
				// LeftUp only inside it.
				if (!Native.KeyDown(Native.VkLeftButton)) Release(now);
				break;
			case Mode.Airborne:
				Fall(dt, now);
				break;
			case Mode.Landing:
				if (now >= deadline) Settle(now, 0.65);
				break;
			case Mode.Dozing:
				if (now >= deadline) Enter(Mode.Sleep, now, double.PositiveInfinity);
				break;
			case Mode.Feeding:
			case Mode.Reacting:
				if (now >= deadline) Settle(now, 1.25);
				break;
			}

			tray.Tick(now);
			if (now >= nextDraw) {
				// Redraws every 13 ms, but at half that rate while asleep or resting after the
				// greeting.
				nextDraw = now + (mode == Mode.Sleep || (mode == Mode.Rest && now > greetingUntil) ? 0.026 : 0.013);
				Render(now);
			}
			if (now >= nextTopmost) {
				nextTopmost = now + 1.25;
				effects.Raise();
				body.Raise();
				tray.Raise();
			}
		}

		/// <summary>
		/// Dozing needs 60 s without pet activity and 60 s without system input; only Patrol and
		/// Rest may doze, and any recent activity wakes a sleeping pet to Rest.
		/// </summary>
		private void CheckIdle(double now) {
			if (stayAsleep) return;
			bool longIdle = now - activity >= SleepAfter && Native.IdleMilliseconds() >= SleepAfter * 1000.0;
			if (mode == Mode.Sleep || mode == Mode.Dozing) {
				if (!longIdle) Enter(Mode.Rest, now, 1.15);
			} else if (longIdle && (mode == Mode.Patrol || mode == Mode.Rest)) {
				Doze(now);
			}
		}

		/// <summary>
		/// Puts the pet on the floor and picks what follows, in priority order: pending feed,
		/// pending copy reaction, requested sleep, then rest.
		/// </summary>
		private void Settle(double now, double restTime) {
			y = perch.Floor;
			if (pendingFeed) {
				pendingFeed = false;
				Feed(now);
				return;
			}
			if (pendingCopy != CopyKind.None) {
				CopyKind kind = pendingCopy;
				pendingCopy = CopyKind.None;
				React(kind, now);
				return;
			}
			if (stayAsleep) {
				Doze(now);
			} else {
				Enter(Mode.Rest, now, restTime);
			}
		}

		private void Doze(double now) {
			greetingUntil = 0;
			Enter(Mode.Dozing, now, 0.29);
		}

		private void Feed(double now) {
			stayAsleep = false;
			greetingUntil = 0;
			Enter(Mode.Feeding, now, 3.25);
		}

		private void React(CopyKind kind, double now) {
			pendingCopy = CopyKind.None;
			copy = kind;
			greetingUntil = 0;
			// Long text holds the reaction 4.5 s; other kinds hold it 3.85 s.
			Enter(Mode.Reacting, now, kind == CopyKind.LongText ? 4.50 : 3.85);
		}

		private void TrayCommand(TrayAction command) {
			double now = Now;
			activity = now;
			switch (command) {
			case TrayAction.Feed:
				stayAsleep = false;
				if (InMotion) pendingFeed = true;
				else Feed(now);
				break;
			// Toggles: if asleep or sleep is requested, it clears the request and wakes the pet;
			// otherwise it requests sleep, drops a pending feed, and dozes now unless moving,
			// leaving Settle to doze later.
			case TrayAction.Sleep:
				if (stayAsleep || mode == Mode.Sleep || mode == Mode.Dozing) {
					stayAsleep = false;
					if (mode == Mode.Sleep || mode == Mode.Dozing) Enter(Mode.Rest, now, 1.15);
				} else {
					stayAsleep = true;
					pendingFeed = false;
					if (!InMotion) Doze(now);
				}
				break;
			case TrayAction.Exit:
				// The timer stops before the loop exits so no Tick runs during teardown.
				timer.Stop();
				ExitThread();
				break;
			}
		}

		private void Grab(Point screen) {
			// A second press while held is ignored so the grab offset and samples are not reset.
			if (mode == Mode.Held) return;
			double now = Now;
			stayAsleep = false;
			pendingFeed = false;
			activity = now;
			greetingUntil = 0;
			grabStart = screen;
			grabOffsetX = screen.X - x;
			grabOffsetY = screen.Y - y;
			grabDistance = 0;
			tilt = 0;
			vx = 0;
			vy = 0;
			samples.Clear();
			// The press point seeds the samples so Release always has one to Peek.
			samples.Enqueue(new PointerSample(screen, now));
			Enter(Mode.Held, now, double.PositiveInfinity);
		}

		private void ReleasedInside(Point point) {
			if (mode != Mode.Held) return;
			double now = Now;
			// Moving to the exact release point first makes the throw end where the button went
			// up.
			Follow(point, now);
			Release(now);
		}

		private void Follow(Point point, double now) {
			Point next = new Point(point.X - (int)grabOffsetX, point.Y - (int)grabOffsetY);
			// The perch switches before clamping so the new monitor's bounds apply.
			if (Native.MonitorAt(point) != perch.Monitor) UpdatePerch(point);
			float previous = x;
			x = Clamp(next.X, perch.Left, perch.Right);
			y = Clamp(next.Y, perch.Ceiling, perch.Floor);
			float toss = Clamp((x - previous) * 0.88f, -17, 17);
			// tilt eases 24% per call toward the horizontal motion: a 10 px move gives toss 8.8
			// and lifts tilt from 0 to about 2.1.
			tilt += (toss - tilt) * 0.24f;
			grabDistance = Math.Max(grabDistance, Math.Abs(point.X - grabStart.X) + Math.Abs(point.Y - grabStart.Y));
			samples.Enqueue(new PointerSample(point, now));
			while (samples.Count > 2 && now - samples.Peek().Time > 0.115) samples.Dequeue();
		}

		private void Release(double now) {
			activity = now;
			// A drag under 8 scaled pixels counts as a click: a heart appears, and near the floor
			// the pet simply settles.
			if (grabDistance < 8f * Scale) {
				heartAt = now;
				if (perch.Floor - y < 5f * Scale) {
					Settle(now, 1.30);
					return;
				}
			}
			PointerSample first = samples.Peek();
			Point last = Native.CursorPosition();
			// The 0.02 s floor avoids dividing by a near-zero span; 100 px in 0.1 s gives vx 570
			// at scale 1.
			float seconds = (float)Math.Max(0.020, now - first.Time);
			vx = Clamp((last.X - first.Point.X) / seconds * 0.57f, -1040f * Scale, 1040f * Scale);
			vy = Clamp((last.Y - first.Point.Y) / seconds * 0.56f, -990f * Scale, 870f * Scale);
			if (Math.Abs(vx) >= 140f * Scale) facing = vx > 0 ? 1 : -1;
			// A throw released at floor level with little upward speed either settles if slow or
			// hops; vx 600 gives a hop of 155 + 162 = 317.
			if (y >= perch.Floor - 5f * Scale && vy > -95f * Scale) {
				if (Math.Abs(vx) < 135f * Scale) {
					Settle(now, 1.10);
					return;
				}
				vy = -Math.Min(430f * Scale, 155f * Scale + Math.Abs(vx) * 0.27f);
			}
			// Starts the flight at least one pixel above the floor.
			y = Math.Min(y, perch.Floor - 1f * Scale);
			bounces = 2;
			Enter(Mode.Airborne, now, double.PositiveInfinity);
		}

		/// <summary>
		/// Steps constant-acceleration motion, reflecting off the side walls at 54% and the ceiling
		/// at 27%, and lands only on reaching the floor while moving down.
		/// </summary>
		private void Fall(float dt, double now) {
			float gravity = 1480f * Scale;
			x += vx * dt;
			y += vy * dt + 0.5f * gravity * dt * dt;
			vy += gravity * dt;
			if (x < perch.Left || x > perch.Right) {
				x = Clamp(x, perch.Left, perch.Right);
				vx *= -0.54f;
				if (Math.Abs(vx) >= 120f * Scale) facing = vx > 0 ? 1 : -1;
			}
			if (y < perch.Ceiling) {
				y = perch.Ceiling;
				vy = Math.Abs(vy) * 0.27f;
			}
			if (y < perch.Floor || vy <= 0) return;
			y = perch.Floor;
			// Impact strength scales with landing speed: vy 360 at scale 1 gives 0.5.
			impactSize = Clamp(vy / (720f * Scale), 0.18f, 1f);
			impactX = x;
			impactY = y;
			impactAt = now;
			// A landing of 205 scaled px/s or more with bounces left rebounds: vy 800 becomes -280
			// and vx keeps 64%.
			if (bounces > 0 && vy >= 205f * Scale) {
				bounces--;
				vy *= -0.35f;
				vx *= 0.64f;
				return;
			}
			Enter(Mode.Landing, now, 0.29);
		}

		private void UpdatePerch(Point point) {
			Perch next = Perch.At(point);
			// Rescaling speeds by the ratio of the two scales keeps a throw proportionate across
			// monitors of different scale.
			float ratio = next.Scale / Scale;
			vx *= ratio;
			vy *= ratio;
			perch = next;
			x = Clamp(x, next.Left, next.Right);
			// Held and flying pets keep their height within the new bounds; all others snap to the
			// new floor.
			y = mode == Mode.Held || mode == Mode.Airborne ? Clamp(y, next.Ceiling, next.Floor) : next.Floor;
		}

		private void Render(double now) {
			Look look = Pose(now);
			float scale = Scale;
			// Rectangles are design sizes (180 by 185 for the body, 334 by 246 for effects) times
			// scale, centred on x with the feet near the bottom.
			Rectangle petRect = new Rectangle((int)Math.Round(x - 180 * scale / 2), (int)Math.Round(y - 169 * scale), (int)Math.Ceiling(180 * scale), (int)Math.Ceiling(185 * scale));
			Rectangle fxRect = new Rectangle((int)Math.Round(x - 167 * scale), (int)Math.Round(y - 226 * scale), (int)Math.Ceiling(334 * scale), (int)Math.Ceiling(246 * scale));
			effects.Render(fxRect, delegate(Graphics graphics) {
				graphics.ScaleTransform(scale, scale);
				DrawEffects(graphics, fxRect, look, now);
			});
			body.Render(petRect, delegate(Graphics graphics) {
				graphics.ScaleTransform(scale, scale);
				// The transform lets Art draw in unscaled units, so the foot point is converted
				// back by subtracting the rectangle origin and dividing by scale.
				art.DrawSprite(graphics, look.Sprite, (x - petRect.X) / scale, (y - petRect.Y) / scale - look.Lift, facing, look.Angle, look.Wide, look.Tall);
			});
		}

		private Look Pose(double now) {
			double age = now - started;
			Look look = new Look { Sprite = Sprite.Sit, Wide = 1, Tall = 1 };
			switch (mode) {
			case Mode.Patrol: {
				// At 8.8 steps per second the frames cycle StepA, Stand, StepB, Stand, and Lift
				// peaks at 1.8 on the stepping frames and is 0 on the Stand frames.
				double phase = age * 8.8;
				look.Sprite = (int)phase % 4 == 2 ? Sprite.StepB : ((int)phase % 4 == 0 ? Sprite.StepA : Sprite.Stand);
				look.Lift = 1.8f * (float)(0.5 + 0.5 * Math.Cos(phase * Math.PI));
				break;
			}
			case Mode.Held:
				look.Sprite = Sprite.Held;
				look.Angle = tilt + (float)Math.Sin(age * 8) * 1.7f;
				break;
			case Mode.Airborne:
				look.Sprite = Sprite.Fly;
				// Leans with vertical speed: vy of 330 scaled px/s gives 10 degrees, capped at -23
				// and 25.
				look.Angle = facing * Clamp(vy / (Scale * 33f), -23f, 25f);
				break;
			case Mode.Landing:
				look.Sprite = Sprite.Land;
				// Widens by 8% on touchdown, easing back over the 0.29 s landing.
				look.Wide += 0.08f * (1f - (float)(age / 0.29));
				break;
			case Mode.Dozing:
				look.Sprite = Sprite.Land;
				look.Tall -= 0.08f * (float)Math.Min(1, age / 0.29);
				break;
			case Mode.Sleep:
				look.Sprite = Sprite.Sleep;
				look.Tall += 0.036f * (float)Math.Sin(age * 2.5);
				look.Wide -= 0.013f * (float)Math.Sin(age * 2.5);
				break;
			case Mode.Feeding:
				look.Sprite = Sprite.Eat;
				look.Tall += 0.022f * (float)Math.Sin(age * 15);
				look.Angle = facing * 1.8f * (float)Math.Sin(age * 12);
				break;
			case Mode.Reacting:
				look.Sprite = ReactionSprite(copy);
				// The hop fades out within two thirds of a second.
				float fade = (float)Math.Max(0, 1.0 - age * 1.5);
				look.Lift = 9f * fade * (float)Math.Abs(Math.Sin(age * 13));
				if (copy == CopyKind.Number) look.Angle = facing * (float)Math.Sin(age * 8) * 3.3f * fade;
				if (copy == CopyKind.Code) look.Angle = facing * (float)Math.Sin(age * 3.6) * 1.5f;
				if (copy == CopyKind.LongText) look.Tall -= 0.045f * (float)Math.Min(1, age / 2.0);
				break;
			default:
				// Rest gets a slow breathing stretch.
				look.Tall += 0.009f * (float)Math.Sin(age * 3.5);
				break;
			}
			return look;
		}

		private void DrawEffects(Graphics graphics, Rectangle bounds, Look look, double now) {
			float scale = Scale;
			float cx = (x - bounds.X) / scale;
			float baseY = (y - bounds.Y) / scale;
			double age = now - started;
			float spriteHeight = art.SpriteHeight(look.Sprite) * look.Tall;
			float rise = (perch.Floor - y) / scale;
			// The shadow fades out over the first 39 units above the floor.
			if (rise < 39f) Art.DrawShadow(graphics, cx + facing * 7, baseY + rise, mode == Mode.Sleep ? 85 : 76, 1f - rise / 39f);

			if (mode == Mode.Sleep) {
				for (int i = 0; i < 3; i++) {
					// Three Zs share a 2.15 s cycle, each 0.54 s behind the last.
					float phase = (float)((age + 2.15 - i * 0.54) % 2.15 / 2.15);
					Art.DrawZ(graphics, cx + facing * (28f + 22f * phase), baseY - spriteHeight * 0.54f - phase * 52f, 6.8f + 4.3f * phase, (float)Math.Sin(phase * Math.PI));
				}
			}
			if (mode == Mode.Airborne && Math.Abs(vx) > 180f * scale) {
				float tail = cx - facing * 64;
				using (Pen pen = new Pen(Color.FromArgb(130, 219, 243, 236), 1.6f)) {
					pen.StartCap = pen.EndCap = LineCap.Round;
					graphics.DrawLine(pen, tail, baseY - 43, tail - facing * 12, baseY - 39);
					graphics.DrawLine(pen, tail + facing * 3, baseY - 32, tail - facing * 5, baseY - 28);
				}
			}
			float impact = (float)((now - impactAt) / 0.45);
			if (impact >= 0 && impact < 1) {
				// Six sparks, three per side, spread and fade over 0.45 s.
				for (int spark = -3; spark <= 3; spark++) {
					if (spark == 0) continue;
					float sx = (impactX - bounds.X) / scale + spark * (7f + impact * 9f);
					float sy = (impactY - bounds.Y) / scale - 4f - (float)Math.Sin(impact * Math.PI) * Math.Abs(spark) * 4f;
					Art.DrawSpark(graphics, sx, sy, (2.5f + impactSize * 2f) * (1f - impact), Color.FromArgb(255, 218, 159), 0.86f * (1f - impact));
				}
			}
			float heart = (float)((now - heartAt) / 0.95);
			if (heart >= 0 && heart < 1) Art.DrawHeart(graphics, cx + facing * 26, baseY - spriteHeight + 6 - heart * 35, 6f, (1f - heart) * 0.98f);
			if (mode == Mode.Feeding && age < 1.65) {
				float phase = (float)(age * 2.8 % 1);
				for (int spark = 0; spark < 3; spark++) Art.DrawSpark(graphics, cx + facing * (28f + (6 + spark * 10) * phase), baseY - 64 - spark * 6 + phase * phase * 22, 1.7f + spark * 0.52f, Color.FromArgb(255, 207, 116), 1f - phase);
			}

			Speech speech;
			double duration;
			double localAge;
			if (mode == Mode.Reacting) {
				speech = ReactionSpeech(copy);
				duration = deadline - started;
				localAge = age;
			} else if (mode == Mode.Feeding) {
				speech = Speech.Feed;
				duration = deadline - started;
				localAge = age;
			} else if (now < greetingUntil) {
				speech = Speech.Hello;
				// The greeting started at clock zero, so absolute time serves as its age.
				duration = greetingUntil;
				localAge = now;
			} else {
				return;
			}
			// The bubble fades in over 0.16 s and out over the final 0.29 s.
			float reveal = Clamp((float)Math.Min(localAge / 0.16, (duration - localAge) / 0.29), 0, 1);
			float leftBound = (perch.Screen.Left - bounds.X) / scale + 9f;
			float rightBound = (perch.Screen.Right - bounds.X) / scale - 216 - 9f;
			// Centres a 216-unit span over the pet, kept 9 units inside the screen.
			float bubbleX = Clamp(cx - 108 + facing * 22, leftBound, rightBound);
			float bubbleY = baseY - spriteHeight - look.Lift - 57f - 9f + (1f - reveal) * 6f;
			art.DrawBubble(graphics, speech, bubbleX, bubbleY, cx + facing * 19, reveal);
		}

		private static Sprite ReactionSprite(CopyKind kind) {
			switch (kind) {
			case CopyKind.Link: return Sprite.Link;
			case CopyKind.Number: return Sprite.Number;
			case CopyKind.Code: return Sprite.Code;
			// Long text and any unlisted kind share the last sprite.
			default: return Sprite.LongText;
			}
		}

		private static Speech ReactionSpeech(CopyKind kind) {
			switch (kind) {
			case CopyKind.Link: return Speech.Link;
			case CopyKind.Number: return Speech.Number;
			case CopyKind.Code: return Speech.Code;
			default: return Speech.LongText;
			}
		}

		/// <summary>
		/// If min exceeds max, min wins.
		/// </summary>
		private static float Clamp(float value, float min, float max) {
			return Math.Max(min, Math.Min(max, value));
		}

		protected override void Dispose(bool disposing) {
			// The flag makes a repeated Dispose harmless; the timer goes first so no Tick touches
			// disposed windows.
			if (disposing && !disposed) {
				disposed = true;
				timer.Dispose();
				tray.Dispose();
				clipboard.Dispose();
				host.Dispose();
				effects.Dispose();
				body.Dispose();
				art.Dispose();
			}
			base.Dispose(disposing);
		}
	}
}
