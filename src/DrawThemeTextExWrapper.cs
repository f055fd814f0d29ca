using System;
using System.Windows.Forms;
using System.Drawing;
using System.Windows.Forms.VisualStyles;
using System.Runtime.InteropServices;

namespace ValleTia.StudioAppFramework
{
	//
	// Helper class to draw text with glow effect (i.e. the one found on the caption bar when
	// using the visual styles of XP.
	//
	internal static class DrawThemeTextExWrapper
	{
		// Wrapper around POINT.
		struct POINT
		{
			internal POINT(int x, int y)
			{
				this.x = x;
				this.y = y;
			}
			internal int x;
			internal int y;
		}

		// Constants
		const int DTT_COMPOSITED = (1 << 13);	// draw text with alpha into a DIB section
		const int DTT_GLOWSIZE = (1 << 11);		// iGlowSize has been specified
		const int DTT_TEXTCOLOR = (1 << 0);		// crText has been specified

		// DTTOPTS contains additional info we'll pass to DrawThemeTextEx
		[StructLayout(LayoutKind.Sequential)]
		private struct DTTOPTS
		{
			public int dwSize;					// Size of the struct	
			public int dwFlags;					// Which options are set
			public int crText;					// color of text
			public int crBorder;				// color of border around text
			public int crShadow;				// color of shadow around text
			public int iTextShadowType;			// Argument for non-composited draw
			public POINT ptShadowOffset;		// Argument for non-composited draw
			public int iBorderSize;				// Argument for non-composited draw
			public int iFontPropId;				// text property for Font argument of DrawThemeTextEx
			public int iColorPropId;			// text property for Color argument of DrawThemeTextEx
			public int iStateId;				// what state of text property
			public bool fApplyOverlay;			// border/shadow effect
			public int iGlowSize;				// area of glow around text
			public int pfnDrawTextCallback;		// Callback for drawing own text
			public IntPtr lParam;				// Lparam for callback
		}

		// Pinvokes for handling the DIB section
		[DllImport("gdi32.dll", ExactSpelling = true, SetLastError = true)]
		private static extern IntPtr CreateCompatibleDC(IntPtr hDC);

		[DllImport("gdi32.dll", ExactSpelling = true)]
		private static extern IntPtr SelectObject(IntPtr hDC, IntPtr hObject);

		[DllImport("gdi32.dll", ExactSpelling = true, SetLastError = true)]
		private static extern bool DeleteObject(IntPtr hObject);

		[DllImport("gdi32.dll", ExactSpelling = true, SetLastError = true)]
		private static extern bool DeleteDC(IntPtr hdc);

		[DllImport("gdi32.dll")]
		private static extern bool BitBlt(IntPtr hdc, int nXDest, int nYDest, int nWidth,
			int nHeight, IntPtr hdcSrc, int nXSrc, int nYSrc, uint dwRop);

		[DllImport("UxTheme.dll", CharSet = CharSet.Unicode)]
		static extern int DrawThemeTextEx(IntPtr hTheme, [In]IntPtr hdc, int iPartId, int iStateId,
			[In]string text, int iCharCount, int dwFlags, ref Win32.RECT pRect, ref DTTOPTS pOptions);

		[DllImport("gdi32.dll")]
		private static extern IntPtr CreateDIBSection(IntPtr hdc, [In] BITMAPINFO pbmi,
			uint iUsage, int ppvBits, IntPtr hSection, uint dwOffset);

		[DllImport("gdi32.dll", EntryPoint = "GdiAlphaBlend")]
		private static extern bool AlphaBlend(IntPtr hdcDest, int nXOriginDest, int nYOriginDest,
			int nWidthDest, int nHeightDest, IntPtr hdcSrc, int nXOriginSrc, int nYOriginSrc,
			int nWidthSrc, int nHeightSrc, BLENDFUNCTION blendFunction);

		/// <summary>
		/// This is BITMAPINFOHEADER followed by a single RGBQUAD, flattened into one class so it
		/// marshals as one block.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		private class BITMAPINFO
		{
			public int biSize;
			public int biWidth;
			public int biHeight;
			public short biPlanes;
			public short biBitCount;
			public int biCompression;
			public int biSizeImage;
			public int biXPelsPerMeter;
			public int biYPelsPerMeter;
			public int biClrUsed;
			public int biClrImportant;
			public byte bmiColors_rgbBlue;
			public byte bmiColors_rgbGreen;
			public byte bmiColors_rgbRed;
			public byte bmiColors_rgbReserved;
		}

		// Pinvoke for doing the somewhat fancy blend of the text.
		const int AC_SRC_OVER = 0x00;
		const int AC_SRC_ALPHA = 0x01;

		private struct BLENDFUNCTION
		{
			private byte BlendOp;
			private byte BlendFlags;
			private byte SourceConstantAlpha;
			private byte AlphaFormat;

			public BLENDFUNCTION(byte op, byte flags, byte alpha, byte format)
			{
				BlendOp = op;
				BlendFlags = flags;
				SourceConstantAlpha = alpha;
				AlphaFormat = format;
			}
		}

		// DrawText method as bounding the rectangle as arguments
		public static void DrawText(Graphics graphics, Rectangle bounds, CachedBitmap bm)
		{
			IntPtr targetDC = graphics.GetHdc();
			// Per-pixel alpha with constant alpha 255 keeps the glow's alpha from DrawThemeTextEx.
			BLENDFUNCTION blend = new BLENDFUNCTION(AC_SRC_OVER, 0, 255, AC_SRC_ALPHA);
			AlphaBlend(targetDC, bounds.Left, bounds.Top, bounds.Width, bounds.Height,
				bm.MemoryDC, 0, 0, bounds.Width, bounds.Height, blend);
			graphics.ReleaseHdc(targetDC);
		}

