using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using ABB.Robotics.RobotStudio.Environment;

namespace ValleTia.StudioAppFramework
{
	/// <summary>
	/// Holds the document area (MdiClientEx, docked Fill) and the DockTabGroups docked around it,
	/// each with a splitter on its inner side, and keeps track of floating and auto-hidden tool
	/// windows. Docked children are laid out from the highest child index down, so a higher index
	/// is nearer the outer edge; each group's splitter sits at the index just below its group.
	/// </summary>
	internal class DockArea : Control
	{
		private MdiClientEx _mdiClient;
		private List<DockTabInfo> _tabs = new List<DockTabInfo>();

		public DockArea()
		{
			_mdiClient = new MdiClientEx();
			_mdiClient.Dock = DockStyle.Fill;
			Controls.Add(_mdiClient);
		}

		public MdiClientEx MdiClient
		{
			get { return _mdiClient; }
		}

		#region Placement

		/// <summary>
		/// Docks the window in a new group: along the outer edge, beside the document area (no
		/// reference window), or beside the reference window's group (inside it, on the group's
		/// edge, when dock points away from that edge; outside it otherwise). index is not used
		/// (every caller passes -1).
		/// </summary>
		public void AddDockedWindow(ToolWindow wnd, ToolWindow refWnd, DockStyle dock, bool outer, int index)
		{
			DockTabInfo info = Detach(wnd);
			int pos = DockIndex(refWnd, ref dock, outer);

			SuspendLayout();
			DockTabGroup grp = new DockTabGroup(this);
			grp.Splitter = new SafSplitter();
			grp.Dock = grp.Splitter.Dock = dock;
			if (IsLeftOrRight(dock))
				grp.Width = wnd.Size.Width;
			else
				grp.Height = wnd.Size.Height;
			Controls.Add(grp.Splitter);
			Controls.SetChildIndex(grp.Splitter, pos);
			Controls.Add(grp);
			Controls.SetChildIndex(grp, pos + 1);
			Attach(info, grp);
			ResumeLayout();
		}

		/// <summary>
		/// The bounds (client coordinates) the window would get from AddDockedWindow with the same
		/// arguments; changes nothing.
		/// </summary>
		public Rectangle CalcDockRectangle(ToolWindow wnd, ToolWindow refWnd, DockStyle dock, bool outer, int index)
		{
			Rectangle rc = DisplayRectangle;
			int pos = DockIndex(refWnd, ref dock, outer);
			for (int i = Controls.Count - 1; i >= pos; i--)
			{
				Control c = Controls[i];
				if (c.Visible && c.Dock != DockStyle.Fill && c.Dock != DockStyle.None)
					Cut(ref rc, c.Dock, IsLeftOrRight(c.Dock) ? c.Width : c.Height);
			}
			return Cut(ref rc, dock, IsLeftOrRight(dock) ? wnd.Size.Width : wnd.Size.Height);
		}

		/// <summary>
		/// Adds the window as a tab to the group of refWnd (or the group refWnd goes back to when it
		/// is floating or auto-hidden); without one it is docked left of the document area.
		/// </summary>
		public void AddTabbedWindow(ToolWindow wnd, ToolWindow refWnd)
		{
			DockTabInfo refInfo = GetDockTabInfo(refWnd);
			DockTabGroup grp = refInfo == null ? null : refInfo.Group ?? refInfo.HomeGroup;
			if (grp == null)
			{
				AddDockedWindow(wnd, null, DockStyle.Left, false, -1);
				return;
			}
			SuspendLayout();
			Attach(Detach(wnd), grp);
			ResumeLayout();
		}

		/// <summary>
		/// Moves the window's control into a FloatingToolWindow at screen point (x, y); -1, -1 keeps
		/// the control where it is on screen, or centres it on the main form when it is not shown.
		/// </summary>
		public void FloatWindow(ToolWindow wnd, int x, int y)
		{
			DockTabInfo info = GetDockTabInfo(wnd);
			if (info != null && info.Floating && x == -1 && y == -1)
				return;
			if (info != null && info.AutoHideArea != null)
				wnd.AutoHide = false;

			Control ctl = wnd.Control;
			Form mainForm = FindForm();
			Rectangle rc = new Rectangle(Point.Empty, wnd.Size);
			if (ctl.Parent != null && ctl.Visible)
				rc = ctl.RectangleToScreen(ctl.ClientRectangle);
			else if (mainForm != null)
				rc.Location = new Point(mainForm.Left + (mainForm.Width - rc.Width) / 2, mainForm.Top + (mainForm.Height - rc.Height) / 2);
			if (x != -1 || y != -1)
				rc.Location = new Point(x, y);

			info = Detach(wnd);
			FloatingToolWindow fw = new FloatingToolWindow(this);
			fw.StartPosition = FormStartPosition.Manual;
			fw.Text = wnd.Caption;
			fw.Owner = mainForm;
			fw.Location = rc.Location;
			fw.ClientSize = rc.Size;
			ctl.Dock = DockStyle.Fill;
			fw.Controls.Add(ctl);
			info.FloatingWindow = fw;
			UpdateVisibility(wnd);
		}

