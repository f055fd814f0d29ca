// Stand-in for the host's add-in API (outside code that can't be had here): the environment's
// global state (ribbon, windows, status bar, menus, style) and its events.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using ValleTia.EnvironmentAPI;

namespace ABB.Robotics.RobotStudio.Environment
{
	/// <summary>Raised when the application closes; the returned task is waited for.</summary>
	public delegate System.Threading.Tasks.Task ExitedEventHandler(object sender, EventArgs e);

	/// <summary>The environment. Its members are static; an instance only lets it be a property type.</summary>
	public class UIEnvironment
	{
		private static RibbonTab _activeRibbonTab, _activeNonContextualRibbonTab;
		private static bool _backstageVisible, _ribbonMinimized;

		internal UIEnvironment()
		{
		}

		public static WindowCollection Windows { get; } = new WindowCollection();
		public static MainWindow MainWindow { get; } = new MainWindow();
		public static ApplicationStatusBar StatusBar { get; } = new ApplicationStatusBar();
		public static ApplicationMenu ApplicationMenu { get; } = new ApplicationMenu();
		public static VisualStyle VisualStyle { get; } = new VisualStyle();

		public static ApiCollection<RibbonTab> RibbonTabs { get; } =
			new ApiCollection<RibbonTab>((t, added) => Setup.CommandBarManager?.RibbonTabsChanged());

		public static ApiCollection<RibbonContextualTabGroup> RibbonContextualTabGroups { get; } =
			new ApiCollection<RibbonContextualTabGroup>((g, added) => { if (g.Visible) Setup.CommandBarManager?.ContextualTabsChanged(); });

		/// <summary>The contextual tab groups currently shown.</summary>
		public static IEnumerable<RibbonContextualTabGroup> VisibleRibbonContextualTabs
		{
			get { return RibbonContextualTabGroups.Where(g => g.Visible).ToList(); }
		}

		internal static bool IsContextualTab(RibbonTab tab)
		{
			return RibbonContextualTabGroups.Any(g => g.RibbonTabs.Contains(tab));
		}

		public static RibbonTab ActiveRibbonTab
		{
			get { return _activeRibbonTab; }
			set
			{
				if (_activeRibbonTab == value)
					return;
				_activeRibbonTab = value;
				if (value != null && !IsContextualTab(value))
					_activeNonContextualRibbonTab = value;
				ActiveRibbonTabChanged?.Invoke(null, EventArgs.Empty);
			}
		}

		/// <summary>The active tab, or while a contextual tab is active, the normal tab active before it.</summary>
		public static RibbonTab ActiveNonContextualRibbonTab
		{
			get { return _activeNonContextualRibbonTab; }
		}

		public static event EventHandler ActiveRibbonTabChanged;

		public static bool BackstageVisible
		{
			get { return _backstageVisible; }
			set
			{
				if (_backstageVisible == value)
					return;
				_backstageVisible = value;
				Setup.CommandBarManager?.BackstageVisibleChanged();
			}
		}

		public static bool RibbonMinimized
		{
			get { return _ribbonMinimized; }
			set
			{
				if (_ribbonMinimized == value)
					return;
				_ribbonMinimized = value;
				Setup.CommandBarManager?.RibbonMinimizedChanged();
			}
		}

		public static CommandBar QuickAccessToolBar { get; } = new CommandBar("QuickAccessToolBar");

		/// <summary>Commands offered in the Quick Access Toolbar's customize menu.</summary>
		public static CommandBarControlCollection QuickAccessCandidates { get; } = new CommandBarControlCollection(null);

		/// <summary>Zoom given to new zoomable document windows.</summary>
		public static double DefaultWindowZoom { get; set; } = 1.0;

		/// <summary>Document windows of one category share a tab row.</summary>
		public static bool GroupDocumentWindows { get; set; }

		public static bool ShowScreenTips { get; set; } = true;

		public static event EventHandler<ExecutingCommandEventArgs> ExecutingCommand;
		public static event EventHandler<ExecuteCommandEventArgs> ExecutedCommand;
		/// <summary>Raised when the application is idle, after command states were updated.</summary>
		public static event EventHandler Idle;
		/// <summary>Raised before the main window closes; setting Cancel keeps it open.</summary>
		public static event CancelEventHandler Exiting;
		public static event ExitedEventHandler Exited;

		public static void LoadWindowConfiguration(TextReader reader)
		{
			Setup.WindowManager?.LoadWindowConfiguration(reader);
		}

		public static void SaveWindowConfiguration(TextWriter writer)
		{
			Setup.WindowManager?.SaveWindowConfiguration(writer);
		}

		internal static void RaiseExecutingCommand(ExecutingCommandEventArgs e)
		{
			ExecutingCommand?.Invoke(null, e);
		}

		internal static void RaiseExecutedCommand(ExecuteCommandEventArgs e)
		{
			ExecutedCommand?.Invoke(null, e);
		}

		internal static void RaiseIdle()
		{
			Idle?.Invoke(null, EventArgs.Empty);
		}

		internal static bool RaiseExiting()
		{
			var e = new CancelEventArgs();
			Exiting?.Invoke(null, e);
			return e.Cancel;
		}

		internal static System.Threading.Tasks.Task[] RaiseExited()
		{
			if (Exited == null)
				return new System.Threading.Tasks.Task[0];
			return Exited.GetInvocationList().Cast<ExitedEventHandler>()
				.Select(h => h(null, EventArgs.Empty)).Where(t => t != null).ToArray();
		}
	}

	public enum Theme
	{
		Blue,
		Black,
		Silver,
		Office2010Black,
		Vs10,
		VS2013Light
	}

	public class VisualStyle
	{
		private Theme _theme;

		internal VisualStyle()
		{
		}

		public Theme Theme
		{
			get { return _theme; }
			set
			{
				_theme = value;
				// The framework takes on the theme before add-ins hear of it.
				Setup.WindowManager?.ThemeChanged();
				ThemeChanged?.Invoke(this, EventArgs.Empty);
			}
		}

		/// <summary>The key colours of the current theme, as set by the framework.</summary>
		public System.Drawing.Color[] Colors { get; internal set; } = new System.Drawing.Color[0];

		public event EventHandler ThemeChanged;
	}

	/// <summary>A page of the options dialog.</summary>
	public interface IOptionsPage
	{
		string Id { get; }
		string Caption { get; }
		string GroupCaption { get; }
		string Description { get; }
		System.Windows.Forms.Control PageControl { get; }
		bool Modified { get; }
		bool HasErrors();
		void Apply();
		void Reset();
		void SetDefault();
	}

	/// <summary>The File tab: its commands and pages (backstage) and the options pages.</summary>
	public class ApplicationMenu
	{
		private CommandBarControl _activeBackstageControl;

		internal ApplicationMenu()
		{
		}

		public CommandBarControlCollection Controls { get; } = new CommandBarControlCollection(null);
		public ApiCollection<IOptionsPage> OptionsPages { get; } = new ApiCollection<IOptionsPage>(null);

		/// <summary>The backstage page shown.</summary>
		public CommandBarControl ActiveBackstageControl
		{
			get { return _activeBackstageControl; }
			set
			{
				if (_activeBackstageControl == value)
					return;
				_activeBackstageControl = value;
				ActiveBackstageControlChanged?.Invoke(this, EventArgs.Empty);
			}
		}

		public event EventHandler ActiveBackstageControlChanged;

		/// <summary>Opens the options dialog at the page with the id, or at the last page for "".</summary>
		public void LaunchOptionsPage(string id)
		{
			Setup.WindowManager?.LaunchOptionsPage(id);
		}
	}
}
