using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using ABB.Robotics.RobotStudio.Environment;

namespace ValleTia.StudioAppFramework
{
	/// <summary>
	/// A docked group of tool windows: a caption with the active window's caption and its close,
	/// pin and menu buttons, the active window's control below it, and a tab per visible window
	/// along the bottom when more than one is visible. Pressing the caption or a tab and moving
	/// the mouse drags the window (DragOperation).
	/// </summary>
	internal class DockTabGroup : Control
	{
		private DockArea _dockArea;
		private List<DockTabInfo> _tabs = new List<DockTabInfo>();
		private DockTabInfo _activeTab;
		private DockTabInfo _dragTab;
		private Point _dragStart;
		private InertButton _closeButton;
		private InertButton _pinButton;
		private InertButton _menuButton;

		/// <summary>The splitter docked on the group's inner side; shown and hidden with it.</summary>
		internal SafSplitter Splitter;

		internal static Bitmap CloseBitmap;
		/// <summary>Pin pointing down (docked) and lying on its side (auto-hidden).</summary>
		internal static Bitmap PinBitmap;
		internal static Bitmap UnpinBitmap;

		private static CommandBarPopup _menu;
		private static DockTabGroup _groupShowingMenu;
		private static StringFormat _tabFormat;

		/// <summary>
		/// The menu is shared by every group; _groupShowingMenu is the group whose menu button
		/// opened it.
		/// </summary>
		static DockTabGroup()
		{
			CloseBitmap = new Bitmap(typeof(DockTabGroup), "Images.CaptionClose.bmp");
			CloseBitmap.MakeTransparent();
			// No pin art is had: blank placeholders.
			PinBitmap = new Bitmap(10, 10);
			UnpinBitmap = new Bitmap(10, 10);

			CommandBarButton btnFloat = new CommandBarButton(null, Properties.Resources.DockWindowFloat);
			CommandBarButton btnAutoHide = new CommandBarButton(null, Properties.Resources.DockWindowAutoHide);
			btnFloat.DefaultEnabled = true;
			btnAutoHide.DefaultEnabled = true;
			btnFloat.ExecuteCommand += (s, e) => _groupShowingMenu._dockArea.FloatWindow(_groupShowingMenu._activeTab.Window, -1, -1);
			btnAutoHide.ExecuteCommand += (s, e) => _groupShowingMenu._activeTab.Window.AutoHide = true;
			_menu = new CommandBarPopup(null);
			_menu.Controls.Add(btnFloat);
			_menu.Controls.Add(btnAutoHide);

			_tabFormat = new StringFormat(StringFormatFlags.NoWrap);
			_tabFormat.Alignment = StringAlignment.Center;
			_tabFormat.LineAlignment = StringAlignment.Center;
			_tabFormat.Trimming = StringTrimming.EllipsisCharacter;
		}

		public DockTabGroup(DockArea dockArea)
		{
			SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
			SetStyle(ControlStyles.Selectable, false);
			_dockArea = dockArea;

			Rectangle rc = new Rectangle(0, (Metrics.CaptionHeight - Metrics.MdiButtonSize) / 2 + 1, Metrics.MdiButtonSize, Metrics.MdiButtonSize);
			_closeButton = new InertButton(this, rc, CloseBitmap, null, true);
			_pinButton = new InertButton(this, rc, PinBitmap, null, true);
			_menuButton = new InertButton(this, rc, Draw.MenuArrowBitmap, null, true);
			_menuButton.Popup = _menu;
			// Closing and auto-hiding can dispose this group, so they run after the click is handled.
			_closeButton.Click += (s, e) => BeginInvoke(new MethodInvoker(CloseActiveWindow));
			_pinButton.Click += (s, e) => BeginInvoke(new MethodInvoker(AutoHideAll));
			_menuButton.Click += (s, e) => _groupShowingMenu = this;

			Window.ActiveWindowChanged += Window_ActiveWindowChanged;
		}

		public List<DockTabInfo> Tabs
		{
			get { return _tabs; }
		}

		public DockTabInfo ActiveTab
		{
			get { return _activeTab; }
			set
			{
				_activeTab = value;
				UpdateTabs();
			}
		}

		public DockTabInfo GetTabInfo(Window wnd)
		{
			return _tabs.FirstOrDefault(t => t.Window == wnd);
		}

