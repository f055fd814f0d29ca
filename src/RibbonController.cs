using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using ABB.Robotics.RobotStudio.Environment;
using ValleTia.EnvironmentAPI;

namespace ValleTia.StudioAppFramework
{
	/// <summary>
	/// Mouse handling for the content of a ribbon tab drawn by RibbonTabRenderer into its owner
	/// (the ribbon, or a collapsed group's popup): hit testing, hover, press, popups, screen tips
	/// and the enabled and checked state of every control.
	/// </summary>
	internal class RibbonController
	{
		readonly PopupManager _popupManager;
		readonly Control _owner;
		readonly int _top;
		readonly ScreenTipManager _screenTipMgr;
		readonly Dictionary<CommandBarControl, ControlState> _controlStates = new Dictionary<CommandBarControl, ControlState>();
		RibbonTabInfo _tab;
		int _xOffset, _leftScroll, _rightScroll;
		InlineGalleryState _trackedGallery;
		PopupBase _activePopup;

		/// <summary>
		/// top is the y where the content area starts in the owner, as passed to
		/// RibbonTabRenderer.DrawTabContentArea.
		/// </summary>
		public RibbonController(PopupManager popupManager, Control owner, int top)
		{
			_popupManager = popupManager;
			_owner = owner;
			_top = top;
			_screenTipMgr = new ScreenTipManager(owner);
			owner.MouseMove += Owner_MouseMove;
			owner.MouseDown += Owner_MouseDown;
			owner.MouseUp += Owner_MouseUp;
			owner.MouseLeave += Owner_MouseLeave;
		}

		/// <summary>Every control the renderer draws has an entry.</summary>
		public Dictionary<CommandBarControl, ControlState> ControlStates
		{
			get { return _controlStates; }
		}

		/// <summary>The hovered control; for a split popup its ClickButton while over that half.</summary>
		public CommandBarControl TrackedControl { get; private set; }

		public CommandBarControl PressedControl { get; private set; }

		/// <summary>The control whose popup is open.</summary>
		public CommandBarControl ActivePopupControl { get; private set; }

		public void SetTab(RibbonTabInfo tab)
		{
			// A rebuilt copy of the same tab keeps hover and press; an open popup resets them when
			// it closes.
			if (_tab == null || tab == null || tab.RibbonTab != _tab.RibbonTab)
			{
				TrackedControl = PressedControl = null;
				_trackedGallery = null;
			}
			_tab = tab;
			_controlStates.Clear();
			UpdateControlStates();
		}

		/// <summary>
		/// offset is the content's x offset in the owner; the scroll buttons cover the given widths
		/// at the left and right edges.
		/// </summary>
		public void SetScrollState(int offset, int leftButtonWidth, int rightButtonWidth)
		{
			_xOffset = offset;
			_leftScroll = leftButtonWidth;
			_rightScroll = rightButtonWidth;
		}

		public void OnIdle()
		{
			UpdateControlStates();
		}

		/// <summary>
		/// Asks the state of the controls of every size of the tab's groups, so a resize never
		/// draws a control without an entry; repaints when any changed.
		/// </summary>
		public void UpdateControlStates()
		{
			if (_tab == null || _tab.Groups == null)
				return;
			HashSet<CommandBarControl> done = new HashSet<CommandBarControl>();
			bool changed = false;
			foreach (RibbonGroupInfo rgi in _tab.Groups)
			{
				if (rgi.RibbonGroup.Button != null)
					changed |= UpdateState(rgi.RibbonGroup.Button, done);
				foreach (RibbonItemInfo rii in rgi.ItemsLarge.Concat(rgi.ItemsMedium).Concat(rgi.ItemsSmall).Concat(rgi.ItemsCollapsed))
				{
					if (rii.Control == null)
						continue;
					changed |= UpdateState(rii.Control, done);
					CommandBarPopup popup = rii.Control as CommandBarPopup;
					if (popup != null && popup.ClickButton != null)
						changed |= UpdateState(popup.ClickButton, done);
					InlineGalleryState igs = rii.Tag as InlineGalleryState;
					if (igs != null)
						foreach (CommandBarButton b in igs.ChildControls)
							changed |= UpdateState(b, done);
				}
			}
			if (changed)
				Invalidate();
		}

