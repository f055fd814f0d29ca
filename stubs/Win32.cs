// Stand-in for the Windows API (user32/gdi32/dwmapi/uxtheme are absent under Mono on Linux): each call does what it means with Windows Forms; desktop composition and visual themes are reported off.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace ValleTia.StudioAppFramework
{
	/// <summary>
	/// The Windows API calls, constants and structures the framework uses, done with Windows Forms.
	/// </summary>
	public static class Win32
	{
		#region Constants

		public const int WM_SIZE = 0x0005;
		public const int WM_SETREDRAW = 0x000B;
		public const int WM_SETTEXT = 0x000C;
		public const int WM_COPYDATA = 0x004A;
		public const int WM_NCCALCSIZE = 0x0083;
		public const int WM_NCHITTEST = 0x0084;
		public const int WM_NCPAINT = 0x0085;
		public const int WM_NCACTIVATE = 0x0086;
		public const int WM_KEYDOWN = 0x0100;
		public const int WM_KEYUP = 0x0101;
		public const int WM_MOUSEWHEEL = 0x020A;
		public const int WM_DWMCOMPOSITIONCHANGED = 0x031E;

		public const int HTNOWHERE = 0;
		public const int HTCAPTION = 2;
		public const int HTTOP = 12;
		public const int HTTOPLEFT = 13;
		public const int HTTOPRIGHT = 14;

		public const int CS_DROPSHADOW = 0x20000;

		/// <summary>Window messages, compared with Message.Msg.</summary>
		public static class WM
		{
			public const int ACTIVATE = 0x0006;
			public const int ACTIVATEAPP = 0x001C;
			public const int NCACTIVATE = 0x0086;
			public const int NCMOUSEMOVE = 0x00A0;
			public const int NCLBUTTONDOWN = 0x00A1;
			public const int NCLBUTTONUP = 0x00A2;
			public const int NCLBUTTONDBLCLK = 0x00A3;
			public const int NCRBUTTONDOWN = 0x00A4;
			public const int KEYDOWN = 0x0100;
			public const int LBUTTONDOWN = 0x0201;
			public const int RBUTTONDOWN = 0x0204;
		}

		/// <summary>Hit test results.</summary>
		public static class HT
		{
			public const int CAPTION = 2;
		}

		/// <summary>WM_ACTIVATE states.</summary>
		public static class WA
		{
			public const int INACTIVE = 0;
		}

		/// <summary>SetWindowPos flags.</summary>
		public static class SWP
		{
			public const uint NOSIZE = 0x0001;
			public const uint NOMOVE = 0x0002;
			public const uint NOZORDER = 0x0004;
			public const uint NOACTIVATE = 0x0010;
			public const uint SHOWWINDOW = 0x0040;
		}

		/// <summary>SetWindowPos flags under their full names.</summary>
		[Flags]
		public enum WindowPosFlags : uint
		{
			SWP_NOSIZE = SWP.NOSIZE,
			SWP_NOMOVE = SWP.NOMOVE,
			SWP_NOACTIVATE = SWP.NOACTIVATE,
			SWP_SHOWWINDOW = SWP.SHOWWINDOW
		}

		#endregion

		#region Structures

		[StructLayout(LayoutKind.Sequential)]
		public struct RECT
		{
			public int left;
			public int top;
			public int right;
			public int bottom;

			public RECT(int left, int top, int right, int bottom)
			{
				this.left = left;
				this.top = top;
				this.right = right;
				this.bottom = bottom;
			}

			public RECT(Rectangle r) : this(r.Left, r.Top, r.Right, r.Bottom)
			{
			}

			public int Width { get { return right - left; } }
			public int Height { get { return bottom - top; } }
		}

		[StructLayout(LayoutKind.Sequential)]
		public struct MARGINS
		{
			public int cxLeftWidth;
			public int cxRightWidth;
			public int cyTopHeight;
			public int cyBottomHeight;

			public MARGINS(int left, int top, int right, int bottom)
			{
				cxLeftWidth = left;
				cyTopHeight = top;
				cxRightWidth = right;
				cyBottomHeight = bottom;
			}
		}

		/// <summary>WM_NCCALCSIZE parameters: the proposed window rectangle first.</summary>
		[StructLayout(LayoutKind.Sequential)]
		public struct NCCALCSIZE_PARAMS
		{
			public RECT rgrc0;
			public RECT rgrc1;
			public RECT rgrc2;
			public IntPtr lppos;
		}

		#endregion

		#region Focus and capture

		static Control _capture;

		/// <summary>Handle of the control that has the keyboard focus, or zero.</summary>
		public static IntPtr GetFocus()
		{
			foreach (Form f in Application.OpenForms)
			{
				for (Control c = f; c != null && c.ContainsFocus; c = c.Controls.Cast<Control>().FirstOrDefault(x => x.ContainsFocus))
				{
					if (c.Focused)
						return c.Handle;
				}
			}
			return IntPtr.Zero;
		}

		/// <summary>Focuses the control and returns the handle that had the focus.</summary>
		public static IntPtr SetFocus(IntPtr hWnd)
		{
			IntPtr previous = GetFocus();
			Control c = Control.FromHandle(hWnd);
			if (c != null)
				c.Focus();
			return previous;
		}

		/// <summary>Gives the mouse capture to the control, taking it from every other holder first; returns the previous capturing handle.</summary>
		public static IntPtr SetCapture(IntPtr hWnd)
		{
			IntPtr previous = _capture != null && _capture.Capture ? _capture.Handle : IntPtr.Zero;
			_capture = Control.FromHandle(hWnd);
			foreach (Form f in Application.OpenForms.Cast<Form>().ToList())
				ReleaseOtherCaptures(f);
			if (_capture != null)
				_capture.Capture = true;
			return previous;
		}

		/// <summary>Takes the capture from the control and its children, except from the one SetCapture gives it to.</summary>
		static void ReleaseOtherCaptures(Control control)
		{
			if (control != _capture && control.Capture)
				control.Capture = false;
			foreach (Control child in control.Controls)
				ReleaseOtherCaptures(child);
		}

		/// <summary>Takes the mouse capture from the control given it by SetCapture.</summary>
		public static bool ReleaseCapture()
		{
			if (_capture != null && !_capture.IsDisposed)
				_capture.Capture = false;
			_capture = null;
			return true;
		}

		#endregion

		#region Window position, region and painting

		static readonly Dictionary<IntPtr, Region> _regions = new Dictionary<IntPtr, Region>();
		static readonly Dictionary<IntPtr, Graphics> _dcs = new Dictionary<IntPtr, Graphics>();
		static readonly HashSet<Control> _noRedraw = new HashSet<Control>();
		static int _lastRegion = 0x10000;

		/// <summary>Screen bounds of the window.</summary>
		public static bool GetWindowRect(IntPtr hWnd, ref RECT rect)
		{
			Control c = Control.FromHandle(hWnd);
			if (c == null)
				return false;
			rect = new RECT(c.Parent == null ? c.Bounds : c.Parent.RectangleToScreen(c.Bounds));
			return true;
		}

		/// <summary>
		/// Moves, sizes or shows the window; HWND_TOPMOST (-1) makes a form top-most (the only z-order
		/// callers ask for). Activation is never taken here (every caller passes SWP_NOACTIVATE).
		/// </summary>
		public static bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int x, int y, int cx, int cy, uint flags)
		{
			Control c = Control.FromHandle(hWnd);
			if (c == null)
				return false;
			if ((flags & SWP.NOZORDER) == 0 && hWndInsertAfter == new IntPtr(-1) && c is Form)
			{
				((Form)c).TopMost = true;
				c.BringToFront();
				if (_topMost.Count == 0)
					Application.Idle += KeepTopMost;
				_topMost.RemoveAll(f => f == c || f.IsDisposed);
				_topMost.Add((Form)c);
			}
			if ((flags & SWP.NOMOVE) == 0)
				c.Location = new Point(x, y);
			if ((flags & SWP.NOSIZE) == 0)
				c.Size = new Size(cx, cy);
			if ((flags & SWP.SHOWWINDOW) != 0)
				c.Visible = true;
			return true;
		}

		static readonly List<Form> _topMost = new List<Form>();
		static int _shownForms;

		/// <summary>
		/// X without a window manager keeps no top-most band: once another form has been shown, the
		/// visible top-most forms are raised again, in the order they were made top-most.
		/// </summary>
		static void KeepTopMost(object sender, EventArgs e)
		{
			int shown = Application.OpenForms.Cast<Form>().Count(f => f.Visible && !f.TopMost);
			if (shown > _shownForms)
				foreach (Form f in _topMost.Where(f => f.Visible))
					f.BringToFront();
			_shownForms = shown;
		}

		/// <summary>A rounded rectangle region; the handle stands for a Region kept here.</summary>
		public static IntPtr CreateRoundRectRgn(int left, int top, int right, int bottom, int widthEllipse, int heightEllipse)
		{
			using (GraphicsPath path = new GraphicsPath())
			{
				path.AddArc(left, top, widthEllipse, heightEllipse, 180, 90);
				path.AddArc(right - widthEllipse, top, widthEllipse, heightEllipse, 270, 90);
				path.AddArc(right - widthEllipse, bottom - heightEllipse, widthEllipse, heightEllipse, 0, 90);
				path.AddArc(left, bottom - heightEllipse, widthEllipse, heightEllipse, 90, 90);
				path.CloseFigure();
				IntPtr handle = new IntPtr(++_lastRegion);
				_regions[handle] = new Region(path);
				return handle;
			}
		}

		/// <summary>Sets the window's shape (zero: rectangular); the window takes over the region.</summary>
		public static int SetWindowRgn(IntPtr hWnd, IntPtr hRgn, int redraw)
		{
			Control c = Control.FromHandle(hWnd);
			Region region = null;
			if (c == null || (hRgn != IntPtr.Zero && !_regions.TryGetValue(hRgn, out region)))
				return 0;
			_regions.Remove(hRgn);
			Region old = c.Region;
			c.Region = region;
			if (old != null)
				old.Dispose();
			if (redraw != 0)
				c.Invalidate();
			return 1;
		}

		/// <summary>WM_SETREDRAW suspends (wParam zero) or resumes the control's layout and repaints it; other messages are not delivered.</summary>
		public static IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam)
		{
			Control c = Control.FromHandle(hWnd);
			if (c != null && msg == WM_SETREDRAW)
			{
				if (wParam == IntPtr.Zero)
				{
					if (_noRedraw.Add(c))
						c.SuspendLayout();
				}
				else if (_noRedraw.Remove(c))
				{
					c.ResumeLayout();
					c.Invalidate(true);
				}
			}
			return IntPtr.Zero;
		}

		/// <summary>Paints the window's pending invalid area now.</summary>
		public static bool UpdateWindow(IntPtr hWnd)
		{
			Control c = Control.FromHandle(hWnd);
			if (c == null)
				return false;
			c.Update();
			return true;
		}

		/// <summary>No DC clipped to a non-client region can be had here: always zero.</summary>
		public static IntPtr GetDCEx(IntPtr hWnd, IntPtr hRgn, int flags) => IntPtr.Zero;

		/// <summary>A device context for drawing on the window, to be given back with ReleaseDC.</summary>
		public static IntPtr GetWindowDC(IntPtr hWnd)
		{
			Control c = Control.FromHandle(hWnd);
			if (c == null)
				return IntPtr.Zero;
			Graphics g = c.CreateGraphics();
			IntPtr hdc = g.GetHdc();
			_dcs[hdc] = g;
			return hdc;
		}

		/// <summary>Gives back a device context from GetWindowDC.</summary>
		public static int ReleaseDC(IntPtr hWnd, IntPtr hDC)
		{
			Graphics g;
			if (!_dcs.TryGetValue(hDC, out g))
				return 0;
			_dcs.Remove(hDC);
			g.ReleaseHdc(hDC);
			g.Dispose();
			return 1;
		}

		#endregion

		#region Themes and desktop composition (off)

		const int E_FAIL = unchecked((int)0x80004005);

		public static bool IsAppThemed() => false;

		/// <summary>No theme is active: fails and leaves the buffers as they are.</summary>
		public static int GetCurrentThemeName(char[] themeFileName, int maxNameChars, char[] colorBuff, int maxColorChars, char[] sizeBuff, int maxSizeChars) => E_FAIL;

		public static int SetWindowTheme(IntPtr hWnd, string subAppName, string subIdList) => E_FAIL;

		public static int DwmIsCompositionEnabled(ref bool enabled)
		{
			enabled = false;
			return 0;
		}

		public static int DwmExtendFrameIntoClientArea(IntPtr hWnd, ref MARGINS margins) => E_FAIL;

		/// <summary>Composition handles no message: returns false and leaves the result at zero.</summary>
		public static int DwmDefWindowProc(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam, ref int result) => 0;

		#endregion
	}
}
