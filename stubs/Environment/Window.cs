// Stand-in for the host's add-in API (outside code that can't be had here): tool and document
// windows, the window list and the main window; changes are passed to the window manager.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using ValleTia.EnvironmentAPI;

namespace ABB.Robotics.RobotStudio.Environment
{
	public enum CloseButtonBehavior
	{
		HideWindow,
		CloseWindow
	}

	/// <summary>A document window whose content can be zoomed.</summary>
	public interface IZoomableWindow
	{
		double ZoomLevel { get; set; }
	}

	/// <summary>The ribbon tabs a window or pane is bound to.</summary>
	public class TabVisibility
	{
		private readonly List<RibbonTab> _tabs = new List<RibbonTab>();

		/// <summary>Binds to (or frees from) a tab; once bound, it shows only on its tabs.</summary>
		public void SetTabVisibility(RibbonTab tab, bool visible)
		{
			_tabs.Remove(tab);
			if (visible)
				_tabs.Add(tab);
		}

		/// <summary>Unbound items show on every tab that is not contextual.</summary>
		public bool GetTabVisibility(RibbonTab tab)
		{
			if (_tabs.Count > 0)
				return _tabs.Contains(tab);
			return tab == null || !UIEnvironment.IsContextualTab(tab);
		}
	}

	public abstract class Window : TabVisibility
	{
		private Control _control;
		private string _caption, _toolTip;
		private bool _visible = true;

		internal Window(string id, Control control, string caption)
		{
			Id = id;
			_control = control;
			_caption = caption;
		}

		public string Id { get; }

		public Control Control
		{
			get { return _control; }
			set
			{
				Control prev = _control;
				_control = value;
				Setup.WindowManager?.ControlChanged(this, prev);
			}
		}

		public string Caption
		{
			get { return _caption; }
			set { _caption = value; Setup.WindowManager?.CaptionChanged(this); }
		}

		public string ToolTip
		{
			get { return _toolTip; }
			set { _toolTip = value; Setup.WindowManager?.ToolTipChanged(this); }
		}

		public bool Visible
		{
			get { return _visible; }
			set
			{
				if (_visible == value)
					return;
				_visible = value;
				Setup.WindowManager?.VisibleChanged(this);
			}
		}

		public void Activate()
		{
			Setup.WindowManager?.ActivateWindow(this, true);
		}

		/// <summary>Removes the window from UIEnvironment.Windows unless a Closing handler cancels.</summary>
		public bool Close()
		{
			var e = new CancelEventArgs();
			Closing?.Invoke(this, e);
			if (e.Cancel)
				return false;
			UIEnvironment.Windows.Remove(this);
			return true;
		}

		public event CancelEventHandler Closing;

		public static Window ActiveWindow
		{
			get { return Setup.WindowManager?.GetActiveWindow(); }
			set
			{
				if (value != null)
					Setup.WindowManager?.ActivateWindow(value, true);
			}
		}

		public static event EventHandler ActiveWindowChanged;

		internal static void RaiseActiveWindowChanged()
		{
			ActiveWindowChanged?.Invoke(null, EventArgs.Empty);
		}
	}

	public class ToolWindow : Window
	{
		private bool _autoHide;
		private Size _size = new Size(250, 250);

		public ToolWindow(string id, Control control, string caption) : base(id, control, caption)
		{
		}

		public CloseButtonBehavior CloseButtonBehavior { get; set; }

		public bool AutoHide
		{
			get { return _autoHide; }
			set
			{
				if (_autoHide == value)
					return;
				_autoHide = value;
				Setup.WindowManager?.AutoHideChanged(this);
			}
		}

		/// <summary>Size while docked.</summary>
		public Size Size
		{
			get { return _size; }
			set { _size = value; Setup.WindowManager?.WindowSizeChanged(this); }
		}

		public void Dock(DockStyle dockStyle, ToolWindow referenceWindow = null)
		{
			Setup.WindowManager?.DockWindow(this, dockStyle, referenceWindow);
		}