		bool UpdateState(CommandBarControl ctl, HashSet<CommandBarControl> done)
		{
			if (!done.Add(ctl))
				return false;
			bool enabled, check;
			CommandBarManager.GetControlState(ctl, out enabled, out check);
			ControlState cs;
			if (_controlStates.TryGetValue(ctl, out cs) && cs.Enabled == enabled && cs.Checked == check)
				return false;
			_controlStates[ctl] = new ControlState { Enabled = enabled, Checked = check };
			return true;
		}

		/// <summary>
		/// The clickable controls of the tab with their rectangles in owner coordinates: a
		/// collapsed group as a whole, the group's dialog-launcher button, then its items.
		/// </summary>
		internal IEnumerable<Tuple<CommandBarControl, Rectangle, RibbonItemInfo>> GetLayout()
		{
			if (_tab == null || _tab.Groups == null)
				yield break;
			foreach (RibbonGroupInfo rgi in _tab.Groups)
			{
				int x = _xOffset + rgi.Pos;
				if (rgi.Items == rgi.ItemsCollapsed)
				{
					yield return Tuple.Create(rgi.Items[0].Control, new Rectangle(x, _top + 3, rgi.Width, Metrics.RibbonContentAreaHeight - 6), rgi.Items[0]);
					continue;
				}
				if (rgi.RibbonGroup.Button != null)
				{
					int size = Metrics.TinyImageSize + 4;
					yield return Tuple.Create((CommandBarControl)rgi.RibbonGroup.Button, new Rectangle(x + rgi.Width - size - 1, _top + Metrics.RibbonContentAreaHeight - size - 4, size, size), (RibbonItemInfo)null);
				}
				foreach (RibbonItemInfo rii in rgi.Items)
				{
					if (rii.Control is CommandBarButton || rii.Control is CommandBarPopup || rii.Control is CommandBarComboBox)
					{
						Rectangle r = rii.Rect;
						r.Offset(x + 2 + rgi.ControlOffset, _top);
						yield return Tuple.Create(rii.Control, r, rii);
					}
				}
			}
		}

		Tuple<CommandBarControl, Rectangle, RibbonItemInfo> HitTest(int x, int y)
		{
			// Nothing is hit under the ribbon's scroll buttons.
			if (x < 2 + _leftScroll || x > _owner.Width - 2 - _rightScroll)
				return null;
			return GetLayout().FirstOrDefault(l => l.Item2.Contains(x, y));
		}

		Tuple<CommandBarControl, Rectangle, RibbonItemInfo> Find(CommandBarControl ctl)
		{
			return GetLayout().FirstOrDefault(l => l.Item1 == ctl);
		}

		public CommandBarControl ControlFromPoint(int x, int y)
		{
			var hit = HitTest(x, y);
			return hit == null ? null : hit.Item1;
		}

		public Rectangle GetControlRect(CommandBarControl ctl)
		{
			var l = Find(ctl);
			return l == null ? Rectangle.Empty : l.Item2;
		}

		/// <summary>Acts as a click on the control: runs a button (a split popup's ClickButton), opens the rest.</summary>
		public void SimulateClick(CommandBarControl ctl)
		{
			var l = Find(ctl);
			if (l == null)
				return;
			CommandBarPopup popup = ctl as CommandBarPopup;
			if (popup != null && popup.ClickButton != null)
				ctl = popup.ClickButton;
			if (ctl is CommandBarButton)
			{
				if (IsEnabled(ctl))
					Execute((CommandBarButton)ctl, null);
			}
			else
				Open(ctl, l.Item2, l.Item3);
		}

		public void Close()
		{
			_owner.MouseMove -= Owner_MouseMove;
			_owner.MouseDown -= Owner_MouseDown;
			_owner.MouseUp -= Owner_MouseUp;
			_owner.MouseLeave -= Owner_MouseLeave;
			_screenTipMgr.SetTrackedControl(null);
			_screenTipMgr.Dispose();
			_tab = null;
		}

		bool IsEnabled(CommandBarControl ctl)
		{
			ControlState cs;
			return _controlStates.TryGetValue(ctl, out cs) && cs.Enabled;
		}

		void Invalidate()
		{
			_owner.Invalidate(new Rectangle(0, _top, _owner.Width, Metrics.RibbonContentAreaHeight));
		}

