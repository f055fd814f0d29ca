/*
 * Builds and runs the application's main window, a borderless ribbon form that draws its own
 * frame. The constructor creates the handle, then stacks a filling dock area, four hidden
 * auto-hide areas, the ribbon, the status bar and a hidden backstage panel. WndProc replaces the
 * Windows caption and border. With desktop composition (DWM) on, the glass frame is extended down
 * over the title and ribbon tab height and DWM gets first say in hit testing. With it off, the
 * window gets a rounded region and PaintNC draws the borders. Windows smaller than 300 by 250
 * enter compact mode, which hides the ribbon and hands every message to default processing.
 */
using System;
using System.Drawing;
using System.Windows;
using ValleTia.EnvironmentAPI;
using System.Threading;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using ABB.Robotics.RobotStudio;
using ABB.Robotics.RobotStudio.Environment;
using System.Globalization;
using System.Configuration;

namespace ValleTia.StudioAppFramework
{
#pragma warning disable 1591
	internal class MainForm : Form
	{
		private DockArea _mainDockArea;
		private MdiClientEx _mdiClient;
		private RibbonControl _ribbon;
		private Backstage _backStage;
	    private StatusBarEx _statusBar;

		/// <summary>
		/// Set only around base.OnResize in the non-DWM path, so PaintNC does nothing until the
		/// resize is finished.
		/// </summary>
		private bool _resizing;
		private bool _active;
		private bool _backstageVisible;
		/// <summary>
		/// True while the window is under 300 wide or 250 high; OnResize decides it, and WndProc,
		/// OnPaintBackground and the DWM handler read it.
		/// </summary>
		private bool _compactMode;

		/// <summary>
		/// These are static, so GetAutoHideArea returns the areas of the most recently constructed
		/// MainForm.
		/// </summary>
		private static AutoHideArea _autoHideTop;
		private static AutoHideArea _autoHideBottom;
		private static AutoHideArea _autoHideLeft;
		private static AutoHideArea _autoHideRight;

		#region Properties

		public UIEnvironment UIEnvironment => Setup.UIEnvironmentInstance;

		#endregion Properties

		#region Constructor

		public MainForm()
		{
            // The overridden CreateHandle sets up DPI metrics and fonts and computes
            // FrameBorderSize. It runs before any child is made and before Size is set, because
            // SetBoundsCore already reads FrameBorderSize.
            CreateHandle();
			SetStyle(ControlStyles.UserPaint, true);

			Size = new Size(800, 640);

			AutoScaleMode = AutoScaleMode.Font;

			_mainDockArea = new DockArea();
			// WinForms docks the last-added controls first, so the ribbon and status bar take the
			// top and bottom edges. The fill area, added first, gets the space that remains.
			Controls.Add(_mainDockArea);

			_mainDockArea.Dock = DockStyle.Fill;

			_mdiClient = _mainDockArea.MdiClient;

			_autoHideTop = new AutoHideArea(DockStyle.Top, _mainDockArea);
			Controls.Add(_autoHideTop);
			_autoHideTop.Visible = false;

			_autoHideBottom = new AutoHideArea(DockStyle.Bottom, _mainDockArea);
			_autoHideBottom.CreateControl();
			Controls.Add(_autoHideBottom);
			_autoHideBottom.Visible = false;

			_autoHideLeft = new AutoHideArea(DockStyle.Left,_mainDockArea);
			_autoHideLeft.CreateControl();
			Controls.Add(_autoHideLeft);
			_autoHideLeft.Visible = false;

			_autoHideRight = new AutoHideArea(DockStyle.Right,_mainDockArea);
			_autoHideRight.CreateControl();
			Controls.Add(_autoHideRight);
			_autoHideRight.Visible = false;

			_ribbon = new RibbonControl(this);
			_ribbon.Dock = DockStyle.Top;
			Controls.Add(_ribbon);


            _statusBar = new StatusBarEx();
            _statusBar.Dock = DockStyle.Bottom;
            Controls.Add(_statusBar);

			_backStage = new Backstage();
			_backStage.Anchor = AnchorStyles.Left | AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Right;
			_backStage.Visible = false;
			Controls.Add(_backStage);

			_active = true;

			BackColor = ThemeColors.RibbonBackground;

			UIEnvironment.VisualStyle.ThemeChanged += VisualStyle_ThemeChanged;
		    ThemeManager.DwmEnabledChanged += ThemeManager_DwmEnabledChanged;

		    SizeGripStyle = SizeGripStyle.Hide;
		}

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // Posting defers the focus call until the message loop handles it, after loading has
            // finished.
            SynchronizationContext.Current.Post(_ => { _backStage.Focus(); }, null);
        }