		public FloatingToolWindow GetFloatingToolWindow(ToolWindow wnd)
		{
			DockTabInfo info = GetDockTabInfo(wnd);
			return info == null ? null : info.FloatingWindow;
		}

		/// <summary>
		/// Docks a floating window back in the group it was last docked in.
		/// </summary>
		public void RedockFloatingWindow(FloatingToolWindow fw)
		{
			DockTabInfo info = _tabs.FirstOrDefault(t => t.FloatingWindow == fw);
			if (info != null)
				Redock(Detach(info.Window));
		}

		/// <summary>
		/// Moves a docked window to the auto-hide strip on its group's edge, or back into the group.
		/// A window not placed yet is ignored here: Attach auto-hides it once it is docked.
		/// </summary>
		public void AutoHide(ToolWindow wnd, bool autoHide)
		{
			DockTabInfo info = GetDockTabInfo(wnd);
			if (info == null || info.Floating || (info.AutoHideArea != null) == autoHide)
				return;

			if (!autoHide)
			{
				Redock(Detach(wnd));
				return;
			}
			DockTabGroup grp = info.Group;
			int size = IsLeftOrRight(grp.Dock) ? grp.Width : grp.Height;
			grp.RemoveTab(info);
			info.AutoHideArea = ((MainForm)FindForm()).GetAutoHideArea(grp.Dock);
			info.AutoHideArea.AddControl(wnd, size);
			UpdateVisibility(wnd);
		}

		public void RemoveDockedWindow(ToolWindow wnd)
		{
			DockTabInfo info = GetDockTabInfo(wnd);
			if (info == null)
				return;
			Detach(wnd);
			_tabs.Remove(info);
			RemoveEmptyGroups();
		}

		public void ReplaceControl(Window wnd, Control prevCtl, Control ctl)
		{
			DockTabInfo info = GetDockTabInfo(wnd);
			if (info == null)
				return;
			if (info.AutoHideArea != null)
			{
				info.AutoHideArea.ReplaceControl(wnd, prevCtl, ctl);
				return;
			}
			Control host = info.Group ?? (Control)info.FloatingWindow;
			host.Controls.Remove(prevCtl);
			ctl.Dock = info.Floating ? DockStyle.Fill : DockStyle.None;
			host.Controls.Add(ctl);
			UpdateVisibility(wnd);
		}

		#endregion

		#region State

		/// <summary>
		/// Shows each window's control, group and floating window as the window's visibility says;
		/// this also shows again what WindowManager.UpdateWindowVisibility hid.
		/// </summary>
		public void UpdateVisibility()
		{
			foreach (DockTabInfo info in _tabs)
				UpdateVisibility(info.Window);
		}

		public void UpdateVisibility(Window wnd)
		{
			DockTabInfo info = GetDockTabInfo(wnd);
			if (info == null)
				return;
			if (info.Group != null)
			{
				info.Group.UpdateTabs();
				return;
			}
			if (wnd.Control != null)
				wnd.Control.Visible = info.Visible;
			if (info.FloatingWindow != null)
				info.FloatingWindow.Visible = info.Visible;
		}

		public void UpdateWindowCaption(Window wnd)
		{
			DockTabInfo info = GetDockTabInfo(wnd);
			if (info == null)
				return;
			if (info.Group != null)
			{
				info.Group.CalcTabSizes();
				info.Group.Invalidate();
			}
			if (info.FloatingWindow != null)
				info.FloatingWindow.Text = wnd.Caption;
			if (info.AutoHideArea != null)
			{
				info.AutoHideArea.UpdateAreaVisibility();
				info.AutoHideArea.GetControlInfo(wnd).SlidingWindow.Invalidate();
			}
		}

		/// <summary>
		/// Gives a docked window's group the window's Size across its edge.
		/// </summary>
		public void UpdateWindowSize(ToolWindow wnd)
		{
			DockTabGroup grp = GetDockTabGroup(wnd);
			if (grp == null)
				return;
			if (IsLeftOrRight(grp.Dock))
				grp.Width = wnd.Size.Width;
			else
				grp.Height = wnd.Size.Height;
		}

		/// <summary>
		/// Focuses the visible docked window after wnd (before it when !forward), or the first one
		/// when wnd is null or not docked; false when there is none.
		/// </summary>
		public bool MoveFocusToNextControl(Window wnd, bool forward)
		{
			List<DockTabInfo> list = Controls.OfType<DockTabGroup>().SelectMany(g => g.Tabs).Where(t => t.Visible).ToList();
			if (!forward)
				list.Reverse();
			int i = list.FindIndex(t => t.Window == wnd) + 1;
			if (i >= list.Count)
				return false;
			list[i].Group.ActiveTab = list[i];
			list[i].Window.Control.Focus();
			return true;
		}

