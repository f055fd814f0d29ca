// Stand-in for the host's add-in API (outside code that can't be had here): the command button,
// its events and their arguments.
using System;
using System.ComponentModel;
using System.Windows.Forms;
using ValleTia.EnvironmentAPI;

namespace ABB.Robotics.RobotStudio.Environment
{
	public enum ExecuteCommandReason
	{
		Click,
		Button
	}

	public class ExecuteCommandEventArgs : EventArgs
	{
		public ExecuteCommandEventArgs(CommandBarButton button, ExecuteCommandReason reason, string popupId)
		{
			Button = button;
			Reason = reason;
			PopupId = popupId;
		}

		public CommandBarButton Button { get; }
		public ExecuteCommandReason Reason { get; }
		/// <summary>Id of the gallery or menu the command was run from, or null.</summary>
		public string PopupId { get; }
	}

	/// <summary>Raised before a command runs; setting Cancel stops it.</summary>
	public class ExecutingCommandEventArgs : CancelEventArgs
	{
		public ExecutingCommandEventArgs(CommandBarButton button, ExecuteCommandReason reason)
		{
			Button = button;
			Reason = reason;
		}

		public CommandBarButton Button { get; }
		public ExecuteCommandReason Reason { get; }
	}

	/// <summary>Handlers set the state the command shows; it starts from the button's defaults.</summary>
	public class UpdateCommandUIEventArgs : EventArgs
	{
		public bool Enabled { get; set; }
		public bool Checked { get; set; }
		public string Text { get; set; }
		public bool Visible { get; set; }
	}

	public delegate void ExecuteCommandEventHandler(object sender, ExecuteCommandEventArgs e);
	public delegate void UpdateCommandUIEventHandler(object sender, UpdateCommandUIEventArgs e);

	public class CommandBarButton : CommandBarControl
	{
		public CommandBarButton(string id, string caption) : base(id, caption)
		{
		}

		/// <summary>The button registered under the id, or null.</summary>
		public static CommandBarButton FromID(string id)
		{
			return Lookup(id) as CommandBarButton;
		}

		/// <summary>Enabled state when no UpdateCommandUI handler says otherwise.</summary>
		public bool DefaultEnabled { get; set; }

		public bool DisplayAsCheckBox { get; set; }

		public Keys[] KeyboardShortcuts { get; set; }

		public event ExecuteCommandEventHandler ExecuteCommand;
		public event UpdateCommandUIEventHandler UpdateCommandUI;

		/// <summary>Runs the command as a click would.</summary>
		public void Execute()
		{
			EventDispatcher.RaiseExecuteCommandAsync(this);
		}

		internal void RaiseExecuteCommand(ExecuteCommandEventArgs e)
		{
			ExecuteCommand?.Invoke(this, e);
		}

		internal void RaiseUpdateCommandUI(UpdateCommandUIEventArgs e)
		{
			UpdateCommandUI?.Invoke(this, e);
		}
	}
}