        void ThemeManager_DwmEnabledChanged(object sender, EventArgs e)
		{
			Win32.MARGINS margins;

			// With DWM the glass covers the title and ribbon tabs, or nothing in compact mode, and
			// the custom region is removed. Without DWM the margins are zeroed and the rounded
			// region and self-drawn frame take over.
			if (ThemeManager.IsDwmEnabled)
			{
				if (_compactMode)
					margins = new Win32.MARGINS(0, 0, 0, 0);
				else
					margins = new Win32.MARGINS(0, Metrics.TitleAndRibbonTabHeight, 0, 0);

				Win32.SetWindowRgn(Handle, IntPtr.Zero, 1);
			}
			else
			{
				margins = new Win32.MARGINS(0, 0, 0, 0);

				// The region is one pixel larger than the window in both directions and has corner
				// ellipses of 7 pixels.
				IntPtr hRgn = Win32.CreateRoundRectRgn(0, 0, Width + 1, Height + 1, 7, 7);
				Win32.SetWindowRgn(Handle, hRgn, 1);

				PaintNC((IntPtr)1);
			}

			Win32.DwmExtendFrameIntoClientArea(Handle, ref margins);

			Size = Size;
		}

		void VisualStyle_ThemeChanged(object sender, EventArgs e)
		{
			BackColor = ThemeColors.RibbonBackground;

			// Only the non-DWM frame is painted by this class, so only then must it be redrawn in
			// the new theme colours.
			if (!ThemeManager.IsDwmEnabled)
				Win32.SetWindowPos(Handle, IntPtr.Zero, 0, 0, 0, 0, 0x37);
		}

		#endregion

		#region Public implementation

		internal Size FrameBorderSize { get; private set; }

		public DockArea MainDockArea
		{
			get { return _mainDockArea; }
		}

		public MdiClientEx MdiClient
		{
			get { return _mdiClient; }
		}

		public RibbonControl RibbonControl
		{
			get { return _ribbon; }
		}

        public StatusBarEx StatusBar
        {
            get { return _statusBar; }
        }

		public bool IsActive
		{
			get { return _active; }
		}

		public Backstage Backstage
		{
			get { return _backStage; }
		}

		#endregion

		#region Internal Helpers

		protected override void OnResize(EventArgs e)
		{
			// While the ribbon is minimized it is kept at the client width here.
			if (UIEnvironment.RibbonMinimized)
			{
				_ribbon.Width = ClientSize.Width;
			}

			if (!ThemeManager.IsDwmEnabled)
			{
				_resizing = true;
				base.OnResize(e);
				_resizing = false;

				IntPtr hRgn = Win32.CreateRoundRectRgn(0, 0, Width + 1, Height + 1, 7, 7);
				Win32.SetWindowRgn(Handle, hRgn, 1);

				PaintNC((IntPtr)1);
			}
			else
				base.OnResize(e);

			// For example 299 by 400 is compact and 300 by 250 is not; work is done only when the
			// mode flips.
			bool compactMode = (Width < 300 || Height < 250);

			if (compactMode != _compactMode)
			{
				_compactMode = compactMode;

				if (compactMode)
				{
					_ribbon.Visible = false;
					// Entering compact mode removes the glass margin, and leaving it restores the
					// title and ribbon tab height, matching the visibility of the ribbon.
					if (ThemeManager.IsDwmEnabled)
					{
						Win32.MARGINS margins = new Win32.MARGINS(0, 0, 0, 0);
						Win32.DwmExtendFrameIntoClientArea(Handle, ref margins);
					}
				}
				else
				{
					_ribbon.Visible = true;
					if (ThemeManager.IsDwmEnabled)
					{
						Win32.MARGINS margins = new Win32.MARGINS(0, Metrics.TitleAndRibbonTabHeight, 0, 0);
						Win32.DwmExtendFrameIntoClientArea(Handle, ref margins);
					}
				}
			}
		}


