using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using ABB.Robotics.RobotStudio.Environment;

namespace ValleTia.StudioAppFramework
{
	/// <summary>
	/// Panel of an auto-hidden window: it slides out over the dock area from the strip on its
	/// edge, holds the window's control under a caption with pin and close buttons, and slides
	/// back once the mouse has been away for a moment (unless it has the focus) or the focus
	/// leaves it.
	/// </summary>
	internal class SlidingWindow : Control
	{
		private Window _window;
		private DockStyle _dock;
		private Control _dockArea;
		private int _size;
		private int _extent;
		private int _closeDelay;
		private bool _hadFocus;
		private SlidingState _state = SlidingState.Closed;
		private Timer _timer = new Timer();
		private InertButton _pinButton;
		private InertButton _closeButton;

		/// <summary>
		/// size is the panel's full extent across the dock edge.
		/// </summary>
		public SlidingWindow(Window wnd, DockStyle dock, Control dockArea, int size)
		{
			SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
			_window = wnd;
			_dock = dock;
			_dockArea = dockArea;
			_size = size;

			Visible = false;
			if (wnd.Control != null)
			{
				wnd.Control.Dock = DockStyle.None;
				Controls.Add(wnd.Control);
			}

			Rectangle rc = new Rectangle(0, (Metrics.CaptionHeight - Metrics.MdiButtonSize) / 2 + 1, Metrics.MdiButtonSize, Metrics.MdiButtonSize);
			_closeButton = new InertButton(this, rc, DockTabGroup.CloseBitmap, null, true);
			_pinButton = new InertButton(this, rc, DockTabGroup.UnpinBitmap, null, true);
			// Both dispose this panel, so they run after the click is handled.
			_closeButton.Click += (s, e) => BeginInvoke(new MethodInvoker(() => DockTabGroup.CloseWindow((ToolWindow)_window)));
			_pinButton.Click += (s, e) => BeginInvoke(new MethodInvoker(() => ((ToolWindow)_window).AutoHide = false));

			_timer.Interval = 15;
			_timer.Tick += Timer_Tick;
			dockArea.Controls.Add(this);
		}

		/// <summary>
		/// Slides the panel out (other panels close at once).
		/// </summary>
		public void Expand()
		{
			foreach (SlidingWindow other in _dockArea.Controls.OfType<SlidingWindow>().Where(s => s != this).ToList())
				other.CollapseNow();
			if (_state == SlidingState.Closed)
			{
				SetSlideBounds();
				BringToFront();
				Visible = true;
			}
			_state = _extent >= _size ? SlidingState.Expanded : SlidingState.Expanding;
			_closeDelay = 0;
			_timer.Start();
		}

		/// <summary>
		/// Hides the panel without sliding.
		/// </summary>
		public void CollapseNow()
		{
			_timer.Stop();
			_state = SlidingState.Closed;
			_extent = 0;
			_hadFocus = false;
			Visible = false;
		}

		public void ReplaceControl(Control oldCtl, Control newCtl)
		{
			Controls.Remove(oldCtl);
			newCtl.Dock = DockStyle.None;
			Controls.Add(newCtl);
		}

		/// <summary>
		/// Slides in steps of a quarter; when open, counts about 25 ticks with the mouse away
		/// (beside the panel or on the strip counts as on it) before closing, and closes at once
		/// when the focus it had goes.
		/// </summary>
		private void Timer_Tick(object sender, EventArgs e)
		{
			int step = Math.Max(1, _size / 4);
			if (_state == SlidingState.Expanding)
			{
				_extent = Math.Min(_size, _extent + step);
				if (_extent == _size)
					_state = SlidingState.Expanded;
			}
			else if (_state == SlidingState.Closing)
			{
				_extent = Math.Max(0, _extent - step);
				if (_extent == 0)
				{
					CollapseNow();
					return;
				}
			}
			else
			{
				Rectangle rc = RectangleToScreen(ClientRectangle);
				rc.Inflate(Metrics.AutoHideAreaWidth, Metrics.AutoHideAreaWidth);
				bool focus = ContainsFocus;
				if (_hadFocus && !focus)
					_state = SlidingState.Closing;
				else if (focus || rc.Contains(Cursor.Position))
				{
					_state = SlidingState.Expanded;
					_closeDelay = 0;
				}
				else
					_state = ++_closeDelay > 25 ? SlidingState.Closing : SlidingState.AboutToClose;
				_hadFocus = focus;
			}
			SetSlideBounds();
		}

		private void SetSlideBounds()
		{
			Rectangle rc = _dockArea.ClientRectangle;
			switch (_dock)
			{
				case DockStyle.Left: rc.Width = _extent; break;
				case DockStyle.Right: rc.X = rc.Right - _extent; rc.Width = _extent; break;
				case DockStyle.Top: rc.Height = _extent; break;
				default: rc.Y = rc.Bottom - _extent; rc.Height = _extent; break;
			}
			Bounds = rc;
		}

		protected override void OnLayout(LayoutEventArgs e)
		{
			base.OnLayout(e);
			Rectangle rc = new Rectangle(3, Metrics.CaptionHeight + 1, Math.Max(0, Width - 6), Math.Max(0, Height - Metrics.CaptionHeight - 4));
			foreach (Control ctl in Controls)
				ctl.Bounds = rc;
		}

		protected override void OnResize(EventArgs e)
		{
			_closeButton.Left = Width - Metrics.MdiButtonSize - 4;
			_pinButton.Left = _closeButton.Left - Metrics.MdiButtonSize;
			base.OnResize(e);
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			Graphics g = e.Graphics;
			g.Clear(ThemeColors.DockTabGroupBackground);
			if (Width < 4)
				return;
			g.DrawRectangle(ThemeColors.BorderPen, 0, 0, Width - 1, Height - 1);
			Draw.DrawWindowCaption(this, g, new Rectangle(2, 1, Width - 5, Metrics.CaptionHeight - 1), _pinButton.Left - 12, _window.Caption, _window == Window.ActiveWindow);
			_pinButton.OnPaint(e);
			_closeButton.OnPaint(e);
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				_timer.Dispose();
				_pinButton.Dispose();
				_closeButton.Dispose();
			}
			base.Dispose(disposing);
		}
	}
}
