// Stand-in for the host's add-in API (outside code that can't be had here): the framework asks
// it to raise the API objects' events (commands, command state, menus, panes, exit, activation).
using System.Threading.Tasks;
using ABB.Robotics.RobotStudio.Environment;

namespace ValleTia.EnvironmentAPI
{
	public static class EventDispatcher
	{
		public static Task<bool> RaiseExecuteCommandAsync(CommandBarButton button)
		{
			return RaiseExecuteCommandAsync(button, ExecuteCommandReason.Click, null);
		}

		/// <summary>Runs the command unless an ExecutingCommand handler cancels; true when it ran.</summary>
		public static Task<bool> RaiseExecuteCommandAsync(CommandBarButton button, ExecuteCommandReason reason, string popupId)
		{
			if (button == null)
				return Task.FromResult(false);
			var executing = new ExecutingCommandEventArgs(button, reason);
			UIEnvironment.RaiseExecutingCommand(executing);
			if (executing.Cancel)
				return Task.FromResult(false);
			var e = new ExecuteCommandEventArgs(button, reason, popupId);
			button.RaiseExecuteCommand(e);
			UIEnvironment.RaiseExecutedCommand(e);
			return Task.FromResult(true);
		}

		public static void RaiseUpdateUI(CommandBarButton button, out bool enabled, out bool isChecked)
		{
			string text;
			bool visible;
			RaiseUpdateUI(button, out enabled, out isChecked, out text, out visible);
		}

		/// <summary>The button's state: its defaults, as changed by its UpdateCommandUI handlers.</summary>
		public static void RaiseUpdateUI(CommandBarButton button, out bool enabled, out bool isChecked, out string text, out bool visible)
		{
			var e = new UpdateCommandUIEventArgs { Enabled = button.DefaultEnabled, Text = button.Caption, Visible = button.Visible };
			button.RaiseUpdateCommandUI(e);
			enabled = e.Enabled;
			isChecked = e.Checked;
			text = e.Text;
			visible = e.Visible;
		}

		/// <summary>The group's items, as its DisplayCommandGroup handlers supply them.</summary>
		public static CommandBarButtonGroupItem[] RaiseDisplayCommandGroup(CommandBarButtonGroup group)
		{
			var e = new DisplayCommandGroupEventArgs();
			group.RaiseDisplayCommandGroup(e);
			return e.Items.ToArray();
		}

		/// <summary>An item tagged with a button runs that button unless the group handles its buttons itself.</summary>
		public static void RaiseCommandGroupClick(CommandBarButtonGroup group, object tag)
		{
			var button = tag as CommandBarButton;
			if (button != null && !group.HandleButtons)
				RaiseExecuteCommandAsync(button);
			else
				group.RaiseExecuteCommand(new CommandGroupExecuteCommandEventArgs(tag));
		}

		public static void RaiseTrackCommandBarControl(CommandBarControl control, CommandBarPopup popup, object tag, bool enabled, ref string text, ref string disabledReason)
		{
			var e = new TrackCommandBarControlEventArgs(popup, tag, enabled, text, disabledReason);
			control.RaiseTrack(e);
			text = e.Text;
			disabledReason = e.DisabledReason;
		}

		public static void RaiseUpdateContent(CommandBarPopup popup)
		{
			popup.RaiseUpdateContent();
		}

		public static void RaiseComboDropDown(CommandBarComboBox comboBox)
		{
			comboBox.RaiseDropDown();
		}

		public static void RaiseClick(StatusBarPane pane)
		{
			pane.RaiseClick();
		}

		public static void RaiseDoubleClick(StatusBarPane pane)
		{
			pane.RaiseDoubleClick();
		}

		/// <summary>True when a handler cancels the exit.</summary>
		public static bool RaiseExiting()
		{
			return UIEnvironment.RaiseExiting();
		}

		/// <summary>The tasks the Exited handlers returned.</summary>
		public static Task[] RaiseExited()
		{
			return UIEnvironment.RaiseExited();
		}

		public static void RaiseActiveWindowChanged()
		{
			Window.RaiseActiveWindowChanged();
		}

		public static void RaiseActiveDocumentWindowChanged()
		{
			DocumentWindow.RaiseActiveDocumentWindowChanged();
		}
	}
}
