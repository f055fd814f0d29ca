using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using ABB.Robotics.RobotStudio.Environment;
using ValleTia.EnvironmentAPI;

namespace ValleTia.StudioAppFramework
{
	/// <summary>
	/// Passes the API's change notices on to the ribbon, the toolbars and an open group popup,
	/// answers the state of command bar controls, and hands application messages to the ribbon.
	/// </summary>
	internal class CommandBarManager : ICommandBarManager, IMessageFilter
	{
		private static CommandBarManager _instance;
		private readonly MainForm _mainForm;
		/// <summary>
		/// Every toolbar made by CreateStandAloneToolBar, the quick access toolbar among them.
		/// </summary>
		private readonly List<ToolBar> _toolBars = new List<ToolBar>();

		public CommandBarManager(MainForm mainForm)
		{
			_mainForm = mainForm;
			_instance = this;
			Application.AddMessageFilter(this);
		}

		public static CommandBarManager Instance
		{
			get { return _instance; }
		}

		/// <summary>
		/// There is no default image: a control without an image is drawn without one.
		/// </summary>
		internal static Image DefaultImage
		{
			get { return null; }
		}

		internal static Image LargeDefaultImage
		{
			get { return null; }
		}

		private RibbonControl Ribbon
		{
			get { return _mainForm.RibbonControl; }
		}

		/// <summary>
		/// True for a control switched off apart from its command state: a custom control whose
		/// Enabled is false.
		/// </summary>
		public bool IsDisabled(CommandBarControl ctl)
		{
			CommandBarCustomControl custom = ctl as CommandBarCustomControl;
			return custom != null && !custom.Enabled;
		}

		/// <summary>
		/// A popup is enabled unless it has controls and none of its visible ones can be used
		/// (buttons by their command state, sub-popups by this rule). An empty popup may be filled
		/// when it opens, so it counts as enabled.
		/// </summary>
		public static bool IsPopupEnabled(CommandBarPopup popup)
		{
			if (popup.Controls.Count == 0)
				return true;

			foreach (CommandBarControl ctl in popup.Controls)
			{
				if (!ctl.Visible || ctl == popup || ctl is CommandBarSeparator || ctl is CommandBarHeader)
					continue;

				bool enabled, check;
				GetControlState(ctl, out enabled, out check);
				if (enabled)
					return true;
			}
			return false;
		}

		public static void GetControlState(CommandBarControl ctl, out bool enabled, out bool check)
		{
			string caption;
			GetControlState(ctl, out enabled, out check, out caption);
		}

		/// <summary>
		/// A button's state comes from its UpdateCommandUI handlers, a popup's from IsPopupEnabled.
		/// </summary>
		public static void GetControlState(CommandBarControl ctl, out bool enabled, out bool pressed, out string caption)
		{
			enabled = true;
			pressed = false;
			caption = null;
			CommandBarButton button = ctl as CommandBarButton;
			if (button != null)
			{
				bool visible;
				EventDispatcher.RaiseUpdateUI(button, out enabled, out pressed, out caption, out visible);
			}
			else if (ctl is CommandBarPopup)
			{
				enabled = IsPopupEnabled((CommandBarPopup)ctl);
			}

			if (_instance != null && _instance.IsDisabled(ctl))
				enabled = false;
			caption = caption ?? ctl.Caption ?? "";
		}

		public IToolbarControl CreateStandAloneToolBar(CommandBar commandBar)
		{
			ToolBar toolBar = new ToolBar(commandBar, false);
			_toolBars.Add(toolBar);
			toolBar.Disposed += (s, e) => _toolBars.Remove(toolBar);
			return toolBar;
		}

		public void UpdateUI()
		{
			Ribbon.OnIdle();
			foreach (ToolBar toolBar in _toolBars.ToList())
				toolBar.OnIdle();
			// A collapsed group opened as a popup shows its own copy of the controls.
			foreach (RibbonGroupPopup popup in Application.OpenForms.OfType<RibbonGroupPopup>().ToList())
				popup.OnIdle();
		}

		public void ControlChanged(CommandBarControl control)
		{
			Ribbon.InvalidateGroup(control);
			foreach (ToolBar toolBar in _toolBars.ToList())
				LayOut(toolBar);
		}

		public void RibbonGroupChanged(RibbonGroup group)
		{
			Ribbon.InvalidateGroup(group);
		}

		public void RibbonTabsChanged()
		{
			Ribbon.InvalidateTabList();
		}

		public void ContextualTabsChanged()
		{
			Ribbon.OnVisibleContextTabGroupsChanged();
		}

		public void QuickAccessToolBarChanged()
		{
			// Before RibbonControl.Init the quick access toolbar does not exist yet.
			if (Ribbon.QuickAccessToolbar != null)
				LayOut(Ribbon.QuickAccessToolbar);
		}

		public void RibbonMinimizedChanged()
		{
			Ribbon.MinimizeRibbon(UIEnvironment.RibbonMinimized);
		}

		public void BackstageVisibleChanged()
		{
			Ribbon.OnBackstageVisibleChanged();
		}

		/// <summary>
		/// Lets the ribbon see every message first, for its keytips and to close a temporarily
		/// expanded minimized ribbon on a click elsewhere. F1 while a screen tip shows asks for its
		/// help.
		/// </summary>
		public bool PreFilterMessage(ref Message m)
		{
			ScreenTip tip = ScreenTip.ActiveToolTip;
			if (m.Msg == Win32.WM.KEYDOWN && m.WParam.ToInt32() == (int)Keys.F1 && tip != null && tip.CanHandleF1())
				return tip.HandleF1();
			return !_mainForm.IsDisposed && Ribbon.PreFilterMessage(m);
		}

		private static void LayOut(ToolBar toolBar)
		{
			toolBar.NeedLayout();
			toolBar.DoLayout();
			toolBar.Invalidate();
		}
	}
}