		public AutoHideArea GetAutoHideArea(DockStyle dock)
		{
			switch(dock)
			{
				case DockStyle.Top:
					return _autoHideTop;
				case DockStyle.Bottom:
					return _autoHideBottom;
				case DockStyle.Left:
					return _autoHideLeft;
				case DockStyle.Right:
					return _autoHideRight;
				// Fill and None have no auto-hide area.
				default:
					throw new ArgumentException("dock");
			}
		}



		protected override void OnPaintBackground(PaintEventArgs e)
		{
			// Under DWM in normal mode, only a 400-pixel wide strip at the right edge is filled
			// with the ribbon background. It starts 4 pixels below the title, ribbon tabs and
			// border and stops a frame border above the bottom. No other background is painted
			// here.
			if (ThemeManager.IsDwmEnabled && !_compactMode)
			{
				Win32.RECT outer = new Win32.RECT();
				Win32.GetWindowRect(Handle, ref outer);

				int menuWidth = 400;
				int frameBorderHeight = FrameBorderSize.Height;
				int captionAndRibbonTabHeight = Metrics.TitleAndRibbonTabHeight;

				using (Brush brush = new SolidBrush(ThemeColors.RibbonBackground))
				{
					e.Graphics.FillRectangle(brush,
											 new Rectangle(outer.Width - menuWidth, captionAndRibbonTabHeight + frameBorderHeight + 4, menuWidth, outer.Height - captionAndRibbonTabHeight - frameBorderHeight*2 - 4));
				}
			}
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			// Disable default painting.
		}

		protected override void CreateHandle()
		{
			base.CreateHandle();

			using (Graphics gfx = CreateGraphics())
			{
				// Fix for custom scaling
				var setting = ConfigurationManager.AppSettings["CustomScale"];
				float scale;
				// The CustomScale app setting is read with invariant culture, so "1.25" parses
				// everywhere; a missing or unparsable value falls back to 1.0.
				if (!float.TryParse(setting, NumberStyles.Any, CultureInfo.InvariantCulture, out scale))
				{
					scale = 1.0f;
				}
				Metrics.AdjustForDpi(gfx.DpiX, scale);
				ThemeManager.InitFonts();
			}

			// Half the difference between window and client size: an 816 by 678 window with an 800
			// by 640 client gives borders of 8 by 19.
			FrameBorderSize = new Size((Size.Width - ClientSize.Width) / 2, (Size.Height - ClientSize.Height) / 2);

			if (ThemeManager.IsDwmEnabled)
			{
				Win32.MARGINS margins = new Win32.MARGINS(0, Metrics.TitleAndRibbonTabHeight, 0, 0);
				Win32.DwmExtendFrameIntoClientArea(Handle, ref margins);
			}
			else
				Win32.SetWindowTheme(Handle, "", "");
		}

		protected override void SetBoundsCore(int x, int y, int width, int height, BoundsSpecified specified)
		{
			// The requested height is reduced by the caption and top border height, the same
			// amount WM_NCCALCSIZE moves the client area up.
			int offset = SystemInformation.CaptionHeight + FrameBorderSize.Height;

			base.SetBoundsCore(x, y, width, height - offset, specified);
		}

