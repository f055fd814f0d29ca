using ABB.Robotics.RobotStudio.Environment;

namespace ValleTia.StudioAppFramework
{
	/// <summary>
	/// One tool window known to the DockArea: its tab in a DockTabGroup, or the floating window or
	/// auto-hide strip that holds it instead, and the group it goes back to when re-docked.
	/// </summary>
	internal class DockTabInfo
	{
		public ToolWindow Window;
		public int TabX;
		public int TabWidth;
		/// <summary>The group showing the window; null while floating or auto-hidden.</summary>
		public DockTabGroup Group;
		/// <summary>The group the window was last docked in; kept (hidden when empty) for re-docking.</summary>
		public DockTabGroup HomeGroup;
		public FloatingToolWindow FloatingWindow;
		public AutoHideArea AutoHideArea;

		public DockTabInfo(ToolWindow wnd)
		{
			Window = wnd;
		}

		public bool Floating
		{
			get { return FloatingWindow != null; }
		}

		public bool Visible
		{
			get { return WindowManager.IsWindowVisible(Window); }
		}
	}
}