		public DockTabInfo GetDockTabInfo(Window wnd)
		{
			return _tabs.FirstOrDefault(t => t.Window == wnd);
		}

		public DockTabGroup GetDockTabGroup(Window wnd)
		{
			DockTabInfo info = GetDockTabInfo(wnd);
			return info == null ? null : info.Group;
		}

		/// <summary>
		/// A window of the outermost group docked on that edge, or null.
		/// </summary>
		public ToolWindow GetFirstDockedWindowToEdge(DockStyle dock)
		{
			DockTabGroup grp = Controls.OfType<DockTabGroup>().LastOrDefault(g => g.Dock == dock && g.Tabs.Count > 0);
			return grp == null ? null : grp.Tabs[0].Window;
		}

		#endregion

		#region Helpers

		/// <summary>
		/// Child index for a new group's splitter (the group goes just above it), and the edge the
		/// group docks to. See AddDockedWindow.
		/// </summary>
		private int DockIndex(ToolWindow refWnd, ref DockStyle dock, bool outer)
		{
			if (outer)
				return Controls.Count;
			DockTabGroup grp = GetDockTabGroup(refWnd);
			if (grp == null)
				return Controls.GetChildIndex(_mdiClient) + 1;
			int i = Controls.GetChildIndex(grp);
			if (dock != Opposite(grp.Dock))
				return i + 1;
			// Inside the reference group: docked on the same edge, just after its splitter.
			dock = grp.Dock;
			return i - 1;
		}

		/// <summary>
		/// Takes the window out of its group, floating window or auto-hide strip (the group stays
		/// as its HomeGroup); registers it when new.
		/// </summary>
		private DockTabInfo Detach(ToolWindow wnd)
		{
			DockTabInfo info = GetDockTabInfo(wnd);
			if (info == null)
			{
				info = new DockTabInfo(wnd);
				_tabs.Add(info);
			}
			if (info.Group != null)
				info.Group.RemoveTab(info);
			if (info.FloatingWindow != null)
			{
				info.FloatingWindow.Controls.Remove(wnd.Control);
				info.FloatingWindow.Close();
				info.FloatingWindow = null;
			}
			if (info.AutoHideArea != null)
			{
				info.AutoHideArea.RemoveControl(wnd);
				info.AutoHideArea = null;
			}
			return info;
		}

		/// <summary>
		/// Docks a detached window in grp; a window whose AutoHide is set goes on to its strip.
		/// </summary>
		private void Attach(DockTabInfo info, DockTabGroup grp)
		{
			grp.AddTab(info);
			info.HomeGroup = grp;
			RemoveEmptyGroups();
			UpdateVisibility(info.Window);
			if (info.Window.AutoHide)
				AutoHide(info.Window, true);
		}

		private void Redock(DockTabInfo info)
		{
			if (info.HomeGroup != null)
				Attach(info, info.HomeGroup);
			else
				AddDockedWindow(info.Window, null, DockStyle.Left, false, -1);
		}

		/// <summary>
		/// Disposes groups (and their splitters) that hold no window and that no window goes back to.
		/// </summary>
		private void RemoveEmptyGroups()
		{
			foreach (DockTabGroup grp in Controls.OfType<DockTabGroup>().ToList())
			{
				if (grp.Tabs.Count == 0 && !_tabs.Any(t => t.HomeGroup == grp))
				{
					grp.Splitter.Dispose();
					grp.Dispose();
				}
			}
		}

		internal static bool IsLeftOrRight(DockStyle dock)
		{
			return dock == DockStyle.Left || dock == DockStyle.Right;
		}

		private static DockStyle Opposite(DockStyle dock)
		{
			switch (dock)
			{
				case DockStyle.Left: return DockStyle.Right;
				case DockStyle.Right: return DockStyle.Left;
				case DockStyle.Top: return DockStyle.Bottom;
				default: return DockStyle.Top;
			}
		}

		/// <summary>
		/// Cuts size pixels (at most all) off rc at the dock edge; returns the part cut off.
		/// </summary>
		private static Rectangle Cut(ref Rectangle rc, DockStyle dock, int size)
		{
			Rectangle part = rc;
			size = Math.Min(size, IsLeftOrRight(dock) ? rc.Width : rc.Height);
			switch (dock)
			{
				case DockStyle.Left: part.Width = size; rc.X += size; rc.Width -= size; break;
				case DockStyle.Right: part.Width = size; part.X = rc.Right - size; rc.Width -= size; break;
				case DockStyle.Top: part.Height = size; rc.Y += size; rc.Height -= size; break;
				case DockStyle.Bottom: part.Height = size; part.Y = rc.Bottom - size; rc.Height -= size; break;
			}
			return part;
		}

		#endregion
	}
}
