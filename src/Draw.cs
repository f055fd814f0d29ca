/*
 * Paints themed ribbon and window chrome with GDI+ and hosts undocked tool windows in a floating
 * form. Draw is a static helper: its static constructor builds the caption string format, calls
 * ThemeChange to build the theme-dependent disabled-image color matrix and cached arrow bitmaps,
 * and reruns ThemeChange whenever the environment's theme changes. The other Draw methods build
 * gradient brushes from ThemeColors blends and paint highlights, images, captions and arrows onto
 * a Graphics supplied by the caller. FloatingToolWindow handles caption mouse messages itself so
 * that dragging its title bar starts a DragOperation back into the dock area, and it hides or
 * closes its hosted tool window instead of letting the form close.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using ABB.Robotics.RobotStudio.Environment;

namespace ValleTia.StudioAppFramework
{
	/// <summary>
	/// Shared state lives in static fields, so every caller sees the bitmaps and image attributes
	/// from the most recent ThemeChange.
	/// </summary>
	public class Draw
	{
		/// <summary>
		/// No-wrap, vertically centred format with ellipsis trimming, used by DrawWindowCaption so
		/// long captions end in "..." instead of wrapping.
		/// </summary>
		private static StringFormat _captionStringFormat;

		/// <summary>
		/// Color matrix used for every disabled image: grey conversion plus a tint taken from the
		/// ribbon tab background.
		/// </summary>
		private static ImageAttributes _disabledImageAttribs;

		private static Bitmap _menuArrowBitmap;
		private static Bitmap _ribbonGroupButtonEnabledBitmap;
		private static Bitmap _ribbonGroupButtonDisabledBitmap;

		/// <summary>
		/// Builds the theme-dependent resources before any drawing method can run, then subscribes
		/// so later theme switches rebuild them.
		/// </summary>
		static Draw()
		{
			_captionStringFormat = new StringFormat(StringFormatFlags.NoWrap);
			_captionStringFormat.LineAlignment = StringAlignment.Center;
			_captionStringFormat.Trimming = StringTrimming.EllipsisCharacter;

			ThemeChange();

			UIEnvironment.VisualStyle.ThemeChanged += new EventHandler(VisualStyle_ThemeChanged);
		}

		private static void VisualStyle_ThemeChanged(object sender, EventArgs e)
		{
			ThemeChange();
		}

		/// <summary>
		/// Rebuilds all theme-dependent cached resources; it runs once at type initialisation and
		/// again on each theme change event.
		/// </summary>
		internal static void ThemeChange()
		{
			float[][] disabledColorMatrixElements = new float[5][];
			float RR = 0.2125f;
			float RG = 0.2577f;
			float RB = 0.0361f;

			float RD = 0.38f;
			float RDA = 0.5f;

			// DRH works out to (0.38 - 0.7) * 0.5 + 0.7 = 0.54, the weight given to the tint added
			// to every disabled pixel.
			float DRH = (RD - 0.7f) * RDA + 0.7f;

			Color RGC = ThemeColors.RibbonTabBackgroundBlend[1];
			float RGC_Brightness = RGC.GetBrightness();
			// RGCMr/g/b below are the background color's channels scaled by the inverse of its
			// brightness, so the tint keeps that color's hue.
			float RGC_FB = 1/RGC_Brightness;

			float RGCMr = RGC_FB * RGC.R / 255.0f;
			float RGCMg = RGC_FB * RGC.G / 255.0f;
			float RGCMb = RGC_FB * RGC.B / 255.0f;
			// GDI+ multiplies the row vector [R G B A 1] by this matrix; rows 0 to 2 give all
			// three output channels the same weighted sum of the input channels at half strength,
			// which turns the image grey.
			disabledColorMatrixElements[0] = new float[] { RR * RDA, RR * RDA, RR * RDA, 0.0f, 0.0f };
			disabledColorMatrixElements[1] = new float[] { RG * RDA, RG * RDA, RG * RDA, 0.0f, 0.0f };
			disabledColorMatrixElements[2] = new float[] { RB * RDA, RB * RDA, RB * RDA, 0.0f, 0.0f };
			// Row 3 passes alpha through unchanged, so transparent parts of disabled images stay
			// transparent.
			disabledColorMatrixElements[3] = new float[] { 0.0f, 0.0f, 0.0f, 1.0f, 0.0f };

			// ribbon group text needs to be darker for normal text
			disabledColorMatrixElements[4] = new float[] { DRH * RGCMr, DRH * RGCMg,
				DRH * RGCMb, 0.0f, 1.0f };
						
			_disabledImageAttribs = new ImageAttributes();
			_disabledImageAttribs.ClearColorKey();
			_disabledImageAttribs.SetColorMatrix(
				new ColorMatrix(disabledColorMatrixElements));

			// 7x9 menu arrow: a bar on row 0 and a narrowing triangle from row 4 down in the text
			// color, then a semi-transparent white highlight one pixel below the bar and along the
			// triangle's edges.
			_menuArrowBitmap = new Bitmap(7, 9, PixelFormat.Format32bppArgb);

			Graphics g = Graphics.FromImage(_menuArrowBitmap);
			Pen p = new Pen(ThemeColors.TextColor);

			g.DrawLine(p, 0, 0, 6, 0);
			g.DrawLine(p, 0, 4, 6, 4);
			g.DrawLine(p, 1, 5, 5, 5);
			g.DrawLine(p, 2, 6, 4, 6);
			g.DrawLine(p, 3, 6, 3, 7);
			p.Dispose();

			p = new Pen(Color.FromArgb(160, 255, 255, 255));
			g.DrawLine(p, 0, 1, 6, 1);
			g.DrawLine(p, 0, 5, 3, 8);
			g.DrawLine(p, 6, 5, 3, 8);
			p.Dispose();

			g.Dispose();

			// Both ribbon group button bitmaps are drawn at 8x8 and scaled to
			// Metrics.TinyImageSize by DrawRibbonGroupButton.
			const int ImgSize = 8;

			_ribbonGroupButtonEnabledBitmap = new Bitmap(ImgSize, ImgSize, PixelFormat.Format32bppArgb);
			using (g = Graphics.FromImage(_ribbonGroupButtonEnabledBitmap))
			{
				// The shadow strokes are drawn first, offset one pixel right and down from the
				// arrow strokes drawn over them afterwards.
				Pen pen = ThemeColors.RibbonArrowShadowPen;

				g.DrawLine(pen, 1, 1, ImgSize - 3, 1);
				g.DrawLine(pen, 1, 1, 1, ImgSize - 3);

				g.DrawLine(pen, ImgSize - 4, ImgSize - 5, ImgSize - 4, ImgSize - 4);
				g.DrawLine(pen, ImgSize - 4, ImgSize - 1, ImgSize - 1, ImgSize - 1);
				g.DrawLine(pen, ImgSize - 1, ImgSize - 5, ImgSize - 1, ImgSize - 1);

				pen = ThemeColors.RibbonArrowPen;
				g.DrawLine(pen, 0, 0, ImgSize - 3, 0);
				g.DrawLine(pen, 0, 0, 0, ImgSize - 3);

				g.DrawLine(pen, ImgSize - 5, ImgSize - 5, ImgSize - 2, ImgSize - 2);
				g.DrawLine(pen, ImgSize - 5, ImgSize - 2, ImgSize - 2, ImgSize - 2);
				g.DrawLine(pen, ImgSize - 2, ImgSize - 5, ImgSize - 2, ImgSize - 2);

				g.DrawLine(pen, ImgSize - 4, ImgSize - 3, ImgSize - 3, ImgSize - 4);
			}

			// same for disabled
			_ribbonGroupButtonDisabledBitmap = new Bitmap(ImgSize, ImgSize, PixelFormat.Format32bppArgb);
			// The disabled bitmap repeats the enabled arrow strokes with the disabled pen and
			// without the shadow pass.
			using (g = Graphics.FromImage(_ribbonGroupButtonDisabledBitmap))
			{
				Pen pen = ThemeColors.RibbonArrowDisabledPen;

				g.DrawLine(pen, 0, 0, ImgSize - 3, 0);
				g.DrawLine(pen, 0, 0, 0, ImgSize - 3);

				g.DrawLine(pen, ImgSize - 5, ImgSize - 5, ImgSize - 2, ImgSize - 2);
				g.DrawLine(pen, ImgSize - 5, ImgSize - 2, ImgSize - 2, ImgSize - 2);
				g.DrawLine(pen, ImgSize - 2, ImgSize - 5, ImgSize - 2, ImgSize - 2);

				g.DrawLine(pen, ImgSize - 4, ImgSize - 3, ImgSize - 3, ImgSize - 4);
			}
		}
		
		public static Bitmap MenuArrowBitmap
		{
			get { return _menuArrowBitmap; }
		}
		
		#region drawing utility functions
        /// <summary>
        /// The caller owns and must dispose the returned brush. Positions must have the same length
        /// as colors, start at 0.0 and end at 1.0, as ColorBlend requires.
        /// </summary>
        public static Brush GetGradientBrush(Rectangle rect, Color[] colors, 
			bool vertical, params float[] positions)
		{
			// LinearGradientBrush rejects a zero-size rectangle, so empty areas get a solid brush
			// of the first color.
			if(rect.Width <= 0 || rect.Height <= 0)
			{
				return new SolidBrush(colors[0]);
			}

			ColorBlend mycolors = new ColorBlend();
			mycolors.Positions = positions;
			mycolors.Colors = colors;

			// The black start and end colors are placeholders; InterpolationColors replaces them
			// with the full blend.
			LinearGradientBrush gb = new LinearGradientBrush(rect, Color.Black,
				Color.Black, (vertical ? LinearGradientMode.Vertical :
				LinearGradientMode.Horizontal));

			gb.InterpolationColors = mycolors;
			return gb;
		}
        public static Brush GetGradientBrush(Point p1, Point p2, Color[] colors,
			params float[] positions)
		{
			// Identical points give no gradient direction, so a solid first-color brush is
			// returned instead.
			if(p1 == p2)
			{
				return new SolidBrush(colors[0]);
			}

			ColorBlend mycolors = new ColorBlend();
			mycolors.Positions = positions;
			mycolors.Colors = colors;

			LinearGradientBrush gb = new LinearGradientBrush(p1, p2, Color.Black,
				Color.Black);

			gb.InterpolationColors = mycolors;
			return gb;
		}

        /// <summary>
        /// Vertical by default, which is the direction all the highlight code in this class relies
        /// on.
        /// </summary>
        public static Brush GetGradientBrush(Rectangle rect, Color[] colors,
				params float[] positions)
		{
			return GetGradientBrush(rect, colors, true, positions);
		}

        public static PathGradientBrush GetRadialBrush(Rectangle rect, Color innerColor,
			Color outerColor)
		{
			// note:  don't dispose this brush!
			GraphicsPath path = new GraphicsPath();

			// Rectangle is a struct, so growing it by one pixel on every side affects only this
			// ellipse, not the caller's value.
			rect.Inflate(1, 1);
			path.AddEllipse(rect);

			PathGradientBrush radialGrad = new PathGradientBrush(path);
			radialGrad.CenterColor = innerColor;
			radialGrad.SurroundColors = new Color[] { outerColor };

			return radialGrad;
		}

        public static GraphicsPath GetRectPath(Rectangle baseRect)
		{
			GraphicsPath path = new GraphicsPath();
			path.AddRectangle(baseRect);
			return path;
		}
		#endregion

		/// <summary>
		/// Does nothing when all four states are false. Otherwise fills the rectangle with the
		/// state brush, then outlines it in a border color chosen by priority: active popup, then
		/// pressed, then checked, then plain tracking.
		/// </summary>
		public static void DrawControlHighlight(Graphics g, Rectangle hlRect,
			bool isTracked, bool isChecked, bool isPressed, bool isActivePopup)
		{
			if(isTracked | isChecked | isPressed | isActivePopup)
			{
				GraphicsPath p = GetRectPath(hlRect);

				using (Brush b = GetControlHighlightBrush(hlRect, isTracked, isChecked,
					isPressed, isActivePopup))
				{
					g.FillPath(b, p);
				}

				Color c;
				if(isActivePopup)
				{
					c = Color.FromArgb(142, 129, 101);
				}
				else if(isPressed)
				{
					c = Color.FromArgb(194, 134, 54);
				}
				else if(isPressed | isChecked)
				{
					c = Color.FromArgb(194, 148, 60);
				}
				else
				{
					c = Color.FromArgb(244, 208, 83);
				}

				using (Pen pen = new Pen(c))
				{
					g.DrawPath(pen, p);
				}
				p.Dispose();
			}
		}

		/// <summary>
		/// Paints a split button as two halves so the main part and its arrow part can show
		/// different states. Large items split top and bottom; every other item type splits left
		/// and right, but only RibbonItemType.Small is then painted.
		/// </summary>
		internal static void DrawSplitControlHighlight(Graphics g, Rectangle hlRect,
			RibbonItemType itemType, bool isPressed, bool isActivePopup,
			bool onArrow)
		{
			GraphicsPath p = GetRectPath(hlRect);
			Rectangle upperRect = hlRect, lowerRect = hlRect;

			Color[] popupColors =
			{
				Color.FromArgb(255, 254, 242), Color.FromArgb(255, 247, 216),
				Color.FromArgb(255, 241, 192), Color.FromArgb(255, 239, 191)
			};

			Color[] pressedColors =
			{
				Color.FromArgb(221, 207, 155), Color.FromArgb(192, 167, 118),
				Color.FromArgb(209, 202, 173)
			};

			if(itemType == RibbonItemType.Large)
			{
				#region RibbonItemType.Large
				// Example: with a LargeImageSize of 32 the upper part is 36 pixels tall and the
				// lower part takes the rest of hlRect.
				int topPortionHeight = 4 + Metrics.LargeImageSize;
				upperRect.Height = topPortionHeight;
				lowerRect.Y += topPortionHeight;
				lowerRect.Height -= topPortionHeight;

				// Both halves shrink by one pixel on each side so their fills sit inside the outer
				// border path p.
				upperRect.Inflate(-1, -1);
				lowerRect.Inflate(-1, -1);

				if(isActivePopup)
				{
					// The repeated 0.67 stop makes a hard color step two thirds of the way down
					// instead of a smooth blend, giving the glossy split look.
					Brush b = GetGradientBrush(upperRect, popupColors, new
						float[] { 0.0f,
						0.67f, 0.67f, 1.0f });
					g.FillRectangle(b, upperRect);

					Color[] lowerColors =
					{
						Color.FromArgb(251, 188, 93), Color.FromArgb(253, 236, 166)
					};

					b = GetGradientBrush(lowerRect, lowerColors, new float[]
						{0.0f,
						1.0f });
					g.FillRectangle(b, lowerRect);

					Color[] pressedBorderColors = 
					{
						Color.FromArgb(221, 207, 155), 
						Color.FromArgb(195, 189, 174)
					};

					b = GetGradientBrush(hlRect, pressedBorderColors, new float[] { 0.0f, 1.0f });
					g.DrawPath(new Pen(b), p);
					g.DrawRectangle(new Pen(Color.FromArgb(254, 208, 62)), lowerRect);
					
					g.DrawLine(new Pen(Color.FromArgb(255, 243, 210)), 
						lowerRect.X, lowerRect.Y,  lowerRect.Right, lowerRect.Y);

					g.DrawLine(new Pen(Color.FromArgb(215, 194, 123)), upperRect.Left, upperRect.Bottom + 1, upperRect.Right, upperRect.Bottom + 1);
				}
				else if(isPressed)
				{
					// When pressed, the whole area is filled first, then the lower part is
					// repainted lighter so only the upper part looks pushed in.
					Brush b = GetControlHighlightBrush(hlRect, false, false, 
						true, false);

					g.FillRectangle(b, hlRect);

					b = new LinearGradientBrush(lowerRect,
						Color.FromArgb(255, 240, 194), Color.FromArgb(255, 247, 220), 
						LinearGradientMode.Vertical);
					g.FillRectangle(b, lowerRect);
					
					b = GetGradientBrush(hlRect, pressedColors, new float[] { 0.0f,
						0.6f, 1.0f });

					g.DrawPath(new Pen(b), p);

					Pen upperBorderPen = new Pen(Color.FromArgb(139, 118, 84));

					// Dark lines along the top and both sides of the upper part draw its pressed
					// border.
					g.DrawLine(upperBorderPen, upperRect.X, upperRect.Y - 1,
						upperRect.Right - 1, upperRect.Y - 1);

					g.DrawLine(upperBorderPen, upperRect.X - 1, upperRect.Y,
						upperRect.X - 1, upperRect.Bottom + 2);

					g.DrawLine(upperBorderPen, upperRect.Right + 1, upperRect.Y,
						upperRect.Right + 1, upperRect.Bottom + 2);

					g.DrawLine(new Pen(Color.FromArgb(158, 125, 80)), upperRect.Left, upperRect.Bottom + 1, upperRect.Right, upperRect.Bottom + 1);
				}
				else
				{
					Brush b;

					// onArrow decides which half gets the bright popup-style fill: the upper part
					// is always glossy, but the lower part gets the stronger yellow only when
					// hovering the arrow.
					if(onArrow)
					{
						b = GetGradientBrush(upperRect, popupColors, new float[] { 0.0f,
						0.67f, 0.67f, 1.0f });
						g.FillRectangle(b, upperRect);

						b = new LinearGradientBrush(lowerRect,
						Color.FromArgb(255, 213, 77), Color.FromArgb(255, 230, 148), 
						LinearGradientMode.Vertical);

						g.FillRectangle(b, lowerRect);

						g.DrawRectangle(new Pen(Color.FromArgb(255, 243, 175)), 
							lowerRect);
					}
					else
					{
						Color[] colors =
						{
							Color.FromArgb(255, 252, 218), Color.FromArgb(255, 231, 147), 
							Color.FromArgb(255, 215, 80), Color.FromArgb(255, 211, 73)
						};

						b = GetGradientBrush(upperRect, colors, new float[] { 0.0f,
						0.67f, 0.67f, 1.0f });
						g.FillRectangle(b, upperRect);

						b = new LinearGradientBrush(lowerRect,
						Color.FromArgb(255, 240, 194), Color.FromArgb(255, 247, 220), 
						LinearGradientMode.Vertical);
						g.FillRectangle(b, lowerRect);

						// the glossy layer extends to the bottom border of the upper rect 
						upperRect.Height += 1;
						g.DrawRectangle(new Pen(Color.FromArgb(255, 243, 175)), 
							upperRect);
					}

					// In the non-arrow path upperRect has just grown by one pixel, so this divider
					// lands one row lower than in the arrow path.
					g.DrawLine(new Pen(Color.FromArgb(215, 194, 123)), upperRect.Left, upperRect.Bottom + 1, upperRect.Right, upperRect.Bottom + 1);

					b = GetGradientBrush(hlRect, pressedColors, new float[] { 0.0f,
						0.6f, 1.0f });
					g.DrawPath(new Pen(b), p);
				}

				#endregion
			}
			else
			{
				#region RibbonItemType Small
				// Example: hlRect 60 wide with SplitButtonWidth 12 gives a 48-pixel left part at X
				// and a 12-pixel right part at X + 48, each shrunk by one pixel after this.
				int rightPortionWidth = hlRect.Width -
					Metrics.SplitButtonWidth;
				upperRect.Width = rightPortionWidth;
				lowerRect.X += rightPortionWidth;
				lowerRect.Width -= rightPortionWidth;

				upperRect.Inflate(-1, -1);
				lowerRect.Inflate(-1, -1);

				if(itemType == RibbonItemType.Small)
				{
					if(isActivePopup)
					{
						Brush b = GetGradientBrush(upperRect, popupColors, new float[] { 0.0f,
							0.5f, 0.5f, 1.0f });
						g.FillRectangle(b, upperRect);

						Color[] popupShades = 
						{
							Color.FromArgb(239, 218, 193), Color.FromArgb(253, 210, 144), 
							Color.FromArgb(253, 180, 66), Color.FromArgb(253, 229, 136)
						};

						b = GetGradientBrush(lowerRect, 
							popupShades, new float[] { 0f, 0.5f, 0.5f, 1f });
						g.FillRectangle(b, lowerRect);

						// Vertical divider just right of the left part, separating it from the
						// arrow part.
						g.DrawLine(new Pen(Color.FromArgb(215, 194, 123)),
							upperRect.Right + 1, upperRect.Top,
							upperRect.Right + 1, upperRect.Bottom);

						g.DrawPath(new Pen(Color.FromArgb(206, 186, 135)), p);
					}
					else if(isPressed)
					{
						Brush b = GetControlHighlightBrush(upperRect, false, false, 
							true, false);

						g.FillRectangle(b, upperRect);

						b = GetGradientBrush(lowerRect, popupColors, new float[] { 0.0f,
							0.5f, 0.5f, 1.0f });

						g.FillRectangle(b, lowerRect);

						g.DrawPath(new Pen(Color.FromArgb(181, 157, 117)),
							GetRectPath(hlRect));
					}
					else
					{
						Brush b;

						// Hovering the arrow swaps the two fills, so the half under the mouse gets
						// the tracked blend and the other half the lighter popup blend.
						if(onArrow)
						{
							b = GetGradientBrush(upperRect, popupColors, new float[] { 0.0f,
							0.5f, 0.5f, 1.0f });

							g.FillRectangle(b, upperRect);

							b = GetGradientBrush(lowerRect, 
								ThemeColors.ControlTrackedBackgroundBlend, new float[] 
								{ 0f, 0.25f, 0.5f, 0.75f, 1f });

							g.FillRectangle(b, lowerRect);
						}
						else
						{
							b = GetGradientBrush(upperRect, 
								ThemeColors.ControlTrackedBackgroundBlend, new float[] 
								{ 0f, 0.25f, 0.5f, 0.75f, 1f });


							g.FillRectangle(b, upperRect);

							b = GetGradientBrush(lowerRect, 
								popupColors, new float[] { 0.0f,
								0.5f, 0.5f, 1.0f });
							g.FillRectangle(b, lowerRect);
						}
						
						// draw that glossy white overlay
						hlRect.Inflate(-1, -1);
						GraphicsPath glossyPath = GetRectPath(hlRect);
						g.DrawPath(new Pen(Color.FromArgb(120, Color.White)), 
							glossyPath);

						g.DrawLine(new Pen(Color.FromArgb(215, 194, 123)),
							upperRect.Right + 1, upperRect.Top,
							upperRect.Right + 1, upperRect.Bottom);

						g.DrawPath(new Pen(Color.FromArgb(206, 186, 135)), p);
					}
				}
				#endregion
			}
		}

		/// <summary>
		/// Pressed, tracked and checked return directly with fixed blend positions; only the
		/// active-popup case falls through to the two-stop layout at the end. Calling it with all
		/// states false throws.
		/// </summary>
		public static Brush GetControlHighlightBrush(Rectangle hlRect, bool isTracked,
			bool isChecked, bool isPressed, bool isActivePopup)
		{
			Color[] colors = null;

			if(isActivePopup)
			{
				colors = ThemeColors.ControlActivePopupBackgroundBlend;
			}
			else if(isPressed)
			{
				// Four positions, so ControlPressedBackgroundBlend needs exactly four colors.
				return GetGradientBrush(hlRect, ThemeColors.ControlPressedBackgroundBlend,
					new float[] { 0.0f, 0.15f, 0.85f, 1.0f });
			}
			else if(isTracked)
			{
				if(isChecked == true)
				{
					colors = ThemeColors.ControlTrackedCheckedBackgroundBlend;
				}
				else
				{
					colors = ThemeColors.ControlTrackedBackgroundBlend;
				}
				// Five positions, so the tracked and checked blends need exactly five colors.
				return GetGradientBrush(hlRect, colors, new float[] { 0.0f,
					0.25f,0.5f, 0.75f, 1.0f });
			}
			else if(isChecked)
			{
				colors = ThemeColors.ControlCheckedBackgroundBlend;

				return GetGradientBrush(hlRect, colors, new float[] { 0.0f,
					0.25f,0.5f, 0.75f, 1.0f });
			}
			else
			{
				throw new System.Exception();
			}

			// adjust blend positions for half height tools
			float p = 0.38f;
			// Example: a 22-pixel-high rectangle moves the hard step from 38% to 47% of the
			// height.
			if(hlRect.Height < 30)
			{
				p = 0.47f;
			}

			return GetGradientBrush(hlRect, colors,
				new float[] { 0.0f, p ,p, 1.0f });
		}

		/// <summary>
		/// Centres an image of the given size inside rect and scales the whole source image to that
		/// size. Example: rect 40 wide and size 32 gives a left offset of (40 - 32) / 2 = 4; a size
		/// larger than rect gives a negative offset, so the image overhangs equally on both sides.
		/// </summary>
		public static void DrawImage(Graphics g, Image img, Rectangle rect,
			Size size, bool isEnabled)
		{
			int widthDifference = rect.Width - size.Width;
			int heightDifference = rect.Height - size.Height;

			rect = new Rectangle(rect.X + widthDifference / 2,
				rect.Y + heightDifference / 2, size.Width, size.Height);

			if(isEnabled)
			{
				g.DrawImage(img, rect, 0, 0, img.Width, img.Height,
					GraphicsUnit.Pixel);
			}
			else
			{
				// Disabled images go through the grey-and-tint matrix built in ThemeChange.
				g.DrawImage(img, rect, 0, 0, img.Width, img.Height,
					GraphicsUnit.Pixel, _disabledImageAttribs);
			}
		}

		public static void DrawImageDisabled(Graphics g, Image img, int x, int y)
		{
			DrawImageDisabled(g, img, x, y, img.Size);
		}
		
		/// <summary>
		/// Always uses the disabled matrix, stretching the whole source image to sz with its
		/// top-left at x, y.
		/// </summary>
		public static void DrawImageDisabled(Graphics g, Image img, int x, int y,
			Size sz)
		{
			g.DrawImage(img, new Rectangle(x, y, sz.Width, sz.Height), 
				0, 0, img.Width, img.Height, GraphicsUnit.Pixel, 
				_disabledImageAttribs);
		}

		public static void DrawWindowCaption(Control ctl, Graphics g,
			Rectangle rect, int maxTextWidth, string caption, bool active)
		{
			Win32.RECT r = new Win32.RECT(rect);

			// The black outline is drawn before the fill, and the fill then covers everything
			// inside it.
			g.DrawRectangle(Pens.Black, rect);
			
			Color[] blend = active ? ThemeColors.TabActiveBlend :
				ThemeColors.TabInactiveBlend;

			Brush brush = GetGradientBrush(rect, blend, 
				ThemeColors.TabBlendPositions);
			
			// Together these two lines move the fill down one pixel and shorten it by one.
			// Example: y 0 and height 20 become y 1 and height 19, leaving the outline's top and
			// bottom rows showing.
			rect.Inflate(0, -1);
			rect.Height += 1;

			g.FillRectangle(brush, rect);
			brush.Dispose();

			// A zero or negative width skips the text. Otherwise the caption starts 8 pixels in
			// and is clipped to maxTextWidth, with ellipsis from _captionStringFormat.
			if(maxTextWidth > 0)
			{	
				rect.X += 8;
				rect.Width = maxTextWidth;

				Font f = active ? ThemeManager.BoldFont : ThemeManager.Font;
				g.DrawString(caption, f, ThemeColors.TextBrush, rect, _captionStringFormat);
			}
		}

		/// <summary>
		/// Shorthand for the full-opacity case.
		/// </summary>
		internal static Color[] GetAnimOverlayColors(int n, int numSteps,
			Color[] ovlColor)
		{
			return GetAnimOverlayColors(n, numSteps, ovlColor, 255);
		}

		/// <summary>
		/// Returns copies of ovlColor with alpha scaled to step n of numSteps. Example: maxAlpha
		/// 255, n 3, numSteps 10 gives 255 * 3 / 10 = 76 by integer division. n is meant to run
		/// from 0 to numSteps; above that the byte cast wraps around.
		/// </summary>
		internal static Color[] GetAnimOverlayColors(int n, int numSteps,
			Color[] ovlColor, int maxAlpha)
		{
			// At the final full-opacity step the caller's own array is returned unchanged, not a
			// copy.
			if(n == numSteps && maxAlpha == 255)
			{
				return ovlColor;
			}

			Color[] c = new Color[ovlColor.Length];

			for(int i = 0; i < c.Length; i++)
			{
				c[i] = Color.FromArgb((byte)(maxAlpha * n / numSteps), ovlColor[i]);
			}

			return c;
		}

		/// <summary>
		/// Enabled arrows get the shadow pen; disabled ones get the disabled pen and no shadow.
		/// </summary>
		public static void DrawDownArrow(Graphics g, int x, int y, bool isEnabled)
		{
			DrawDownArrow(g, x, y, isEnabled ? ThemeColors.RibbonArrowPen :
				ThemeColors.RibbonArrowDisabledPen, isEnabled ? 
				ThemeColors.RibbonArrowShadowPen : null);
		}

		public static void DrawDownArrow(Graphics g, int x, int y, Pen pen)
		{
			DrawDownArrow(g, x, y, pen, null);
		}

		/// <summary>
		/// Draws a downward triangle with its base at y and its tip below x, sized by a DPI-scaled
		/// half-width. Example: at a half-width of 2 it draws x-2..x+2 at y, x-1..x+1 at y+1, then
		/// the tip from y+2 to y+1.
		/// </summary>
		public static void DrawDownArrow(Graphics g, int x, int y, Pen pen, 
			Pen shadowPen)
		{
			int DOWN_ARROW_WIDTH = 2;
			DOWN_ARROW_WIDTH = Metrics.AdjustForDpi(DOWN_ARROW_WIDTH);
			int currentY = y;
			
			for(int i = DOWN_ARROW_WIDTH; i > 0; i--)
			{
				g.DrawLine(pen, x - i, currentY, x + i, currentY);
				currentY++;
			}

			g.DrawLine(pen, x, currentY, x, currentY - 1);

			// Shadow diagonals run from each end of the base, one row lower, down to one pixel
			// below the tip.
			if(shadowPen != null)
			{
				g.DrawLine(shadowPen, x - DOWN_ARROW_WIDTH, y + 1,
					x, y + DOWN_ARROW_WIDTH + 1);

				g.DrawLine(shadowPen, x + DOWN_ARROW_WIDTH, y + 1,
					x, y + DOWN_ARROW_WIDTH + 1);
			}
		}

		/// <summary>
		/// Fixed-size and not DPI-scaled, unlike DrawDownArrow: the base is 5 pixels wide at y and
		/// the tip is at y-2.
		/// </summary>
		public static void DrawUpArrow(Graphics g, int x, int y, bool isEnabled)
		{
			Pen pen = isEnabled ? ThemeColors.RibbonArrowPen :
				ThemeColors.RibbonArrowDisabledPen;

			g.DrawLine(pen, x - 2, y, x + 2, y);
			g.DrawLine(pen, x - 1, y - 1, x + 1, y - 1);
			g.DrawLine(pen, x , y - 2, x, y - 1);
			
			if(isEnabled)
			{
				pen = ThemeColors.RibbonArrowShadowPen;
				g.DrawLine(pen, x - 2, y - 1, x, y - 3);
				g.DrawLine(pen, x + 2, y - 1, x, y - 3);
			}
		}

		internal static void DrawRibbonGroupButton(Graphics g, int x, int y, 
			bool isEnabled)
		{
			// Uses the bitmaps cached by ThemeChange, so the result follows the current theme.
			g.DrawImage(isEnabled ? _ribbonGroupButtonEnabledBitmap :
				_ribbonGroupButtonDisabledBitmap, x, y, 
				Metrics.TinyImageSize, Metrics.TinyImageSize);
		}
	}

	/// <summary>
	/// Borderless form that hosts one undocked tool window as its first child control and gives its
	/// caption drag, double-click and close behavior back to the docking system.
	/// </summary>
	internal class FloatingToolWindow : Form
	{
		private DockArea _dockArea;
		/// <summary>
		/// Set by a left button press on the caption and cleared by release or by starting a drag,
		/// so one press starts at most one drag.
		/// </summary>
		private bool _ncLButtonDown;

		public FloatingToolWindow(DockArea dockArea)
		{
			_ncLButtonDown = false;

			_dockArea = dockArea;

			this.FormBorderStyle = FormBorderStyle.SizableToolWindow;
			this.Name = "FloatingToolWindow";
			this.ShowInTaskbar = false;
		}

		/// <summary>
		/// Caption button messages are handled here and not passed on, so Windows never starts its
		/// own move loop; a drag happens only through DragOperation.
		/// </summary>
		protected override void WndProc(ref Message m)
		{
			if(m.Msg == Win32.WM.NCLBUTTONDOWN)
			{
				if(m.WParam.ToInt32() == Win32.HT.CAPTION)
				{
					_ncLButtonDown = true;
					return;
				}
			}
			else if(m.Msg == Win32.WM.NCLBUTTONUP)
			{
				if(m.WParam.ToInt32() == Win32.HT.CAPTION)
				{
					_ncLButtonDown = false;
					return;
				}
			}
			else if(m.Msg == Win32.WM.NCMOUSEMOVE)
			{
				if(m.WParam.ToInt32() == Win32.HT.CAPTION && _ncLButtonDown)
				{
					// LParam holds the screen cursor position; Point(int) takes x from the low 16
					// bits and y from the high 16 bits.
					Point p = new Point((int)m.LParam.ToInt64());

					// note: this leveraging of WM_NCMOUSEMOVE really only works for the
					// top borders of borderless floating windows...
					int offsetX = p.X - this.Left;
					
					Point dockAreaRelativeP = _dockArea.PointToClient(p);

					// Assumes the first child control belongs to a ToolWindow; the direct cast
					// throws otherwise.
					ToolWindow w = (ToolWindow)WindowManager.WindowFromControl(
						this.Controls[0]);

					DragOperation drag = new DragOperation(_dockArea, w);
					
					// avoid multiple drag operations from starting
					_ncLButtonDown = false;

					drag.BeginDrag(dockAreaRelativeP.X, dockAreaRelativeP.Y,
						offsetX);

					return;
				}
			}
			else if(m.Msg == Win32.WM.NCLBUTTONDBLCLK)
			{
				if(m.WParam.ToInt32() == Win32.HT.CAPTION)
				{
					// A caption double-click re-docks through WindowManager.DockArea, not through
					// the _dockArea field.
					WindowManager.DockArea.RedockFloatingWindow(this);
					return;
				}
			}
			
			base.WndProc (ref m);
		}

		/// <summary>
		/// When a tool window is hosted, closing is always cancelled: focus moves into the dock
		/// area if this form had it, then the tool window is closed or just hidden depending on its
		/// CloseButtonBehavior. Without a hosted tool window the form closes normally.
		/// </summary>
		protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
		{
			base.OnClosing (e);

			if(this.Controls.Count > 0)
			{
				ToolWindow w = WindowManager.WindowFromControl(this.Controls[0])
					as ToolWindow;

				if(w != null)
				{
					if(this.ContainsFocus)
					{
						_dockArea.MoveFocusToNextControl(null, true);
					}

					if(w.CloseButtonBehavior == CloseButtonBehavior.CloseWindow)
					{
						w.Close();
					}
					else
					{
						w.Visible = false;
					}

					e.Cancel = true;
				}
			}
		}
	}
}
