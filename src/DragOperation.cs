/*
 * Runs a mouse drag of a tool window across a dock area. BeginDrag captures the mouse and hooks
 * the area's move and up events, each move calls UpdateDragState, and the up event ends the drag.
 * UpdateDragState checks the child under the cursor and either floats the window, reorders it
 * within a tab group, or shows dock buttons over the area and the hovered control. The selected
 * dock button, read by CalcDockInfo, decides both the preview overlay and where EndDrag finally
 * docks or tabs the window.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using ABB.Robotics.RobotStudio.Environment;

namespace ValleTia.StudioAppFramework
{
	internal class DragOperation
	{
		DockArea _dockArea;
		ToolWindow _draggedWindow;
		/// <summary>
		/// Child of the dock area under the cursor at the last update; CalcDockInfo uses it to
		/// decide what the inner dock buttons refer to.
		/// </summary>
		Control _referenceControl;
		/// <summary>
		/// Subtracted from the cursor X when placing the floating window.
		/// </summary>
		int _xOffset;
		/// <summary>
		/// True while the dragged window is shown floating; set in BeginDrag and changed by
		/// ShowFloatingDragWindow and ShowTabbed.
		/// </summary>
		bool _isFloating;
		/// <summary>
		/// Tab group the window is currently tabbed into during the drag, or null while floating.
		/// </summary>
		DockTabGroup _tabGroup;

		TransparentOverlay _overlay;

		/// <summary>
		/// Static, so all drag operations share the buttons. Indexes 0–3 are the outer left, right,
		/// top and bottom buttons around the dock area, and 4–7 are the same sides around the
		/// hovered control. Index 8 is the centre button, shown only over a tab group. CalcDockInfo
		/// depends on this order.
		/// </summary>
		static DockButton[] _dockButtons;

		static DragOperation()
		{
			Image imgLeft = Images.DockLeft;
			Image imgRight = Images.DockRight;
			Image imgUp = Images.DockUp;
			Image imgDown = Images.DockDown;

			_dockButtons = new DockButton[]
			{
				new DockButton(imgLeft), 
				new DockButton(imgRight), 
				new DockButton(imgUp), 
				new DockButton(imgDown), 
				
				new DockButton(imgLeft), 
				new DockButton(imgRight), 
				new DockButton(imgUp), 
				new DockButton(imgDown), 
				
				new DockButton(null),
			};
		}

		/// <summary>
		/// Constructor.
		/// </summary>
		public DragOperation(DockArea dockArea, ToolWindow wnd)
		{
			_dockArea = dockArea;
			_draggedWindow = wnd;

			// EndDrag disposes the overlay, so one instance serves a single drag.
			_overlay = new TransparentOverlay();
		}

		/// <summary>
		/// Starts a drag operation.
		/// </summary>
		public void BeginDrag(int x, int y, int xOffset)
		{
			_xOffset = xOffset;
			// Records whether the window starts out floating, so the first update does not float
			// it again.
			_isFloating = _dockArea.GetFloatingToolWindow(_draggedWindow) != null;

			_dockArea.MouseMove += new MouseEventHandler(DockArea_MouseMove);
			_dockArea.MouseUp += new MouseEventHandler(DockArea_MouseUp);
			// Capture keeps mouse move and up events going to the dock area while the cursor is
			// over other windows.
			Win32.SetCapture(_dockArea.Handle);

			UpdateDragState(x, y);
		}

		public void UpdateDragState(int x, int y)
		{
			Point pt = new Point(x, y);
			Control refCtl = _dockArea.GetChildAtPoint(pt);
			Point ptScreen = _dockArea.PointToScreen(new Point(x, y));
			_referenceControl = refCtl;
			if (refCtl is MdiClientEx)
			{
				ShowDockButtons(refCtl, ptScreen);
				ShowFloatingDragWindow(x, y);
			}
			else if (refCtl is DockTabGroup)
			{
				DockTabGroup tabGroup = (DockTabGroup)refCtl;

				// Converts the point into the tab group's own coordinates for the strip test and
				// GetTabFromPoint.
				pt.Offset(-refCtl.Left, -refCtl.Top);
				// A cursor in the top TabHeight pixels of the group is a drop on the tab strip,
				// which tabs the window in at once instead of offering dock buttons.
				if (pt.Y < Metrics.TabHeight && pt.Y >= 0)
				{
					HideDockButtons();
					DockTabInfo tabInfo = tabGroup.GetTabFromPoint(pt);
					ShowTabbed(tabGroup, tabInfo, pt.X);
				}
				else
				{
					ShowDockButtons(refCtl, ptScreen);
					ShowFloatingDragWindow(x, y);
				}
			}
			else if (_dockArea.ClientRectangle.Contains(new Point(x, y)))
			{
				// Over the dock area but not over a docked child, only the outer buttons are
				// shown.
				ShowDockButtons(null, ptScreen);
				ShowFloatingDragWindow(x, y);
			}
			else
			{
				// Outside the dock area no buttons are shown and the window just floats.
				HideDockButtons();
				ShowFloatingDragWindow(x, y);
			}

			ShowDockOutline();
			Win32.UpdateWindow(_dockArea.Handle);
		}

		void HideDockButtons()
		{
			for (int i = 0; i < _dockButtons.Length; i++)
			{
				if (_dockButtons[i].Visible)
					_dockButtons[i].Hide();
			}
		}

		void ShowDockButtons(Control ctl, Point ptScreen)
		{
			int sz = Metrics.DockButtonSize;	// Size of a dock button.
			int offset = 10;					// Offset from edge of docking drag area.
			int y = _dockArea.Height;
			int x = _dockArea.Width;

			// Dock buttons relative to the DockArea.
			_dockButtons[0].ShowNoActivate(_dockArea.PointToScreen(new Point(offset, y / 2 - sz / 2)));
			// With an 800x600 dock area and button size 32, button 0 is placed at (10, 284) and
			// button 1 at (758, 284), before conversion to screen coordinates.
			_dockButtons[1].ShowNoActivate(_dockArea.PointToScreen(new Point(x - offset - sz, y / 2 - sz / 2)));
			_dockButtons[2].ShowNoActivate(_dockArea.PointToScreen(new Point(x / 2 - sz / 2, offset)));
			_dockButtons[3].ShowNoActivate(_dockArea.PointToScreen(new Point(x / 2 - sz / 2, y - offset - sz)));

			if (ctl != null)
			{
				// Inner buttons form a cross around the control's centre with a 2-pixel gap. For a
				// 300x200 control and size 32, the left button's x is 150-32-16-2=100 and the
				// right button's x is 150+16+2=168, both with y 84.
				offset = 2;
				y = ctl.Height;
				x = ctl.Width;

				// Dock buttons positioned relative to the control.
				_dockButtons[4].ShowNoActivate(ctl.PointToScreen(new Point(x / 2 - sz - sz / 2 - offset, y / 2 - sz / 2)));
				_dockButtons[5].ShowNoActivate(ctl.PointToScreen(new Point(x / 2 + sz / 2 + offset, y / 2 - sz / 2)));
				_dockButtons[6].ShowNoActivate(ctl.PointToScreen(new Point(x / 2 - sz / 2, y / 2 - sz - sz / 2 - offset)));
				_dockButtons[7].ShowNoActivate(ctl.PointToScreen(new Point(x / 2 - sz / 2, y / 2 + sz / 2 + offset)));

				// The centre button, which means tabbing in, is offered only over a tab group and
				// not over the MDI client.
				if (ctl is DockTabGroup)
					_dockButtons[8].ShowNoActivate(ctl.PointToScreen(new Point(x / 2 - sz / 2, y / 2 - sz / 2)));
				else if (_dockButtons[8].Visible)
					_dockButtons[8].Hide();
			}
			else
			{
				for (int i = 4; i < _dockButtons.Length; i++)
				{
					if (_dockButtons[i].Visible)
						_dockButtons[i].Hide();
				}
			}

			// Each visible button receives the cursor position; CalcDockInfo later reads
			// IsSelected from the buttons.
			for (int i = 0; i < _dockButtons.Length; i++)
			{
				if (_dockButtons[i].Visible)
					_dockButtons[i].SetMousePosition(ptScreen.X, ptScreen.Y);
			}

			ShowDockOutline();
		}

		void ShowDockOutline()
		{
			ToolWindow dockToWindow;
			DockStyle dock;
			bool outer;
			CalcDockInfo(out dockToWindow, out dock, out outer);
			// No selected button means no dock target, so the preview is hidden.
			if (dock == DockStyle.None)
			{
				_overlay.Visible = false;
				return;
			}
			Rectangle bounds = _dockArea.CalcDockRectangle(_draggedWindow, dockToWindow, dock, outer, -1);
			_overlay.Bounds = _dockArea.RectangleToScreen(bounds);

			// Want to show it on top of all currently showing overlays.
			_overlay.ShowNoActivate();
		}

		void ShowTabbed(DockTabGroup tabGroup, DockTabInfo beforeTab, int mousePos)
		{
			// If it's the same group as the window already comes from, do nothing.
			if (_tabGroup == null && !_isFloating)
			{
				// On the first tab-strip hit of a drag that started docked, the group is only
				// recorded and the window is not added again.
				_tabGroup = tabGroup;
				return;
			}

			// When entering a new group, or coming from floating, the window is tabbed beside the
			// group's active tab and made active. Capture is then taken again for the dock area.
			if (tabGroup != _tabGroup)
			{
				_tabGroup = tabGroup;
				_isFloating = false;

				_dockArea.Focus();
				if (_draggedWindow != tabGroup.ActiveTab.Window)
				{
					_dockArea.AddTabbedWindow(_draggedWindow, tabGroup.ActiveTab.Window);
					tabGroup.ActiveTab = tabGroup.GetTabInfo(_draggedWindow);
				}

				_tabGroup.CalcTabSizes();
				_tabGroup.Invalidate();
				Win32.SetCapture(_dockArea.Handle);
				_tabGroup.ActiveTab.Window.Control.Focus();
			}
			// This window is beeing dragged within the same group as before.
			else
			{
				if (tabGroup.ActiveTab != beforeTab)
				{
					if (beforeTab != null)
					{
						// True when the cursor is at or left of the active tab's left edge.
						bool leftToRight = mousePos <= tabGroup.ActiveTab.TabX;
						// deadSpace is how much wider the target tab is than the dragged one. For
						// example, widths 120 and 80 give 40, so when moving left the cursor must
						// reach TabX-40 before the tabs swap.
						int deadSpace = Math.Max(0, beforeTab.TabWidth - tabGroup.ActiveTab.TabWidth);

						// Require mouse cursor to move a little bit further in order to swap tabs.
						if (leftToRight)
						{
							if (mousePos > tabGroup.ActiveTab.TabX - deadSpace)
								return;
						}
						else
						{
							if (mousePos < tabGroup.ActiveTab.TabX + tabGroup.ActiveTab.TabWidth + deadSpace)
								return;
						}
					}

					tabGroup.SetTabPosition(tabGroup.ActiveTab, beforeTab);
				}
			}
		}

		void ShowFloatingDragWindow(int x, int y)
		{
			// The floating window is placed _xOffset pixels left of the cursor and 12 pixels above
			// it.
			Point pt = _dockArea.PointToScreen(new Point(x - _xOffset, y - 12));
			// Only the first float creates the floating window; later moves just relocate it.
			if (!_isFloating)
			{
				_tabGroup = null;
				_isFloating = true;

				_dockArea.FloatWindow(_draggedWindow, pt.X, pt.Y);
				_draggedWindow.Visible = true;
				_draggedWindow.Control.Focus();
			}
			else
			{
				FloatingToolWindow floatingWnd = _dockArea.GetFloatingToolWindow(_draggedWindow);
				floatingWnd.Location = pt;
			}

			Win32.UpdateWindow(_draggedWindow.Control.Parent.Handle);
		}

		public void EndDrag(int x, int y)
		{
			// The overlay is disposed here, so this operation is not reusable after EndDrag.
			_overlay.Visible = false;
			_overlay.Dispose();

			// Removing a freshly created delegate works because delegates to the same method and
			// target compare equal.
			_dockArea.MouseMove -= new MouseEventHandler(DockArea_MouseMove);
			_dockArea.MouseUp -= new MouseEventHandler(DockArea_MouseUp);

			ToolWindow dockToWindow;
			DockStyle dock;
			bool outer;
			CalcDockInfo(out dockToWindow, out dock, out outer);

			HideDockButtons();

			// Fill tabs the window with the group's first visible tab, and other styles dock it.
			// None leaves the window as the drag left it, floating or tabbed.
			if (dock == DockStyle.Fill)
				_dockArea.AddTabbedWindow(_draggedWindow, dockToWindow);
			else if (dock != DockStyle.None)
				_dockArea.AddDockedWindow(_draggedWindow, dockToWindow, dock, outer, -1);

			Win32.ReleaseCapture();
		}

		void CalcDockInfo(out ToolWindow dockToWnd, out DockStyle dock, out bool outer)
		{
			// First, get the dockButton we've activated
			int dockButtonIndex = -1;
			// The first selected button found is the one used.
			for (int i = 0; i < _dockButtons.Length; i++)
			{
				if (_dockButtons[i].IsSelected)
				{
					dockButtonIndex = i;
					break;
				}
			}

			// Just in case, check for validity.
			if (dockButtonIndex == -1)
			{
				dockToWnd = null;
				dock = DockStyle.None;
				outer = false;
				return;
			}

			// Get dock style from button index.
			switch (dockButtonIndex)
			{
				case 0: dock = DockStyle.Left; break;
				case 1: dock = DockStyle.Right; break;
				case 2: dock = DockStyle.Top; break;
				case 3: dock = DockStyle.Bottom; break;
				case 4: dock = DockStyle.Left; break;
				case 5: dock = DockStyle.Right; break;
				case 6: dock = DockStyle.Top; break;
				case 7: dock = DockStyle.Bottom; break;
				case 8: dock = DockStyle.Fill; break;
				default: throw new Exception();
			}

			// Check for outer dock buttons early.
			if (dockButtonIndex < 4)
			{
				// Outer buttons dock against the dock area itself, with no target window and outer
				// set.
				dockToWnd = null;
				outer = true;
				return;
			}

			if (_referenceControl is MdiClientEx)
			{
				// Over the MDI client, inner buttons give no target window and outer false.
				dockToWnd = null;
				outer = false;
				return;
			}
			else if (_referenceControl is DockTabGroup)
			{
				// The window we want to attach to is the first visible tab of the group.
				dockToWnd = null;
				// If no tab is visible, dockToWnd stays null.
				foreach (DockTabInfo tab in ((DockTabGroup)_referenceControl).Tabs)
				{
					if (tab.Visible)
					{
						dockToWnd = tab.Window;
						break;
					}
				}
				outer = false;
				return;
			}
			else
			{
				// A selected inner button with any other kind of reference control raises an
				// exception.
				throw new Exception();
			}
		}

		void DockArea_MouseMove(object sender, MouseEventArgs e)
		{
			UpdateDragState(e.X, e.Y);
		}

		void DockArea_MouseUp(object sender, MouseEventArgs e)
		{
			// Refreshing at the release point first makes the selected button match where the
			// mouse was let go.
			UpdateDragState(e.X, e.Y);
			EndDrag(e.X, e.Y);
		}
	}
}