		protected override void WndProc(ref Message m)
		{
			// Keytip reset and DWM change notification happen before the compact-mode check, so
			// they also work in compact mode.
			if (m.Msg == Win32.WM.ACTIVATEAPP)
			{
				if (_ribbon != null)
				{
					if (_ribbon.KeytipHandler != null)
					{
						_ribbon.KeytipHandler.SetState(KeytipHandlerState.None);
					}
				}
			}
			else if (m.Msg == Win32.WM_DWMCOMPOSITIONCHANGED)
			{
				ThemeManager.RaiseDwmEnabledChanged();
			}

			
			if (_compactMode)
			{
				base.WndProc(ref m);
				return;
			}

			if (m.Msg == Win32.WM_NCCALCSIZE)
			{
				base.WndProc(ref m);

				int offset = SystemInformation.CaptionHeight + FrameBorderSize.Height;

				// A non-zero wParam means lParam points to an NCCALCSIZE_PARAMS whose first
				// rectangle is the client area; otherwise it points to a single RECT. Both get the
				// same adjustment.
				if (m.WParam.ToInt64() != 0)
				{
					// NCCALCSIZE_PARAMS
					Win32.NCCALCSIZE_PARAMS nc = (Win32.NCCALCSIZE_PARAMS)Marshal.PtrToStructure(m.LParam, typeof(Win32.NCCALCSIZE_PARAMS));
					// Raising the client top by the caption and border height makes the client
					// area cover the title bar, where the ribbon draws it. A maximized window
					// loses one pixel at the bottom.
					nc.rgrc0.top -= offset;
					if (WindowState == FormWindowState.Maximized)
						nc.rgrc0.bottom--;
					Marshal.StructureToPtr(nc, m.LParam, false);
					m.Result = (IntPtr)0;
				}
				else
				{
					// RECT
					Win32.RECT clientRect = (Win32.RECT)Marshal.PtrToStructure(m.LParam, typeof(Win32.RECT));
					clientRect.top -= offset;
					if (WindowState == FormWindowState.Maximized)
						clientRect.bottom--;
					Marshal.StructureToPtr(clientRect, m.LParam, false);
					m.Result = (IntPtr)0;
				}
			}
			else if (m.Msg == Win32.WM_NCHITTEST)
			{
				IntPtr lParam = m.LParam;
				// The low and high words are cast to short so screen coordinates left of or above
				// the primary monitor stay negative: 0xFFF6 gives -10.
				short x = (short)(lParam.ToInt64() & UInt16.MaxValue);
				short y = (short)((lParam.ToInt64() >> 0x10) & UInt16.MaxValue);

				if (ThemeManager.IsDwmEnabled)
				{
					Rectangle r = DesktopBounds;
					Size b = FrameBorderSize;

					int yMargin = y - r.Y - b.Height;
					int xMargin = x - r.X - b.Width;

					// The 23 by 23 pixel square just inside the top-left border corner acts as the
					// system menu area.
					if ((xMargin > 0 && xMargin < 24) && (yMargin > 0 && yMargin < 24))
					{
						// HTSYSMENU
						m.Result = (IntPtr)3;
						return;
					}
					int result = 0;
					// DWM gets the first chance to hit-test its own caption buttons; a zero result
					// falls back to HitTestTitleBar and, failing that, to default processing.
					int retVal = Win32.DwmDefWindowProc(Handle, m.Msg, m.WParam, m.LParam, ref result);

					if (result == 0)
					{
						int hitTest = HitTestTitleBar(x, y);
						if (hitTest > 0)
						{
							m.Result = (IntPtr)hitTest;
							return;
						}
					}
					else
					{
						m.Result = (IntPtr)result;
						return;
					}
				}
				else
				{
					int hitTest = HitTestTitleBar(x, y);
					if (hitTest > 0)
					{
						m.Result = (IntPtr)hitTest;
						return;
					}
				}
			}
			else if (m.Msg == Win32.WM_NCPAINT)
			{
				if (!ThemeManager.IsDwmEnabled)
				{
					PaintNC(m.WParam);
					return;
				}
			}
			else if(m.Msg == Win32.WM_NCACTIVATE)
			{
				// A non-zero wParam means the window is becoming active; IsActive reports this to
				// the frame painting.
				_active = m.WParam.ToInt32()!=0;

				//Dismiss keytips when deactivated
				if (_ribbon != null && _ribbon.KeytipHandler != null && !_active)
				{
					_ribbon.KeytipHandler.Dismiss();
				}

				// Without DWM the frame is repainted in active or inactive colours here instead of
				// by Windows, and the ribbon's title area is invalidated to match. A minimized
				// window still gets default handling.
				if (!ThemeManager.IsDwmEnabled)
				{
					if (WindowState == FormWindowState.Minimized)
						DefWndProc(ref m);
					else
					{
						PaintNC((IntPtr)1);
						m.Result = (IntPtr)1;
					}

					_ribbon.Invalidate(new Rectangle(0, 0, Width, Metrics.TitleAndRibbonTabHeight));
					return;
				}
			}
			else if (m.Msg == Win32.WM_SETTEXT)
			{
				//Force ribbon invalidation so QAT is correctly repainted
				if (ThemeManager.IsDwmEnabled)
				{
					// Under DWM only the title bar strip of the ribbon is repainted after a title
					// change.
					if (_ribbon != null && !_ribbon.IsDisposed)
					{
						_ribbon.Invalidate(new Rectangle(0, 0, Width, Metrics.TitleBarHeight));
					}
				}
				else
				{
					// Without DWM the text is stored by default handling, then the self-drawn
					// frame is repainted over whatever Windows drew.
					DefWndProc(ref m);
					PaintNC((IntPtr)1);
					return;
				}
			}
			else if(m.Msg == 0x00AE)
			{
				// WM_NCUAHDRAWCAPTION
				return;
			}
			else if(m.Msg == 0x00AF)
			{
				// WM_NCUAHDRAWFRAME
				return;
			}
			else if (m.Msg == Win32.WM_SIZE)
			{
				IntPtr wParam = m.WParam;

				if ((wParam.ToInt64() == 0) || (wParam.ToInt64() == 2))
				{
					base.WndProc(ref m);
					Win32.SetWindowPos(Handle, IntPtr.Zero, 0, 0, 0, 0, 0x37);
					return;
				}
			}
			else if (m.Msg == Win32.WM_COPYDATA)
			{
			    // The copied data is handed to the host, and the message still reaches default
			    // processing.
			    StudioAppFrameworkHost.CopyData(m.LParam);
			}

			base.WndProc(ref m);
		}