		#region mouse
		void Owner_MouseMove(object sender, MouseEventArgs e)
		{
			// Hover stays on the control whose popup is open.
			if (_activePopup != null)
				return;
			var hit = HitTest(e.X, e.Y);
			CommandBarControl ctl = hit == null ? null : hit.Item1;
			InlineGalleryState igs = hit == null ? null : hit.Item3?.Tag as InlineGalleryState;
			int button = -1, child = -1;
			if (igs != null)
			{
				Rectangle r = hit.Item2;
				int itemW = ((CommandBarGalleryPopup)ctl).GalleryItemSize.Width + Metrics.GalleryPadding * 2;
				if (e.X >= r.Right - Metrics.InlineGalleryButtonWidth)
				{
					// Up, down and "more" are 21, 21 and 22 pixels high with a gap after the first.
					int dy = e.Y - r.Top;
					button = dy < 22 ? 0 : dy < 43 ? 1 : 2;
					if (!igs.ButtonEnabled[button])
						button = -1;
				}
				else
				{
					int i = (e.X - r.Left - 1) / itemW;
					if (i < igs.NumItems && igs.GetControl(i) != null)
						child = i;
				}
			}
			else if (ctl is CommandBarPopup && ((CommandBarPopup)ctl).ClickButton != null)
			{
				// A split popup runs its ClickButton from the image part of a large item and from
				// the part left of the arrow of a small one.
				Rectangle r = hit.Item2;
				if (hit.Item3.Type == RibbonItemType.Large ? e.Y < r.Top + 4 + Metrics.LargeImageSize : e.X < r.Right - Metrics.SplitButtonWidth)
					ctl = ((CommandBarPopup)ctl).ClickButton;
			}

			if (_trackedGallery != null && _trackedGallery != igs)
				_trackedGallery.TrackedButton = _trackedGallery.TrackedChildControl = -1;
			bool changed = ctl != TrackedControl || (igs != null && (igs.TrackedButton != button || igs.TrackedChildControl != child));
			TrackedControl = ctl;
			_trackedGallery = igs;
			if (igs != null)
			{
				igs.TrackedButton = button;
				igs.TrackedChildControl = child;
			}
			if (!changed)
				return;
			Invalidate();

			CommandBarControl tipControl = child >= 0 ? igs.GetControl(child) : ctl;
			_screenTipMgr.SetTrackedControl(tipControl);
			if (tipControl != null)
				_screenTipMgr.Location = new Point(hit.Item2.Left, _top + Metrics.RibbonContentAreaHeight + 2);
		}

		void Owner_MouseLeave(object sender, EventArgs e)
		{
			_screenTipMgr.SetTrackedControl(null);
			if (_activePopup != null || TrackedControl == null)
				return;
			if (_trackedGallery != null)
				_trackedGallery.TrackedButton = _trackedGallery.TrackedChildControl = -1;
			_trackedGallery = null;
			TrackedControl = null;
			Invalidate();
		}

		/// <summary>
		/// Popups, combo lists and the "more" button open on press; buttons, gallery items and
		/// gallery scrolling are armed here and act on release.
		/// </summary>
		void Owner_MouseDown(object sender, MouseEventArgs e)
		{
			if (e.Button != MouseButtons.Left)
				return;
			if (_activePopup != null)
			{
				// A press while a popup is open only closes it (the popup manager already closes it
				// when the press is outside every popup).
				PopupBase open = _activePopup;
				PopupClosed(open, EventArgs.Empty);
				_popupManager.ClosePopup(open);
				Owner_MouseMove(sender, e);
				return;
			}
			if (TrackedControl == null)
				return;
			_screenTipMgr.SetTrackedControl(null);
			InlineGalleryState igs = _trackedGallery;
			if (igs != null && igs.TrackedButton != 2)
			{
				igs.PressedButton = igs.TrackedButton;
				if (igs.TrackedChildControl >= 0 && IsEnabled(igs.GetControl(igs.TrackedChildControl)))
					igs.PressedChildControl = igs.TrackedChildControl;
			}
			else if (TrackedControl is CommandBarButton)
			{
				if (IsEnabled(TrackedControl))
					PressedControl = TrackedControl;
			}
			else
			{
				var l = Find(TrackedControl);
				if (l != null)
					Open(TrackedControl, l.Item2, l.Item3);
			}
			Invalidate();
		}