		public DockTabInfo GetTabInfo(Control ctl)
		{
			return _tabs.FirstOrDefault(t => t.Window.Control == ctl);
		}

		/// <summary>
		/// The visible tab at pt.X (the height is not checked), or null.
		/// </summary>
		public DockTabInfo GetTabFromPoint(Point pt)
		{
			return _tabs.FirstOrDefault(t => t.Visible && pt.X >= t.TabX && pt.X < t.TabX + t.TabWidth);
		}

		/// <summary>
		/// Moves tab to the place of target (to the end when target is null).
		/// </summary>
		public void SetTabPosition(DockTabInfo tab, DockTabInfo target)
		{
			int i = target == null ? _tabs.Count - 1 : _tabs.IndexOf(target);
			_tabs.Remove(tab);
			_tabs.Insert(i, tab);
			CalcTabSizes();
			Invalidate();
		}

		/// <summary>
		/// Tabs are caption width plus 8, from x = 2; hidden windows get width 0, and all shrink
		/// alike when they do not fit.
		/// </summary>
		public void CalcTabSizes()
		{
			int total = 0, avail = Width - 4, x = 2;
			foreach (DockTabInfo tab in _tabs)
				total += tab.TabWidth = tab.Visible ? TextRenderer.MeasureText(tab.Window.Caption, ThemeManager.BoldFont).Width + 8 : 0;
			foreach (DockTabInfo tab in _tabs)
			{
				if (total > avail && avail > 0)
					tab.TabWidth = tab.TabWidth * avail / total;
				tab.TabX = x;
				x += tab.TabWidth;
			}
		}

		internal void AddTab(DockTabInfo info)
		{
			_tabs.Add(info);
			info.Group = this;
			_activeTab = info;
			Control ctl = info.Window.Control;
			if (ctl != null)
			{
				// Under Mono, leaving Dock Fill restores the old bounds without moving the native
				// window; emptied bounds make the layout below move it.
				ctl.Dock = DockStyle.None;
				ctl.Bounds = Rectangle.Empty;
				Controls.Add(ctl);
			}
			UpdateTabs();
		}

		internal void RemoveTab(DockTabInfo info)
		{
			_tabs.Remove(info);
			info.Group = null;
			Controls.Remove(info.Window.Control);
			if (_activeTab == info)
				_activeTab = null;
			UpdateTabs();
		}

		/// <summary>
		/// Shows only the active window's control (another visible one becomes active when it is
		/// hidden), and hides the group and its splitter while no window is visible.
		/// </summary>
		internal void UpdateTabs()
		{
			if (_activeTab == null || !_activeTab.Visible)
				_activeTab = _tabs.FirstOrDefault(t => t.Visible) ?? _activeTab ?? _tabs.FirstOrDefault();
			foreach (DockTabInfo tab in _tabs)
			{
				if (tab.Window.Control != null)
					tab.Window.Control.Visible = tab == _activeTab && tab.Visible;
			}
			Visible = Splitter.Visible = _tabs.Any(t => t.Visible);
			PerformLayout();
			CalcTabSizes();
			Invalidate();
		}

		/// <summary>
		/// Closes or hides the window as its CloseButtonBehavior says.
		/// </summary>
		internal static void CloseWindow(ToolWindow wnd)
		{
			if (wnd.CloseButtonBehavior == CloseButtonBehavior.CloseWindow)
				wnd.Close();
			else
				wnd.Visible = false;
		}

		private bool TabsShown
		{
			get { return _tabs.Count(t => t.Visible) > 1; }
		}

		private void CloseActiveWindow()
		{
			if (_activeTab == null)
				return;
			ToolWindow wnd = _activeTab.Window;
			// Focus is moved first so it doesn't stay on a hidden window.
			if (ContainsFocus)
				_dockArea.MoveFocusToNextControl(wnd, true);
			CloseWindow(wnd);
		}

		private void AutoHideAll()
		{
			foreach (DockTabInfo tab in _tabs.ToList())
				tab.Window.AutoHide = true;
		}

		private void Window_ActiveWindowChanged(object sender, EventArgs e)
		{
			Invalidate(new Rectangle(0, 0, Width, Metrics.CaptionHeight + 1));
		}

