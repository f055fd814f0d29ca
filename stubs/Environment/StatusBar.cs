// Stand-in for the host's add-in API (outside code that can't be had here): the status bar and
// its panes; changes are passed to the status bar manager.
using System;
using System.Drawing;
using System.Windows.Forms;
using ValleTia.EnvironmentAPI;

namespace ABB.Robotics.RobotStudio.Environment
{
	public enum StatusBarPaneAutoSizeMode
	{
		/// <summary>The pane grows to fit its content but does not shrink.</summary>
		GrowOnly,
		/// <summary>The pane follows its content's width both ways.</summary>
		MatchChildControl
	}

	public class ApplicationStatusBar
	{
		private string _text;

		internal ApplicationStatusBar()
		{
			Panes = CreatePaneCollection();
		}

		internal static ApiCollection<StatusBarPane> CreatePaneCollection()
		{
			return new ApiCollection<StatusBarPane>((pane, added) =>
			{
				if (added)
					Setup.StatusBarManager?.PaneAdded(pane);
				else
					Setup.StatusBarManager?.PaneRemoved(pane);
			});
		}

		/// <summary>Free text shown at the left.</summary>
		public string Text
		{
			get { return _text; }
			set { _text = value; Setup.StatusBarManager?.TextChanged(null); }
		}

		public ApiCollection<StatusBarPane> Panes { get; }
	}

	public class StatusBarPane : TabVisibility
	{
		private string _text;
		private Control _control;
		private Point _controlOffset;
		private bool _showBorder = true, _autoSize;
		private Color _backColor = Color.Empty, _foreColor = Color.Empty;
		private HorizontalAlignment _textAlignment;
		private StatusBarPaneAutoSizeMode _autoSizeMode;
		private int _width = 100;

		public StatusBarPane(string id)
		{
			Id = id;
		}

		public string Id { get; }

		public string Text
		{
			get { return _text; }
			set { _text = value; Setup.StatusBarManager?.TextChanged(this); }
		}

		/// <summary>A control shown in the pane instead of the text.</summary>
		public Control Control
		{
			get { return _control; }
			set { _control = value; Setup.StatusBarManager?.ControlChanged(this); }
		}

		public Point ControlOffset
		{
			get { return _controlOffset; }
			set { _controlOffset = value; Setup.StatusBarManager?.ControlChanged(this); }
		}

		public bool ShowBorder
		{
			get { return _showBorder; }
			set { _showBorder = value; Setup.StatusBarManager?.AppearanceChanged(this); }
		}

		public Color BackColor
		{
			get { return _backColor; }
			set { _backColor = value; Setup.StatusBarManager?.AppearanceChanged(this); }
		}

		public Color ForeColor
		{
			get { return _foreColor; }
			set { _foreColor = value; Setup.StatusBarManager?.AppearanceChanged(this); }
		}

		public HorizontalAlignment TextAlignment
		{
			get { return _textAlignment; }
			set { _textAlignment = value; Setup.StatusBarManager?.AppearanceChanged(this); }
		}

		public bool AutoSize
		{
			get { return _autoSize; }
			set { _autoSize = value; Setup.StatusBarManager?.SizeChanged(this); }
		}

		public StatusBarPaneAutoSizeMode AutoSizeMode
		{
			get { return _autoSizeMode; }
			set { _autoSizeMode = value; Setup.StatusBarManager?.SizeChanged(this); }
		}

		/// <summary>Width when AutoSize is off.</summary>
		public int Width
		{
			get { return _width; }
			set { _width = value; Setup.StatusBarManager?.SizeChanged(this); }
		}

		public event EventHandler Click;
		public event EventHandler DoubleClick;

		internal void RaiseClick()
		{
			Click?.Invoke(this, EventArgs.Empty);
		}

		internal void RaiseDoubleClick()
		{
			DoubleClick?.Invoke(this, EventArgs.Empty);
		}
	}
}