		//      DrawText method as font and text rectangle as arguments
		public static void DrawText(Graphics graphics, string text, Font font, Rectangle bounds, 
			Color color, bool glow, TextFormatFlags flags)
		{
			CachedBitmap bm = new CachedBitmap(graphics, text, font, bounds.Size, color, glow, flags);

			IntPtr targetDC = graphics.GetHdc();
			BLENDFUNCTION blend = new BLENDFUNCTION(AC_SRC_OVER, 0, 255, AC_SRC_ALPHA);
			AlphaBlend(targetDC, bounds.Left, bounds.Top, bounds.Width, bounds.Height,
				bm.MemoryDC, 0, 0, bounds.Width, bounds.Height, blend);
			
			// The memory DC must stay alive until AlphaBlend has read from it, so it is disposed
			// only afterwards.
			bm.Dispose();
			graphics.ReleaseHdc(targetDC);
		}

		//
		// Helper class for holding a cached version of the text to be drawn
		//
		internal class CachedBitmap : IDisposable
		{
			private IntPtr _hDib;
			private IntPtr _memoryHdc;

			public CachedBitmap(Graphics graphics, string text, Font font, Size size, Color color, 
				bool glow, TextFormatFlags flags)
			{
				// Create memory DC for the DIB section
				IntPtr hdc = graphics.GetHdc();
				_memoryHdc = CreateCompatibleDC(hdc);

				// set up values for the Bitmap we need
				BITMAPINFO bitmapInfo = new BITMAPINFO();
				bitmapInfo.biSize = Marshal.SizeOf(bitmapInfo);
				bitmapInfo.biWidth = size.Width;
				// A negative height makes the DIB top-down, so row 0 is the top as in GDI+.
				bitmapInfo.biHeight = -size.Height;
				bitmapInfo.biPlanes = 1;
				// 32 bits per pixel gives the alpha channel needed for the composited glow.
				bitmapInfo.biBitCount = 32;
				bitmapInfo.biCompression = 0;

				// Get a DIB and select it in the memoryDC
				_hDib = CreateDIBSection(hdc, bitmapInfo, 0, 0, IntPtr.Zero, 0);
				SelectObject(_memoryHdc, _hDib);

				// Get a HFONT to the font
				IntPtr hFont = font.ToHfont();
				IntPtr oldFont = SelectObject(_memoryHdc, hFont);

				// See if visual styles are enabled
				bool visualStylesEnabled = VisualStyleRenderer.IsSupported;
				if (visualStylesEnabled)
				{
					// Set options for drawing the text
					VisualStyleRenderer vr = new VisualStyleRenderer(VisualStyleElement.Window.Caption.Active);
					DTTOPTS options = new DTTOPTS();
					options.dwSize = Marshal.SizeOf(typeof(DTTOPTS));
					// DTT_COMPOSITED writes alpha into the DIB. Without it AlphaBlend would treat
					// the pixels as transparent.
					options.dwFlags = DTT_TEXTCOLOR | DTT_COMPOSITED;
					if (glow)
					{
						options.dwFlags |= DTT_GLOWSIZE;
						options.iGlowSize = 15;
					}
					options.crText = ColorTranslator.ToWin32(color);

					// Draw the text
					Win32.RECT rect = new Win32.RECT(0, 0, size.Width, size.Height);
					DrawThemeTextEx(vr.Handle, _memoryHdc, 0, 0, text, -1, (int)flags, ref rect, ref options);
				}

				// Clean up: the font is selected out first, as a selected font cannot be deleted.
				SelectObject(_memoryHdc, oldFont);
				DeleteObject(hFont);
				graphics.ReleaseHdc(hdc);

				// If we don't have visual styles, just draw some string in the memoryDC
				if (visualStylesEnabled == false)
				{
					using (Graphics memoryGraphics = Graphics.FromHdc(_memoryHdc))
					using (SolidBrush brush = new SolidBrush(color))
					using (StringFormat format = new StringFormat() { Alignment = StringAlignment.Center,
						LineAlignment = StringAlignment.Center })
					{
						// Ampersands are removed because DrawString does not treat them as
						// mnemonic markers.
						memoryGraphics.DrawString(text.Replace("&", ""), font, brush,
							new RectangleF(0, 0, size.Width, size.Height), format);
					}
				}
			}

			public IntPtr MemoryDC { get { return _memoryHdc; } }

			~CachedBitmap()
			{
				Dispose(false);
			}

			public void Dispose()
			{
				Dispose(true);
				GC.SuppressFinalize(this);
			}

			/// <summary>
			/// Only native handles are released, so the finalizer path does the same work as
			/// Dispose. The memory DC goes first: the DIB is selected into it and cannot be
			/// deleted before.
			/// </summary>
			private void Dispose(bool disposing)
			{
				if (_memoryHdc != IntPtr.Zero)
				{
					DeleteDC(_memoryHdc);
					_memoryHdc = IntPtr.Zero;
				}

				if (_hDib != IntPtr.Zero)
				{
					DeleteObject(_hDib);
					_hDib = IntPtr.Zero;
				}
			}
		}

	}
}
