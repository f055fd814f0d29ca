// Stand-in for the host's add-in API (outside code that can't be had here): popups (menus,
// context menus, galleries), button groups, combo boxes and toolbars.
using System;
using System.Collections.Generic;
using System.Drawing;
using ValleTia.EnvironmentAPI;

namespace ABB.Robotics.RobotStudio.Environment
{
	/// <summary>A menu: a list of controls, optionally with a button that runs on click.</summary>
	public class CommandBarPopup : CommandBarControl
	{
		private CommandBarButton _clickButton;

		public CommandBarPopup(string id) : this(id, null)
		{
		}

		public CommandBarPopup(string id, string caption) : base(id, caption)
		{
			Controls = new CommandBarControlCollection((c, added) => OnChanged());
		}

		public CommandBarControlCollection Controls { get; }

		/// <summary>When set, clicking the popup runs this button; the arrow opens the menu.</summary>
		public CommandBarButton ClickButton
		{
			get { return _clickButton; }
			set { _clickButton = value; OnChanged(); }
		}

		public bool ShowDisabledItems { get; set; } = true;

		/// <summary>Raised before the popup opens, so handlers can fill it.</summary>
		public event EventHandler UpdateContent;

		internal void RaiseUpdateContent()
		{
			UpdateContent?.Invoke(this, EventArgs.Empty);
		}
	}

	public class CommandBarContextPopup : CommandBarPopup
	{
		public CommandBarContextPopup(string id) : base(id)
		{
		}

		/// <summary>Shown in bold.</summary>
		public CommandBarButton DefaultButton { get; set; }
	}

	public enum GalleryTextPosition
	{
		Bottom,
		Right
	}

	/// <summary>A popup that shows its gallery controls as a grid above its normal controls.</summary>
	public class CommandBarGalleryPopup : CommandBarPopup
	{
		public CommandBarGalleryPopup(string id, string caption) : base(id, caption)
		{
			GalleryControls = new CommandBarControlCollection((c, added) => OnChanged());
		}

		public CommandBarControlCollection GalleryControls { get; }
		public Size GalleryItemSize { get; set; } = new Size(64, 64);
		public GalleryTextPosition GalleryTextPosition { get; set; }
		public int NumberOfColumns { get; set; } = 3;
		public int NumberOfTextLines { get; set; } = 1;
	}

	public class DisplayCommandGroupEventArgs : EventArgs
	{
		internal List<CommandBarButtonGroupItem> Items { get; } = new List<CommandBarButtonGroupItem>();

		public void AddItem(string caption, object tag, bool isChecked)
		{
			Items.Add(new CommandBarButtonGroupItem { Caption = caption, Tag = tag, IsChecked = isChecked, IsEnabled = true });
		}

		/// <summary>An item without caption stands for a separator.</summary>
		public void AddSeparator()
		{
			Items.Add(new CommandBarButtonGroupItem());
		}
	}

	public class CommandGroupExecuteCommandEventArgs : EventArgs
	{
		public CommandGroupExecuteCommandEventArgs(object tag)
		{
			Tag = tag;
		}

		/// <summary>The tag of the clicked item.</summary>
		public object Tag { get; }
	}

	public delegate void DisplayCommandGroupEventHandler(object sender, DisplayCommandGroupEventArgs e);
	public delegate void CommandGroupExecuteCommandEventHandler(object sender, CommandGroupExecuteCommandEventArgs e);

	/// <summary>A run of items that handlers supply each time the menu or gallery is built.</summary>
	public class CommandBarButtonGroup : CommandBarControl
	{
		public CommandBarButtonGroup(string id) : base(id, null)
		{
		}

		/// <summary>When false, items tagged with a button show and run that button.</summary>
		public bool HandleButtons { get; set; }

		public event DisplayCommandGroupEventHandler DisplayCommandGroup;
		public event CommandGroupExecuteCommandEventHandler ExecuteCommand;

		internal void RaiseDisplayCommandGroup(DisplayCommandGroupEventArgs e)
		{
			DisplayCommandGroup?.Invoke(this, e);
		}

		internal void RaiseExecuteCommand(CommandGroupExecuteCommandEventArgs e)
		{
			ExecuteCommand?.Invoke(this, e);
		}
	}

	public class CommandBarComboBoxItem
	{
		public CommandBarComboBoxItem(string text, CommandBarButton clickButton = null)
		{
			Text = text;
			ClickButton = clickButton;
		}

		public string Text { get; }
		/// <summary>When set, the item is left out while this button is disabled.</summary>
		public CommandBarButton ClickButton { get; }
	}

	public class CommandBarComboBox : CommandBarControl
	{
		private int _selectedIndex = -1;
		private int _width = 100;

		public CommandBarComboBox(string id, string caption) : base(id, caption)
		{
			Items = new ApiCollection<CommandBarComboBoxItem>((i, added) => OnChanged());
		}

		public ApiCollection<CommandBarComboBoxItem> Items { get; }

		public int SelectedIndex
		{
			get { return _selectedIndex; }
			set
			{
				if (_selectedIndex == value)
					return;
				_selectedIndex = value;
				OnChanged();
				SelectedIndexChanged?.Invoke(this, EventArgs.Empty);
			}
		}

		/// <summary>Width in pixels at 96 dpi.</summary>
		public int Width
		{
			get { return _width; }
			set { _width = value; OnChanged(); }
		}

		public event EventHandler SelectedIndexChanged;
		/// <summary>Raised before the list opens, so handlers can fill Items.</summary>
		public event EventHandler DropDown;

		internal void RaiseDropDown()
		{
			DropDown?.Invoke(this, EventArgs.Empty);
		}
	}

	/// <summary>A toolbar's list of controls.</summary>
	public class CommandBar
	{
		private bool _enabled = true;

		public CommandBar(string id)
		{
			Id = id;
			Controls = new CommandBarControlCollection((c, added) => OnChanged());
		}

		public string Id { get; }
		public CommandBarControlCollection Controls { get; }

		public bool Enabled
		{
			get { return _enabled; }
			set { _enabled = value; OnChanged(); }
		}

		private void OnChanged()
		{
			if (this == UIEnvironment.QuickAccessToolBar)
				Setup.CommandBarManager?.QuickAccessToolBarChanged();
		}
	}
}