		protected override void OnResize(EventArgs e)
		{
			int x = Width - Metrics.MdiButtonSize - 2;
			_closeButton.Left = x;
			_pinButton.Left = x - Metrics.MdiButtonSize;
			_menuButton.Left = x - 2 * Metrics.MdiButtonSize;
			CalcTabSizes();
			base.OnResize(e);
		}

		/// <summary>
		/// The windows' controls fill the space between the caption and the tabs.
		/// </summary>
		protected override void OnLayout(LayoutEventArgs e)
		{
			base.OnLayout(e);
			int bottom = TabsShown ? Metrics.TabHeight : 1;
			Rectangle rc = new Rectangle(1, Metrics.CaptionHeight + 1, Math.Max(0, Width - 2), Math.Max(0, Height - Metrics.CaptionHeight - 1 - bottom));
			foreach (Control ctl in Controls)
				ctl.Bounds = rc;
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			Graphics g = e.Graphics;
			g.Clear(ThemeColors.DockTabGroupBackground);
			if (_activeTab == null || Width < 2)
				return;

			Draw.DrawWindowCaption(this, g, new Rectangle(0, 0, Width - 1, Metrics.CaptionHeight), _menuButton.Left - 10, _activeTab.Window.Caption, _activeTab.Window == Window.ActiveWindow);
			_closeButton.OnPaint(e);
			_pinButton.OnPaint(e);
			_menuButton.OnPaint(e);

			if (!TabsShown)
				return;
			foreach (DockTabInfo tab in _tabs)
			{
				if (tab.TabWidth <= 0)
					continue;
				bool active = tab == _activeTab;
				Rectangle rc = new Rectangle(tab.TabX, Height - Metrics.TabHeight, tab.TabWidth, Metrics.TabHeight - 3);
				g.FillRectangle(Draw.GetGradientBrush(rc, active ? ThemeColors.TabActiveBlend : ThemeColors.TabInactiveBlend, ThemeColors.TabBlendPositions), rc);
				g.DrawRectangle(ThemeColors.BorderPen, rc);
				g.DrawString(tab.Window.Caption, active ? ThemeManager.BoldFont : ThemeManager.Font, ThemeColors.TextBrush, rc, _tabFormat);
			}
		}

		/// <summary>
		/// A press on the caption picks the active window, one on a tab makes it active; either
		/// focuses the window and may start a drag.
		/// </summary>
		protected override void OnMouseDown(MouseEventArgs e)
		{
			base.OnMouseDown(e);
			if (e.Button != MouseButtons.Left || _closeButton.Rect.Contains(e.Location) || _pinButton.Rect.Contains(e.Location) || _menuButton.Rect.Contains(e.Location))
				return;

			DockTabInfo tab = null;
			if (e.Y < Metrics.CaptionHeight)
				tab = _activeTab;
			else if (e.Y >= Height - Metrics.TabHeight && TabsShown)
				tab = GetTabFromPoint(e.Location);
			if (tab == null)
				return;

			ActiveTab = tab;
			if (tab.Window.Control != null)
				tab.Window.Control.Focus();
			_dragTab = tab;
			_dragStart = e.Location;
		}

		protected override void OnMouseMove(MouseEventArgs e)
		{
			base.OnMouseMove(e);
			if (_dragTab == null || e.Button != MouseButtons.Left)
				return;
			Size drag = SystemInformation.DragSize;
			if (Math.Abs(e.X - _dragStart.X) < drag.Width && Math.Abs(e.Y - _dragStart.Y) < drag.Height)
				return;

			ToolWindow wnd = _dragTab.Window;
			int xOffset = e.Y < Metrics.CaptionHeight ? e.X : e.X - _dragTab.TabX;
			_dragTab = null;
			Point pt = _dockArea.PointToClient(PointToScreen(e.Location));
			new DragOperation(_dockArea, wnd).BeginDrag(pt.X, pt.Y, xOffset);
		}

		protected override void OnMouseUp(MouseEventArgs e)
		{
			base.OnMouseUp(e);
			_dragTab = null;
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				Window.ActiveWindowChanged -= Window_ActiveWindowChanged;
				_closeButton.Dispose();
				_pinButton.Dispose();
				_menuButton.Dispose();
			}
			base.Dispose(disposing);
		}
	}
}