		void Owner_MouseUp(object sender, MouseEventArgs e)
		{
			if (e.Button != MouseButtons.Left)
				return;
			InlineGalleryState igs = _trackedGallery;
			if (igs != null)
			{
				if (igs.PressedButton >= 0 && igs.PressedButton == igs.TrackedButton)
				{
					igs.Scroll(igs.PressedButton == 0 ? -1 : 1);
					if (!igs.ButtonEnabled[igs.TrackedButton])
						igs.TrackedButton = -1;
				}
				else if (igs.PressedChildControl >= 0 && igs.PressedChildControl == igs.TrackedChildControl)
					Execute(igs.GetControl(igs.PressedChildControl), (CommandBarGalleryPopup)TrackedControl);
				igs.PressedButton = igs.PressedChildControl = -1;
			}
			else if (PressedControl != null && PressedControl == TrackedControl)
				Execute((CommandBarButton)PressedControl, null);
			PressedControl = null;
			Invalidate();
		}
		#endregion

		/// <summary>Runs a button, closing first the popup this controller may be drawn in.</summary>
		async void Execute(CommandBarButton button, CommandBarGalleryPopup gallery)
		{
			if (_owner is PopupBase)
				_popupManager.CloseAllPopups();
			if (gallery == null)
				await EventDispatcher.RaiseExecuteCommandAsync(button);
			else
				await EventDispatcher.RaiseExecuteCommandAsync(button, ExecuteCommandReason.Button, gallery.Id);
			UpdateControlStates();
		}

		/// <summary>
		/// Opens what a popup, combo box or inline gallery shows: a collapsed group's popup, a
		/// menu or the full gallery, or the combo's list.
		/// </summary>
		void Open(CommandBarControl ctl, Rectangle rect, RibbonItemInfo rii)
		{
			PopupBase popup;
			Point pt = new Point(rect.Left, rect.Bottom);
			RibbonGroupInfo group = ctl.Tag as RibbonGroupInfo;
			CommandBarComboBox combo = ctl as CommandBarComboBox;
			if (group != null && _owner is RibbonControl)
			{
				popup = new RibbonGroupPopup((RibbonControl)_owner, group);
				pt.Y += 3;
			}
			else if (ctl is CommandBarPopup && (rii.Type == RibbonItemType.Inline || IsEnabled(ctl)))
			{
				popup = new PopupMenu((CommandBarPopup)ctl, true);
				// The full gallery opens over the inline one.
				if (rii.Type == RibbonItemType.Inline)
					pt.Y = rect.Top;
			}
			else if (combo != null)
			{
				EventDispatcher.RaiseComboDropDown(combo);
				ComboDropDownList list = new ComboDropDownList(combo);
				foreach (CommandBarComboBoxItem item in combo.Items)
				{
					bool enabled = true, isChecked;
					if (item.ClickButton != null)
						EventDispatcher.RaiseUpdateUI(item.ClickButton, out enabled, out isChecked);
					if (enabled)
						list.Items.Add(item);
				}
				if (list.Items.Count == 0)
					return;
				if (combo.SelectedIndex >= 0 && combo.SelectedIndex < combo.Items.Count)
					list.SelectedItem = combo.Items[combo.SelectedIndex];
				// The list drops from the combo's field, which ends at the item's right edge.
				int width = rii.Type == RibbonItemType.Small ? rii.ComboWidth + Metrics.ToolBarComboButtonWidth : rect.Width;
				pt.X = rect.Right - width;
				popup = new PopupContainer(list);
				popup.Size = list.CalcReqSize(width);
			}
			else
				return;

			_activePopup = popup;
			ActivePopupControl = ctl;
			popup.Closed += PopupClosed;
			_popupManager.ShowPopupAsync(popup, _owner.PointToScreen(pt), _owner.RectangleToScreen(rect));
			// A popup with nothing to show is not shown and never closes.
			if (!popup.Visible)
				PopupClosed(popup, EventArgs.Empty);
			Invalidate();
		}

		void PopupClosed(object sender, EventArgs e)
		{
			if (sender != _activePopup)
				return;
			_activePopup = null;
			ActivePopupControl = TrackedControl = PressedControl = null;
			if (_trackedGallery != null)
				_trackedGallery.TrackedButton = _trackedGallery.TrackedChildControl = -1;
			_trackedGallery = null;
			Invalidate();
		}
	}
}