		int HitTestTitleBar(int x, int y)
		{
			//0 represents HTNOWHERE.
			
			Size frameBorder = FrameBorderSize;

			// Coordinates become relative to the window's top-left corner before testing.
			Rectangle r = DesktopBounds;

			y -= r.Y;
			x -= r.X;

			if (y < frameBorder.Height)
			{
				// The top border row gives resize handles: corners within a border width of each
				// side, top edge between them.
				if (x < frameBorder.Width)
					return Win32.HTTOPLEFT;
				else if (x > r.Width - frameBorder.Width)
					return Win32.HTTOPRIGHT;
				else
					return Win32.HTTOP;
			}
			else if (y < Metrics.TitleAndRibbonTabHeight)
			{
				// The quick access configuration button must stay clickable, so it is not reported
				// as caption.
				if (_ribbon.IsOnQaConfigButton(x - frameBorder.Width, y))
					return Win32.HTNOWHERE;
				else if (x < Width - (SystemInformation.CaptionButtonSize.Width*3) + 8)
					return Win32.HTCAPTION;
			}

            return Win32.HTNOWHERE;
		}

		void PaintNC(IntPtr hRgn)
		{
			if (_resizing)
				return;

			try
			{
				Win32.RECT outer = new Win32.RECT();
				Win32.GetWindowRect(Handle, ref outer);

				Rectangle rect = new Rectangle(0, 0, outer.Width, outer.Height);

				if ((rect.Width == 0) || (rect.Height == 0))
					return;

				// Buffered drawing is tried first; if the device context cannot be obtained, the
				// whole window DC is drawn to directly.
				IntPtr hdc = Win32.GetDCEx(Handle, hRgn, 0x9b);
				bool buffered = true;

				if (hdc.ToInt64() == 0)
				{
					hdc = Win32.GetWindowDC(Handle);
					buffered = false;
				}

				BufferedGraphics buf = buffered ? BufferedGraphicsManager.Current.Allocate(hdc, rect) : null;
				Graphics g = buffered ? buf.Graphics : Graphics.FromHdc(hdc);

				int width = FrameBorderSize.Width;
				int height = FrameBorderSize.Height;

				int outerWidth = DesktopBounds.Width;
				int outerHeight = DesktopBounds.Height;

				// Both side borders get a solid fill in the middle colour of the title blend,
				// active or inactive.
				Brush brush = new SolidBrush(IsActive ? ThemeColors.TitleBarBlend[1] : ThemeColors.InactiveTitleBarBlend[1]);
				g.FillRectangle(brush, 0, 0, width, outerHeight);
				g.FillRectangle(brush, outerWidth - width, 0, width, outerHeight);
				brush.Dispose();

				brush = new SolidBrush(ThemeColors.StatusBarBlend[1]);
				g.FillRectangle(brush, 0, outerHeight - height, outerWidth, height);
				brush.Dispose();


				Rectangle borderRect = new Rectangle(0, 0, DesktopBounds.Width - 2, Metrics.TitleBarHeight);

				// The top of each side border is redrawn over the title bar height with the full
				// title gradient, so it matches the title bar.
				Brush gradientBrush = Draw.GetGradientBrush(borderRect, IsActive ? ThemeColors.TitleBarBlend : ThemeColors.InactiveTitleBarBlend, new float[] { 0, 1 });
				borderRect.Width = width;
				g.FillRectangle(gradientBrush, borderRect);

				borderRect.X = outerWidth - width;
				g.FillRectangle(gradientBrush, borderRect);
				gradientBrush.Dispose();


				int statusBarHeight = Metrics.StatusBarHeight + 1;
				// The lower part of each side border, one pixel taller than the status bar, gets
				// the status bar gradient.
				borderRect = new Rectangle(0, outerHeight - height - statusBarHeight, DesktopBounds.Width - 2, statusBarHeight);
				gradientBrush = Draw.GetGradientBrush(borderRect, ThemeColors.StatusBarBlend, new float[] { 0, 1 });
				borderRect.Width = width;
				g.FillRectangle(gradientBrush, borderRect);
				borderRect.X = outerWidth - width;
				g.FillRectangle(gradientBrush, borderRect);
				gradientBrush.Dispose();

	
				// The outline is drawn last, one pixel in from the right and bottom so it stays
				// inside the window.
				Rectangle mRect = new Rectangle(0, 0, rect.Width - 1, rect.Height - 1);
				System.Drawing.Drawing2D.GraphicsPath path = Draw.GetRectPath(mRect);
				g.DrawPath(ThemeColors.MainFormBorderPen, path);
				path.Dispose();

				if (buffered)
				{
					buf.Render();
					buf.Dispose();
				}
				else
					g.Dispose();

				// Any exception while painting is swallowed, so a failed frame paint leaves the
				// window running.
				Win32.ReleaseDC(Handle, hdc);
			}
			catch
			{
			}
		}