		public void DockTabbed(ToolWindow referenceWindow)
		{
			Setup.WindowManager?.DockWindowTabbed(this, referenceWindow);
		}

		public void Float()
		{
			Setup.WindowManager?.FloatWindow(this);
		}
	}

	public class DocumentWindow : Window
	{
		private bool _fullScreen;

		public DocumentWindow(string id, Control control, string caption) : base(id, control, caption)
		{
			StatusBarPanes = ApplicationStatusBar.CreatePaneCollection();
		}

		/// <summary>Windows of one category share a tab row when UIEnvironment.GroupDocumentWindows is set.</summary>
		public string Category { get; set; }
		/// <summary>A locked window cannot be closed or made full screen from its tab.</summary>
		public bool Locked { get; set; }
		public bool AlternateTabColor { get; set; }
		/// <summary>The menu shown from the window's tab.</summary>
		public CommandBarPopup Menu { get; set; }
		/// <summary>Panes shown in the status bar while this window is the active document.</summary>
		public ApiCollection<StatusBarPane> StatusBarPanes { get; }

		public bool FullScreen
		{
			get { return _fullScreen; }
			set
			{
				if (_fullScreen == value)
					return;
				_fullScreen = value;
				Setup.WindowManager?.FullScreenChanged(this);
			}
		}

		/// <summary>Shows a message bar above the window.</summary>
		public void ShowNotificationArea(Image image, string text, CommandBarPopup menuPopup, string helpId)
		{
			Setup.WindowManager?.ShowNotificationArea(image, text, menuPopup, helpId, this);
		}

		public void HideNotificationArea()
		{
			Setup.WindowManager?.HideNotificationArea();
		}

		public static DocumentWindow ActiveDocumentWindow
		{
			get { return Setup.WindowManager?.GetActiveDocumentWindow(); }
		}

		public static event EventHandler ActiveDocumentWindowChanged;

		internal static void RaiseActiveDocumentWindowChanged()
		{
			ActiveDocumentWindowChanged?.Invoke(null, EventArgs.Empty);
		}
	}

	public class WindowCollectionChangedEventArgs : EventArgs
	{
		public WindowCollectionChangedEventArgs(Window window)
		{
			Window = window;
		}

		public Window Window { get; }
	}

	/// <summary>The open windows. Adding shows a window, removing closes it.</summary>
	public class WindowCollection : ApiCollection<Window>
	{
		private DockStyle _dockStyle = DockStyle.Left;
		private ToolWindow _refWindow;
		private bool _tab;

		internal WindowCollection() : base(null)
		{
		}

		/// <summary>Adds a tool window docked at an edge, or tabbed with refWindow when tab is true.</summary>
		public void Add(ToolWindow window, DockStyle dockStyle, ToolWindow refWindow = null, bool tab = false)
		{
			_dockStyle = dockStyle;
			_refWindow = refWindow;
			_tab = tab;
			try
			{
				Add(window);
			}
			finally
			{
				_dockStyle = DockStyle.Left;
				_refWindow = null;
				_tab = false;
			}
		}

		protected override void InsertItem(int index, Window item)
		{
			base.InsertItem(index, item);
			Setup.WindowManager?.WindowAdded(item, _dockStyle, _refWindow, _tab);
		}

		protected override void RemoveItem(int index)
		{
			Window item = this[index];
			base.RemoveItem(index);
			Setup.WindowManager?.WindowRemoved(item);
			Removed?.Invoke(this, new WindowCollectionChangedEventArgs(item));
		}

		public event EventHandler<WindowCollectionChangedEventArgs> Removed;
	}

	/// <summary>The application's main window.</summary>
	public class MainWindow : IWin32Window
	{
		internal MainWindow()
		{
		}

		private static Form Form
		{
			get { return Setup.WindowManager?.GetMainForm(); }
		}

		public IntPtr Handle
		{
			get { return Form != null ? Form.Handle : IntPtr.Zero; }
		}

		public string Caption
		{
			get { return Form?.Text; }
			set { if (Form != null) Form.Text = value; }
		}
	}
}
