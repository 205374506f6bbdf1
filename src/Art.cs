/*
 * Draws a fox character and its small effects from GDI+ fills and strokes. Every shape is placed
 * by transforms that are saved and restored around it, so the caller's Graphics state comes back
 * unchanged. DrawSprite picks a pose and builds it from the private Tail, Legs, Oval and Head
 * helpers, and Badge and DrawSymbol add a small icon. The bubble and the tray menu reuse
 * DrawSymbol and the Rounded path. Fade scales each colour's alpha for reveals and effects, and
 * MenuRow inverts the menu layout so a pointer position maps back to the row DrawMenu drew there.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace Pip {
	/// <summary>
	/// Draws the fox, its effects, the bubble, the tray menu and the icon from plain GDI+ shapes,
	/// in unscaled units.
	/// </summary>
	internal sealed class Art : IDisposable {
		private static readonly Color Fur = Color.FromArgb(233, 122, 50);
		private static readonly Color DarkFur = Color.FromArgb(196, 88, 32);
		private static readonly Color Cream = Color.FromArgb(255, 248, 236);
		private static readonly Color Ink = Color.FromArgb(74, 50, 42);
		private static readonly Color Teal = Color.FromArgb(219, 243, 236);
		private static readonly Color DeepTeal = Color.FromArgb(58, 138, 128);
		private static readonly Color Warm = Color.FromArgb(255, 207, 116);
		/// <summary>
		/// Both arrays are indexed by the Speech value's integer, so they must keep the same order
		/// with one entry per Speech shown; an index past their end throws
		/// IndexOutOfRangeException.
		/// </summary>
		private static readonly string[] Lines = { "Hi, I'm Pip!", "Ooh, a link!", "Numbers! Let me count.", "Code? Looks clever.", "That's a lot to read...", "Yum, thank you!" };
		private static readonly Symbol[] SpeechSymbols = { Symbol.Paw, Symbol.Link, Symbol.Number, Symbol.Code, Symbol.Paper, Symbol.Biscuit };
		// The menu's rows are 44 units tall and start below the 62-unit header, so the three rows
		// end at 62 + 3 * 44 = 194, leaving an 8-unit margin of the 202.
		private const float RowTop = 62, RowHeight = 44, Margin = 8;
		/// <summary>
		/// Sized in pixel units, so the text scales with the world transform just like the shapes
		/// drawn beside it.
		/// </summary>
		private readonly Font text = new Font(FontFamily.GenericSansSerif, 13f, GraphicsUnit.Pixel);
		private readonly Font title = new Font(FontFamily.GenericSansSerif, 17f, FontStyle.Bold, GraphicsUnit.Pixel);

		internal Icon LoadIcon() {
			using (Bitmap bitmap = new Bitmap(32, 32))
			using (Graphics g = Graphics.FromImage(bitmap)) {
				g.SmoothingMode = SmoothingMode.AntiAlias;
				// The head spans about 46 x 46 units around its centre, so 0.62 fits it in 32 px.
				g.TranslateTransform(14, 19);
				g.ScaleTransform(0.62f, 0.62f);
				Head(g, 0, 0, 0, false);
				return Icon.FromHandle(bitmap.GetHicon());
			}
		}

		/// <summary>
		/// The transforms apply in the order translate, rotate, scale. So angle turns the fox about
		/// its feet, facing of -1 mirrors it, and wide and tall stretch it. Each case paints from
		/// back to front, usually tail and legs first and the head last, so later shapes cover
		/// earlier ones.
		/// </summary>
		internal void DrawSprite(Graphics g, Sprite sprite, float x, float y, int facing, float angle, float wide, float tall) {
			GraphicsState state = g.Save();
			g.TranslateTransform(x, y);
			g.RotateTransform(angle);
			g.ScaleTransform(wide * facing, tall);
			// The fox faces right with its feet at the origin; each leg runs from its top to its foot.
			switch (sprite) {
			case Sprite.Stand:
			case Sprite.StepA:
			case Sprite.StepB:
				// These are offsets added to each foot's x while the leg tops stay put. StepA and
				// StepB swing the legs opposite ways: the first foot lands at -28 in StepA and at
				// -10 in StepB.
				float[] stride = sprite == Sprite.Stand ? new float[] { 0, 0, 0, 0 }
					: sprite == Sprite.StepA ? new float[] { -10, 6, 10, -8 } : new float[] { 8, -10, -8, 8 };
				Tail(g, -26, -36, 195, 46);
				// Four numbers per leg: top x, top y, foot x, foot y.
				Legs(g, -18, -24, -18 + stride[0], 0, -10, -24, -10 + stride[1], 0, 12, -24, 12 + stride[2], 0, 20, -24, 20 + stride[3], 0);
				Oval(g, Fur, 0, -34, 60, 28, 0);
				Head(g, 30, -60, 0, false);
				break;
			case Sprite.Sit:
			case Sprite.Link:
			case Sprite.Number:
			case Sprite.Code:
			case Sprite.LongText:
				Tail(g, -16, -8, 178, 48);
				Oval(g, Fur, -8, -16, 36, 30, 0);
				Legs(g, 10, -34, 10, 0, 18, -34, 18, 0);
				Oval(g, Fur, 4, -40, 34, 54, -18);
				Oval(g, Cream, 14, -44, 14, 26, -18);
				// Only the head's tilt tells these sitting poses apart: -12 for Link, 10 for
				// Number, 14 for LongText and none otherwise.
				Head(g, 14, -76, sprite == Sprite.Link ? -12 : sprite == Sprite.Number ? 10 : sprite == Sprite.LongText ? 14 : 0, false);
				// Every sitting pose except Sit gets a badge; LongText reaches the last branch and
				// shows Paper.
				if (sprite != Sprite.Sit) Badge(g, sprite == Sprite.Link ? Symbol.Link : sprite == Sprite.Number ? Symbol.Number : sprite == Sprite.Code ? Symbol.Code : Symbol.Paper, 40, -38);
				break;
			case Sprite.Held:
				Tail(g, 0, -50, 96, 42);
				Legs(g, -8, -52, -11, -28, 8, -52, 11, -28);
				Oval(g, Fur, 0, -76, 32, 58, 0);
				Head(g, 4, -118, 8, true);
				break;
			case Sprite.Fly:
				Tail(g, -32, -42, 184, 48);
				Legs(g, 22, -38, 42, -30, 14, -38, 32, -28, -20, -38, -42, -32, -12, -38, -34, -28);
				Oval(g, Fur, 0, -42, 74, 24, 0);
				Head(g, 40, -52, 8, false);
				break;
			case Sprite.Sleep:
				Oval(g, Fur, -4, -18, 76, 34, 0);
				Head(g, 22, -20, 12, true);
				Tail(g, -34, -8, 4, 66);
				break;
			case Sprite.Eat:
				Tail(g, -26, -36, 200, 46);
				Legs(g, -18, -24, -18, 0, -10, -24, -10, 0, 12, -24, 12, 0, 20, -24, 20, 0);
				Oval(g, Fur, 0, -34, 60, 28, -8);
				// Drawn before the head so the lowered snout overlaps the biscuit.
				DrawSymbol(g, Symbol.Biscuit, 48, -6, 14, 1);
				Head(g, 34, -30, 34, false);
				break;
			case Sprite.Land:
				Tail(g, -28, -24, 200, 44);
				Legs(g, -18, -12, -22, 0, -10, -12, -12, 0, 12, -12, 16, 0, 20, -12, 24, 0);
				Oval(g, Fur, 0, -22, 64, 26, 0);
				Head(g, 30, -40, 6, false);
				break;
			}
			g.Restore(state);
		}

		/// <summary>
		/// Each value is how far the pose reaches above the feet, mostly the head's height plus its
		/// 30-unit ears. Held is 118 + 30 = 148, Stand is 60 + 30 = 90, and the sitting poses that
		/// fall to default are 76 + 30 = 106.
		/// </summary>
		internal float SpriteHeight(Sprite sprite) {
			switch (sprite) {
			case Sprite.Held: return 148;
			case Sprite.Fly: return 82;
			case Sprite.Sleep: return 50;
			case Sprite.Eat: return 90;
			case Sprite.Land: return 72;
			case Sprite.Stand:
			case Sprite.StepA:
			case Sprite.StepB: return 90;
			default: return 106;
			}
		}

		internal static void DrawShadow(Graphics g, float cx, float y, float width, float alpha) {
			// The ellipse is width across and 0.18 of that tall, centred on cx and y. For width 60
			// it spans y - 5.4 to y + 5.4.
			using (Brush brush = new SolidBrush(Fade(Color.FromArgb(90, 40, 30, 30), alpha))) g.FillEllipse(brush, cx - width / 2, y - width * 0.09f, width, width * 0.18f);
		}

		internal static void DrawZ(Graphics g, float x, float y, float size, float alpha) {
			using (Pen pen = new Pen(Fade(Color.FromArgb(120, 170, 210), alpha), size * 0.22f)) {
				pen.LineJoin = LineJoin.Round;
				float half = size / 2;
				// One polyline traces the top edge, the diagonal back to the left and the bottom
				// edge, with a stroke 22% of size thick.
				g.DrawLines(pen, new[] { new PointF(x - half, y - half), new PointF(x + half, y - half), new PointF(x - half, y + half), new PointF(x + half, y + half) });
			}
		}

		internal static void DrawSpark(Graphics g, float x, float y, float size, Color color, float alpha) {
			PointF[] star = new PointF[8];
			// Four long points and four short ones between them make a plain star.
			for (int i = 0; i < 8; i++) {
				// Points step by 45 degrees clockwise from straight up, because x uses sine and y
				// subtracts cosine; i = 2 puts a long point at (x + size, y).
				double turn = i * Math.PI / 4;
				float reach = i % 2 == 0 ? size : size * 0.35f;
				star[i] = new PointF(x + reach * (float)Math.Sin(turn), y - reach * (float)Math.Cos(turn));
			}
			using (Brush brush = new SolidBrush(Fade(color, alpha))) g.FillPolygon(brush, star);
		}

		internal static void DrawHeart(Graphics g, float x, float y, float size, float alpha) {
			using (Brush brush = new SolidBrush(Fade(Color.FromArgb(236, 82, 112), alpha))) {
				// Two circles of diameter size sit side by side above y, and the triangle below
				// them meets at the point (x, y + size).
				g.FillEllipse(brush, x - size, y - size, size, size);
				g.FillEllipse(brush, x, y - size, size, size);
				g.FillPolygon(brush, new[] { new PointF(x - size * 0.97f, y - size * 0.35f), new PointF(x + size * 0.97f, y - size * 0.35f), new PointF(x, y + size) });
			}
		}

		internal void DrawBubble(Graphics g, Speech speech, float x, float y, float tailX, float reveal) {
			// The tail's base stays at least 18 units inside the 216-wide box. For x = 100 and
			// tailX = 50, tip clamps to 118 while the tail's point still reaches 50.
			float tip = Math.Max(x + 18, Math.Min(x + 198, tailX));
			using (GraphicsPath path = Rounded(x, y, 216, 57, 14))
			using (Brush fill = new SolidBrush(Fade(Cream, reveal)))
			using (Pen line = new Pen(Fade(DeepTeal, reveal), 1.5f))
			using (Brush ink = new SolidBrush(Fade(Ink, reveal))) {
				PointF[] tail = { new PointF(tip - 8, y + 55), new PointF(tailX, y + 65), new PointF(tip + 8, y + 55) };
				g.FillPolygon(fill, tail);
				g.DrawLines(line, tail);
				g.FillPath(fill, path);
				g.DrawPath(line, path);
				// Painted after the outline, this covers the box's bottom edge between the tail's
				// two sides, so tail and box read as one shape.
				g.FillPolygon(fill, new[] { new PointF(tip - 7, y + 55), new PointF(tip + 7, y + 55), new PointF(tip, y + 61) });
				DrawSymbol(g, SpeechSymbols[(int)speech], x + 26, y + 28.5f, 24, reveal);
				g.DrawString(Lines[(int)speech], text, ink, new RectangleF(x + 46, y, 164, 57), new StringFormat { LineAlignment = StringAlignment.Center });
			}
		}

		internal void DrawMenu(Graphics g, int highlighted, bool asleep) {
			// The 0.75 inset is half the 1.5 pen, so the stroke fills exactly 231 x 202 units:
			// 0.75 + 229.5 + 0.75 = 231.
			using (GraphicsPath panel = Rounded(0.75f, 0.75f, 229.5f, 200.5f, 12))
			using (Brush fill = new SolidBrush(Cream))
			using (Brush mark = new SolidBrush(Teal))
			using (Pen line = new Pen(DeepTeal, 1.5f))
			using (Brush ink = new SolidBrush(Ink))
			using (StringFormat middle = new StringFormat { LineAlignment = StringAlignment.Center }) {
				g.FillPath(fill, panel);
				g.DrawPath(line, panel);
				DrawSymbol(g, Symbol.Paw, 30, 33, 24, 1);
				g.DrawString("Pip", title, ink, new RectangleF(52, 10, 160, 46), middle);
				g.DrawLine(line, 16, RowTop - 4, 215, RowTop - 4);
				// The middle row offers Wake with a sun while asleep, and Sleep with a moon
				// otherwise.
				Symbol[] symbols = { Symbol.Biscuit, asleep ? Symbol.Sun : Symbol.Moon, Symbol.Power };
				string[] labels = { "Feed", asleep ? "Wake" : "Sleep", "Exit" };
				for (int row = 0; row < 3; row++) {
					float top = RowTop + row * RowHeight;
					// A highlighted of -1 or any value outside 0 to 2 marks no row. The band runs
					// from x 8 across 231 - 16 = 215 units, with 2 units of gap above and below
					// inside the row.
					if (row == highlighted) using (GraphicsPath band = Rounded(Margin, top + 2, 231 - 2 * Margin, RowHeight - 4, 8)) g.FillPath(mark, band);
					DrawSymbol(g, symbols[row], 32, top + RowHeight / 2, 20, 1);
					g.DrawString(labels[row], text, ink, new RectangleF(54, top, 160, RowHeight), middle);
				}
			}
		}

		internal static int MenuRow(float x, float y) {
			// This keeps the same side margins as the highlight band and rejects anything in the
			// header above y 62.
			if (x < Margin || x >= 231 - Margin || y < RowTop) return -1;
			// y is at least 62 here, so truncation floors. For y 150: (150 - 62) / 44 = 2.0,
			// giving row 2; y 194 gives 3, which falls outside the rows.
			int row = (int)((y - RowTop) / RowHeight);
			return row < 3 ? row : -1;
		}

		public void Dispose() {
			text.Dispose();
			title.Dispose();
		}

		private static Color Fade(Color color, float alpha) {
			// This multiplies the colour's own alpha by alpha clamped to 0..1. A colour with alpha
			// 90 at 0.5 becomes 45, and alpha values above 1 keep the colour as it is.
			return Color.FromArgb((int)(color.A * Math.Max(0, Math.Min(1, alpha))), color);
		}

		/// <summary>
		/// Four quarter arcs go clockwise from the top-left corner, and the figure joins each arc
		/// to the next with a straight edge. The caller owns and disposes the returned path.
		/// </summary>
		private static GraphicsPath Rounded(float x, float y, float width, float height, float radius) {
			GraphicsPath path = new GraphicsPath();
			float d = radius * 2;
			path.AddArc(x, y, d, d, 180, 90);
			path.AddArc(x + width - d, y, d, d, 270, 90);
			path.AddArc(x + width - d, y + height - d, d, d, 0, 90);
			path.AddArc(x, y + height - d, d, d, 90, 90);
			path.CloseFigure();
			return path;
		}

		/// <summary>
		/// The transform turns the ellipse about its own centre rather than about the origin.
		/// </summary>
		private static void Oval(Graphics g, Color color, float cx, float cy, float width, float height, float angle) {
			GraphicsState state = g.Save();
			g.TranslateTransform(cx, cy);
			g.RotateTransform(angle);
			using (Brush brush = new SolidBrush(color)) g.FillEllipse(brush, -width / 2, -height / 2, width, height);
			g.Restore(state);
		}

		/// <summary>
		/// The tail runs from its base along angle. The cream tip is centred at 0.86 of length and
		/// is 0.3 of it wide, so for length 46 it spans 32.7 to 46.5, just past the fur's end.
		/// </summary>
		private static void Tail(Graphics g, float x, float y, float angle, float length) {
			GraphicsState state = g.Save();
			g.TranslateTransform(x, y);
			g.RotateTransform(angle);
			Oval(g, Fur, length / 2, 0, length, 19, 0);
			Oval(g, Cream, length * 0.86f, 0, length * 0.3f, 13, 0);
			g.Restore(state);
		}

		/// <summary>
		/// The ends are read in groups of four; a count that isn't a multiple of four throws
		/// IndexOutOfRangeException at the last group.
		/// </summary>
		private static void Legs(Graphics g, params float[] ends) {
			using (Pen pen = new Pen(Ink, 7)) {
				pen.StartCap = pen.EndCap = LineCap.Round;
				for (int i = 0; i < ends.Length; i += 4) g.DrawLine(pen, ends[i], ends[i + 1], ends[i + 2], ends[i + 3]);
			}
		}

		/// <summary>
		/// The origin is the face's centre, with the fox looking right. The ears come first so the
		/// face covers their bases, and closed draws a lid arc in place of the open eye.
		/// </summary>
		private static void Head(Graphics g, float x, float y, float angle, bool closed) {
			GraphicsState state = g.Save();
			g.TranslateTransform(x, y);
			g.RotateTransform(angle);
			using (Brush fur = new SolidBrush(Fur))
			using (Brush dark = new SolidBrush(DarkFur))
			using (Brush cream = new SolidBrush(Cream))
			using (Brush ink = new SolidBrush(Ink))
			using (Pen lid = new Pen(Ink, 1.8f)) {
				g.FillPolygon(fur, new[] { new PointF(-15, -6), new PointF(-10, -30), new PointF(0, -12) });
				g.FillPolygon(fur, new[] { new PointF(-2, -12), new PointF(9, -30), new PointF(13, -6) });
				g.FillPolygon(dark, new[] { new PointF(-11, -10), new PointF(-9.5f, -23), new PointF(-4, -12) });
				g.FillPolygon(dark, new[] { new PointF(3, -12), new PointF(8.5f, -23), new PointF(9, -9) });
				g.FillEllipse(fur, -17, -15, 34, 30);
				g.FillEllipse(cream, -3, -1, 22, 15);
				g.FillPolygon(cream, new[] { new PointF(8, -4), new PointF(27, 3), new PointF(8, 10) });
				g.FillEllipse(ink, 22.5f, 0, 6, 5);
				if (closed) g.DrawArc(lid, 3, -8, 7, 5, 0, 180);
				else g.FillEllipse(ink, 4, -8, 5, 6.5f);
			}
			g.Restore(state);
		}

		private static void Badge(Graphics g, Symbol symbol, float x, float y) {
			// A cream disc of radius 15 sits behind the 20-unit symbol, so the symbol reads
			// against the fur.
			using (Brush back = new SolidBrush(Cream)) g.FillEllipse(back, x - 15, y - 15, 30, 30);
			DrawSymbol(g, symbol, x, y, 20, 1);
		}

		private static void DrawSymbol(Graphics g, Symbol symbol, float x, float y, float size, float alpha) {
			GraphicsState state = g.Save();
			g.TranslateTransform(x, y);
			// Each symbol is drawn in a 20-unit box centred on the point.
			g.ScaleTransform(size / 20, size / 20);
			using (Pen pen = new Pen(Fade(DeepTeal, alpha), 2.4f))
			using (Brush ink = new SolidBrush(Fade(Ink, alpha)))
			using (Brush warm = new SolidBrush(Fade(Warm, alpha)))
			using (Brush paper = new SolidBrush(Fade(Color.White, alpha))) {
				pen.StartCap = pen.EndCap = LineCap.Round;
				switch (symbol) {
				case Symbol.Paw:
					g.FillEllipse(ink, -6, -1, 12, 10);
					// The outer toes, where |toe| > 5, sit lower at -8 than the inner pair at -11.
					foreach (float toe in new float[] { -8, -3, 3, 8 }) g.FillEllipse(ink, toe - 2.6f, Math.Abs(toe) > 5 ? -8 : -11, 5.2f, 5.6f);
					break;
				case Symbol.Link:
					g.RotateTransform(-35);
					g.DrawEllipse(pen, -10, -4, 12, 8);
					g.DrawEllipse(pen, -2, -4, 12, 8);
					break;
				case Symbol.Number:
					g.DrawLine(pen, -3, -9, -6, 9);
					g.DrawLine(pen, 5, -9, 2, 9);
					g.DrawLine(pen, -9, -3, 9, -3);
					g.DrawLine(pen, -9, 3, 9, 3);
					break;
				case Symbol.Code:
					g.DrawLines(pen, new[] { new PointF(-4, -6), new PointF(-10, 0), new PointF(-4, 6) });
					g.DrawLines(pen, new[] { new PointF(4, -6), new PointF(10, 0), new PointF(4, 6) });
					g.DrawLine(pen, 2, -8, -2, 8);
					break;
				case Symbol.Paper:
					g.FillRectangle(paper, -7, -9, 14, 18);
					g.DrawRectangle(pen, -7, -9, 14, 18);
					for (int line = -4; line <= 4; line += 4) g.DrawLine(pen, -3, line, 3, line);
					break;
				case Symbol.Biscuit:
					g.FillEllipse(warm, -9, -9, 18, 18);
					// The dots land at (-4, 2.4), (0, 0) and (4, -2.4), a diagonal from lower left
					// to upper right; the -1.2 offsets centre each 2.4-unit dot.
					foreach (float dot in new float[] { -4, 0, 4 }) g.FillEllipse(ink, dot - 1.2f, dot * (dot == 0 ? 1 : -0.6f) - 1.2f, 2.4f, 2.4f);
					break;
				case Symbol.Moon:
					// Start from the disc's bounding square, cut out the offset bite circle, then
					// intersect with the disc to leave only the crescent.
					using (Region crescent = new Region(new RectangleF(-9, -9, 18, 18))) {
						using (GraphicsPath bite = new GraphicsPath()) {
							bite.AddEllipse(-3, -13, 17, 17);
							crescent.Exclude(bite);
						}
						using (GraphicsPath moon = new GraphicsPath()) {
							moon.AddEllipse(-9, -9, 18, 18);
							crescent.Intersect(moon);
						}
						g.FillRegion(warm, crescent);
					}
					break;
				case Symbol.Sun:
					g.FillEllipse(warm, -5, -5, 10, 10);
					for (int ray = 0; ray < 8; ray++) {
						// Each ray is drawn pointing straight up and the transform turns 45
						// degrees after it, 8 x 45 = 360. The Restore below undoes this rotation.
						g.DrawLine(pen, 0, -7.5f, 0, -10);
						g.RotateTransform(45);
					}
					break;
				case Symbol.Power:
					// The arc starts at -50 degrees and sweeps 280, ending at 230. That leaves an
					// 80-degree gap centred on 270, which points straight up in GDI+'s downward y,
					// for the stem to pass through.
					g.DrawArc(pen, -8, -7, 16, 16, -50, 280);
					g.DrawLine(pen, 0, -10, 0, -1);
					break;
				}
			}
			g.Restore(state);
		}
	}
}