		#endregion

		#region Internal API

		internal void UpdateAutoHideVisibility()
		{
			_autoHideLeft.UpdateAreaVisibility();
			_autoHideRight.UpdateAreaVisibility();
			_autoHideTop.UpdateAreaVisibility();
			_autoHideBottom.UpdateAreaVisibility();
		}

		internal void SetBackstageVisibility(bool visible)
		{
			// Repeated calls with the same value do nothing.
			if (visible == _backstageVisible)
				return;

			_backstageVisible = visible;

			if (visible)
			{
				// The backstage covers the client area below the ribbon tabs and is brought above
				// the other controls.
				_backStage.Top = _ribbon.Top + Metrics.TitleAndRibbonTabHeight + 1;
				_backStage.Height = ClientRectangle.Height - _backStage.Top;
				_backStage.Left = 0;
				_backStage.Width = ClientRectangle.Width;
				_backStage.BringToFront();

				// While it is shown the window cannot shrink below 500 wide or below the
				// backstage's minimum height plus the ribbon tabs and 4 pixels.
				MinimumSize = new Size(500, _backStage.MinimumHeight + Metrics.TitleAndRibbonTabHeight + 4);
			}
			else
				MinimumSize = new Size(0, 0);

			// The dock area and status bar are disabled so they take no input behind the
			// backstage.
			_mainDockArea.Enabled = !visible;
		    _statusBar.Enabled = !visible;
			_backStage.Visible = visible;
			
			if(visible)
				_backStage.Focus();
		}

		#endregion
	}


#pragma warning restore 1591
}
