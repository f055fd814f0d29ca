// Stand-in for the host's add-in API (outside code that can't be had here): ribbon tabs, groups,
// contextual tab groups and the per-size layout of a group's controls.
using System.Collections.Generic;
using System.Drawing;
using ValleTia.EnvironmentAPI;

namespace ABB.Robotics.RobotStudio.Environment
{
	/// <summary>How a control is laid out in a ribbon group at one size.</summary>
	public enum RibbonControlLayout
	{
		Large,
		SmallTriple,
		SmallTripleNoText,
		SmallDoubleLabel,
		SmallDoubleLabelNoText,
		SmallColumn,
		SmallColumnNoText,
		SmallColumnNoTextInGallery,
		GalleryInGroup,
		Hide
	}

	public class RibbonTab
	{
		private string _caption;
		private bool _visible = true, _flash;

		public RibbonTab(string id, string caption)
		{
			Id = id;
			_caption = caption;
			Groups = new ApiCollection<RibbonGroup>((g, added) => Changed());
		}

		public string Id { get; }

		public string Caption
		{
			get { return _caption; }
			set { _caption = value; Changed(); }
		}

		public bool Visible
		{
			get { return _visible; }
			set { _visible = value; Changed(); }
		}

		/// <summary>Makes the tab caption flash to draw attention.</summary>
		public bool Flash
		{
			get { return _flash; }
			set { _flash = value; Changed(); }
		}

		public ApiCollection<RibbonGroup> Groups { get; }

		/// <summary>The order in which groups shrink when space runs out; empty means tab order.</summary>
		public List<RibbonGroup> GroupCompactingOrder { get; } = new List<RibbonGroup>();

		private static void Changed()
		{
			Setup.CommandBarManager?.RibbonTabsChanged();
		}
	}

	public class RibbonGroup
	{
		private static readonly RibbonControlLayout[] _defaultLayout = { RibbonControlLayout.Large, RibbonControlLayout.SmallTriple, RibbonControlLayout.SmallTripleNoText };
		private readonly Dictionary<CommandBarControl, RibbonControlLayout[]> _layouts = new Dictionary<CommandBarControl, RibbonControlLayout[]>();
		private string _caption;
		private Image _image, _largeImage;
		private CommandBarButton _button;

		public RibbonGroup(string id, string caption)
		{
			Id = id;
			_caption = caption;
			Controls = new CommandBarControlCollection((c, added) => Changed());
		}

		public string Id { get; }

		public string Caption
		{
			get { return _caption; }
			set { _caption = value; Changed(); }
		}

		public Image Image
		{
			get { return _image; }
			set { _image = value; Changed(); }
		}

		public Image LargeImage
		{
			get { return _largeImage; }
			set { _largeImage = value; Changed(); }
		}

		/// <summary>The small launcher button in the group's caption, or null.</summary>
		public CommandBarButton Button
		{
			get { return _button; }
			set { _button = value; Changed(); }
		}

		public CommandBarControlCollection Controls { get; }

		/// <summary>The control's layout at large, medium and small group size.</summary>
		public RibbonControlLayout[] GetControlLayout(CommandBarControl control)
		{
			RibbonControlLayout[] layout;
			return _layouts.TryGetValue(control, out layout) ? layout : _defaultLayout;
		}

		public void SetControlLayout(CommandBarControl control, RibbonControlLayout large, RibbonControlLayout medium, RibbonControlLayout small)
		{
			_layouts[control] = new[] { large, medium, small };
			Changed();
		}

		/// <summary>Whether the control shows at large, medium and small group size: always, nothing hides one.</summary>
		public bool[] GetControlVisibility(CommandBarControl control)
		{
			return new[] { true, true, true };
		}

		private void Changed()
		{
			Setup.CommandBarManager?.RibbonGroupChanged(this);
		}
	}

	/// <summary>Tabs that show, under a coloured caption, only while the group is visible.</summary>
	public class RibbonContextualTabGroup
	{
		private bool _visible;

		public RibbonContextualTabGroup(string caption, Color color)
		{
			Caption = caption;
			Color = color;
			RibbonTabs = new ApiCollection<RibbonTab>((t, added) => { if (_visible) Changed(); });
		}

		public string Caption { get; }
		public Color Color { get; }
		public ApiCollection<RibbonTab> RibbonTabs { get; }

		public bool Visible
		{
			get { return _visible; }
			set
			{
				if (_visible == value)
					return;
				_visible = value;
				// Hiding the group moves the selection off its tabs.
				if (!value && RibbonTabs.Contains(UIEnvironment.ActiveRibbonTab))
					UIEnvironment.ActiveRibbonTab = UIEnvironment.ActiveNonContextualRibbonTab;
				Changed();
			}
		}

		private static void Changed()
		{
			Setup.CommandBarManager?.ContextualTabsChanged();
		}
	}
}
