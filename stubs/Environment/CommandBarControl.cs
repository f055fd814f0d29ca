// Stand-in for the host's add-in API (outside code that can't be had here): the command bar
// control base class and the simple kinds (separator, header, custom control).
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using ValleTia.EnvironmentAPI;

namespace ABB.Robotics.RobotStudio.Environment
{
	/// <summary>A command shown in the ribbon, menus and toolbars. Registered by its id.</summary>
	public abstract class CommandBarControl
	{
		private static readonly Dictionary<string, CommandBarControl> _registry = new Dictionary<string, CommandBarControl>();
		private string _caption, _helpText;
		private Image _image, _largeImage;
		private bool _visible = true;

		protected CommandBarControl(string id, string caption)
		{
			Id = id;
			_caption = caption;
			// A later control with the same id replaces the earlier one.
			if (id != null)
				_registry[id] = this;
		}

		internal static CommandBarControl Lookup(string id)
		{
			CommandBarControl ctl;
			_registry.TryGetValue(id ?? "", out ctl);
			return ctl;
		}

		public string Id { get; }

		public string Caption
		{
			get { return _caption; }
			set { _caption = value; OnChanged(); }
		}

		public string HelpText
		{
			get { return _helpText; }
			set { _helpText = value; OnChanged(); }
		}

		public string HelpId { get; set; }

		public Image Image
		{
			get { return _image; }
			set { _image = value; OnChanged(); }
		}

		public Image LargeImage
		{
			get { return _largeImage; }
			set { _largeImage = value; OnChanged(); }
		}

		public Image ScreenTipImage { get; set; }

		public object Tag { get; set; }

		public bool Visible
		{
			get { return _visible; }
			set { _visible = value; OnChanged(); }
		}

		/// <summary>Raised while the pointer rests on the control; handlers may change the tip texts.</summary>
		public event EventHandler<TrackCommandBarControlEventArgs> TrackCommandBarControl;

		internal void RaiseTrack(TrackCommandBarControlEventArgs e)
		{
			TrackCommandBarControl?.Invoke(this, e);
		}

		/// <summary>Tells the framework that caption, image, visibility or children changed.</summary>
		protected void OnChanged()
		{
			Setup.CommandBarManager?.ControlChanged(this);
		}
	}

	public class TrackCommandBarControlEventArgs : EventArgs
	{
		internal TrackCommandBarControlEventArgs(CommandBarPopup popup, object tag, bool enabled, string text, string disabledReason)
		{
			Popup = popup;
			Tag = tag;
			Enabled = enabled;
			Text = text;
			DisabledReason = disabledReason;
		}

		public CommandBarPopup Popup { get; }
		public object Tag { get; }
		public bool Enabled { get; }
		public string Text { get; set; }
		public string DisabledReason { get; set; }
	}

	public class CommandBarSeparator : CommandBarControl
	{
		public CommandBarSeparator() : base(null, null)
		{
		}
	}

	/// <summary>A caption line in a menu.</summary>
	public class CommandBarHeader : CommandBarControl
	{
		public CommandBarHeader(string caption) : base(null, caption)
		{
		}
	}

	/// <summary>Hosts a Windows Forms control, e.g. a backstage page.</summary>
	public class CommandBarCustomControl : CommandBarControl
	{
		private bool _enabled = true;

		public CommandBarCustomControl(string id, string caption, Control control) : base(id, caption)
		{
			Control = control;
		}

		public Control Control { get; }

		public bool Enabled
		{
			get { return _enabled; }
			set { _enabled = value; OnChanged(); }
		}
	}
}
