using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.IO;
using ValleTia.StudioAppFramework.Properties;
using ABB.Robotics.RobotStudio;
using ABB.Robotics.RobotStudio.Environment;
using ValleTia.EnvironmentAPI;
using RobotStudio.API.Internal;

#pragma warning disable 0618 // obsolete methods are needed in current code

namespace ValleTia.StudioAppFramework
{
	internal class WindowManager : IWindowManager
	{
		public WindowManager()
		{
		}

		/// <summary>
		/// Initializes the window manager, and hooks it up to the main form 
		/// </summary>
		public static void Initialize()
		{
			// Initialize reads the main form's members, so MainForm must be set before this is
			// called or this line throws.
			_mdiClient = _mainForm.MdiClient;

			_instance = new WindowManager();
			// The instance is published before the command bar and status bar managers are built,
			// so Setup.WindowManager is already set while those run.
			Setup.WindowManager = _instance;
			_dockArea = _mainForm.MainDockArea;

			_cmdBarManager = new CommandBarManager(_mainForm);
			Setup.CommandBarManager = _cmdBarManager;
			Setup.StatusBarManager = new StatusBarManager(_mainForm);

			StandardCommands.AddStandardCommands();

			// Application.Idle runs the focus-to-window sync after each message burst, keeping the
			// active window in step with keyboard focus even when nothing here was called.
			Application.Idle += new EventHandler(Application_Idle);
			_mainForm.FormClosing += _mainForm_FormClosing;
			_mainForm.FormClosed += _mainForm_FormClosed;

            UIEnvironment.ActiveRibbonTabChanged += UIEnvironment_ActiveRibbonTabChanged;
        }

        private static void UIEnvironment_ActiveRibbonTabChanged(object sender, EventArgs e)
        {
            UpdateWindowVisibility();
        }

        /// <summary>
        /// Hides or shows every window for the active ribbon tab. Windows with Visible false are
        /// skipped, so they are neither shown nor hidden here.
        /// </summary>
        internal static void UpdateWindowVisibility()
        {
            var visibleWindows = new List<Window>();
            var hiddenWindows = new List<Window>();
            foreach (Window window in UIEnvironment.Windows)
            {
                if (!window.Visible)
                {
                    continue;
                }
                var isWindowStickyToRibbonTab = window.GetTabVisibility(UIEnvironment.ActiveRibbonTab);
                if (isWindowStickyToRibbonTab)
                {
                    visibleWindows.Add(window);
                }
                else
                {
                    hiddenWindows.Add(window);
                }
            }
            //Need to change the visibility of MDI Child windows from underlying "BaseView" class so call update after other windows
            foreach (Window window in visibleWindows)
            {
                var docWindow = window as DocumentWindow;
                if (docWindow != null)
                {
                    _mdiClient.UpdateWindowVisibility(window);
                }
            }
            foreach (Window window in hiddenWindows)
            {
                var docWindow = window as DocumentWindow;
                if (docWindow != null)
                {
                    _mdiClient.UpdateWindowVisibility(window);
                }
                else
                {
                    // Anything not a DocumentWindow is cast to ToolWindow, so a third Window
                    // subtype would throw InvalidCastException here.
                    ToolWindow toolWindow = (ToolWindow)window;
                    if (window.Control != null)
                        window.Control.Visible = false;
                }
            }

            _mainForm.UpdateAutoHideVisibility();
            _dockArea.UpdateVisibility();
            _dockArea.Refresh();
        }

        public static Form MainForm
		{
			get { return _mainForm; }
			set { _mainForm = (MainForm)value; }
		}

		public static DockArea DockArea
		{
			get { return _dockArea; }
		}

		public static MdiClientEx MdiClient
		{
			get { return _mdiClient; }
		}

		// Determines if a window is visible
		public static bool IsWindowVisible(Window wnd)
		{
			if (!wnd.Visible)
				return false;

			// If the current tab has no tab specific windows, keep all the "visible" windows visible
			if (UIEnvironment.ActiveRibbonTab == UIEnvironment.ActiveNonContextualRibbonTab)
				return wnd.GetTabVisibility(UIEnvironment.ActiveRibbonTab);

			// On a contextual tab, windows follow that tab only if at least one window opts into
			// it. Otherwise the windows of the underlying non-contextual tab stay visible.
			if (UIEnvironment.Windows.Any(w => w.GetTabVisibility(UIEnvironment.ActiveRibbonTab)))
				return wnd.GetTabVisibility(UIEnvironment.ActiveRibbonTab);
			else //keep all default windows visible on context tabs
				return wnd.GetTabVisibility(UIEnvironment.ActiveNonContextualRibbonTab);
		}

		// Get the window of a control
		public static Window WindowFromControl(Control ctl)
		{
			Window wnd = null;
			// Returns null for a control that was never registered through WindowAdded or
			// ControlChanged.
			_controlToWindow.TryGetValue(ctl, out wnd);
			return wnd;
		}

		public static void MoveFocusToNextWindow(bool forward)
		{
			Window activeWnd = Window.ActiveWindow;

			if (activeWnd == null)
			{
				// With no active window, focus goes to the first window in the list. This throws
				// if the list is empty.
				Window.ActiveWindow = UIEnvironment.Windows[0];
				return;
			}

			// Focus cycles tool windows, then document windows, then wraps to the start of the
			// tool windows (and the reverse when starting in a document). A null start means "from
			// the first".
			if (activeWnd is ToolWindow)
			{
				// Focus is in a tool window. 
				// First, check if there is another tool window in the same dock area to focus to
				bool res = _dockArea.MoveFocusToNextControl(activeWnd, forward);
				if (!res)
				{
					// Try move focus from the docked window to an MDI window
					res = _mdiClient.MoveFocusToNextWindow(null, forward);
					if (!res)
					{
						// Try again from the beginning
						_dockArea.MoveFocusToNextControl(null, forward);
					}
				}
			}
			else
			{
				// Focus is in a document window. 
				// First, check if there is another document window to focus to
				bool res = _mdiClient.MoveFocusToNextWindow(activeWnd, forward);
				if (!res)
				{
					// Try move focus to a docked window
					res = _dockArea.MoveFocusToNextControl(null, forward);
					if (!res)
					{
						// Try again from the beginning
						_mdiClient.MoveFocusToNextWindow(null, forward);
					}
				}
			}
		}

		public static void ActivateControl(Control ctl)
		{
			Window wnd = WindowFromControl(ctl);
			// This check runs before the null check, so a null window is also ignored while
			// nothing is active, and ActiveWindowChanged is never raised twice for the same
			// window.
			if (wnd == _activeWindow)
			{
				return;
			}
			if (wnd == null)
			{
				return;
			}

            _activeWindow = wnd;

			bool isDocWindow = false;
			if (_activeWindow is DocumentWindow)
			{
				// The active document window keeps pointing at the last document window while a
				// tool window is active. It is cleared only in WindowRemoved.
				_activeDocumentWindow = _activeWindow as DocumentWindow;
				isDocWindow = true;
			}

			EventDispatcher.RaiseActiveWindowChanged();
			if (isDocWindow)
			{
				EventDispatcher.RaiseActiveDocumentWindowChanged();
			}
		}

		public void ShowNotificationArea(Image image, string text, CommandBarPopup menuPopup, string helpId, DocumentWindow associatedWindow)
		{
			_mdiClient.ShowNotificationArea(image, text, menuPopup, helpId, associatedWindow);
		}

		public void HideNotificationArea()
		{
			_mdiClient.CloseNotificationArea();
		}

		public void ActivateWindow(Window wnd, bool focus)
		{
			// Windows hidden by Visible or by the ribbon-tab rules cannot be activated. The call
			// silently does nothing.
			if (!IsWindowVisible(wnd))
			{
				return;
			}
			Control ctl = wnd.Control;

			DocumentWindow docWnd = wnd as DocumentWindow;
			if (docWnd != null)
			{
				// A full-screen document lives in the FullScreenWindow, not the MDI client, so it
				// can only be focused directly.
				if (docWnd.FullScreen)
				{
					wnd.Control.Focus();
				}
				else
				{
					_mdiClient.SetActiveWindow(wnd, focus);
				}
			}
			else
			{
				ToolWindow tool = wnd as ToolWindow;
				// Floating or unregistered tool windows return early, so they never become the
				// active window through this method.
				if (!IsDocked(tool))
				{
					return;
				}

				if (tool.AutoHide)
				{
					// An auto-hidden window has no tab group; activating it slides its panel open
					// instead.
					AutoHideArea ahArea = _dockArea.GetDockTabInfo(wnd).AutoHideArea;
					AutoHideWindowInfo ctlInfo = ahArea.GetControlInfo(wnd);
					ctlInfo.SlidingWindow.Expand();
				}
				else
				{
					DockTabGroup grp = _dockArea.GetDockTabGroup(wnd);
					if (grp != null)
					{
						grp.ActiveTab = grp.GetTabInfo(ctl);
					}
				}
			}

			// The events are raised only on a real change. They repeat ActivateControl's
			// bookkeeping, so both paths must stay in step.
			if (_activeWindow != wnd)
			{
				_activeWindow = wnd;
				bool isDocWindow = false;
				if (_activeWindow is DocumentWindow)
				{
					_activeDocumentWindow = _activeWindow as DocumentWindow;
					isDocWindow = true;
				}

				EventDispatcher.RaiseActiveWindowChanged();
				if (isDocWindow)
				{
					EventDispatcher.RaiseActiveDocumentWindowChanged();
				}
			}

			if (focus)
			{
				ctl?.Focus();
			}
		}

		// Determines whether a tool window is docked
		public bool IsDocked(ToolWindow wnd)
		{
			DockTabInfo info = _dockArea.GetDockTabInfo(wnd);
			if (info == null)
				return false;
			return !info.Floating;
		}

		// Determines whether a window is the currently active tab 
		//   (for tool windows, the active MDI window cannot be an inactive tab)
		public bool IsActiveTab(Window wnd)
		{
			ToolWindow toolWnd = wnd as ToolWindow;
			if (toolWnd != null)
			{
				DockTabGroup grp = _dockArea.GetDockTabGroup(wnd);
				if (grp == null || grp.ActiveTab == null)
					return false;
				return grp.ActiveTab.Window == wnd;
			}
			else
			{
				DocumentWindow docWnd = wnd as DocumentWindow;
				if (docWnd != null)
				{
					MdiTabGroup grp = _mdiClient.GetTabGroup(wnd);
					if (grp == null)
						return false;
					return grp.GetActiveWindow() == wnd;
				}
			}
			return false;
		}

		// Gets the main form
		public Form GetMainForm()
		{
			return _mainForm;
		}

		// Called when the control of a window has been replaced
		public void ControlChanged(Window wnd, Control prevControl)
		{
			if (!UIEnvironment.Windows.Contains(wnd))
				return;

			// Update Control mapping; a window that had no control gets its first one here
			if (prevControl is object ? _controlToWindow.ContainsKey(prevControl) : wnd.Control is object)
			{
                if (prevControl is object)
                    _controlToWindow.Remove(prevControl);
                if (wnd.Control is object)
                {
                    _controlToWindow.Add(wnd.Control, wnd);
                }

				if (wnd is DocumentWindow)
				{
					// Remove from child window manager
					_mdiClient.ReplaceControl(wnd, prevControl, wnd.Control);
				}
				else
				{
					_dockArea.ReplaceControl(wnd, prevControl, wnd.Control);
				}
			}
		}

		// Called when a window is removed
		public void WindowRemoved(Window wnd)
		{
			if (wnd.Control is object)
            {
                _controlToWindow.Remove(wnd.Control);
            }

            // Both fields are cleared before either event fires, so handlers of the first event
            // already see the second field updated.
            bool activeWndChanged = false, activeDocWndChanged = false;
			if (wnd == _activeWindow)
			{
				_activeWindow = null;
				activeWndChanged = true;
			}
			if (wnd == _activeDocumentWindow)
			{
				_activeDocumentWindow = null;
				activeDocWndChanged = true;
			}

			if (activeWndChanged)
			{
				EventDispatcher.RaiseActiveWindowChanged();
			}

			if (activeDocWndChanged)
			{
				EventDispatcher.RaiseActiveDocumentWindowChanged();
			}

			if (wnd is DocumentWindow)
			{
				// Remove from child window manager
				_mdiClient.RemoveWindow((DocumentWindow)wnd);

				// Closing the window that is in full screen also closes its full-screen host, so
				// the form does not outlive the window.
				if (_fullScreenWindow is object && _fullScreenWindow.Window == wnd)
				{
					_fullScreenWindow.Close();
					_fullScreenWindow = null;
				}
			}
			else if (wnd is ToolWindow)
			{
				// Remove from docked window manager
				_dockArea.RemoveDockedWindow((ToolWindow)wnd);
			}
		}

		// Called when a window is added
		public void WindowAdded(Window wnd, DockStyle dockStyle, ToolWindow refWindow, bool tab)
		{
            if (wnd.Control is object)
            {
                // Dictionary.Add throws if the same control is registered twice.
                _controlToWindow.Add(wnd.Control, wnd);
            }

			if (wnd is DocumentWindow)
			{
				_mdiClient.AddWindow((DocumentWindow)wnd, wnd.Visible);
				// A new document window is activated and focused right away, but only if
				// IsWindowVisible allows it.
				ActivateWindow(wnd, true);
                // The zoom is applied only when the default differs from 1.0 by more than 0.0001,
                // so the float noise of a 1.0 default never counts as a change.
                if (wnd is IZoomableWindow && Math.Abs(UIEnvironment.DefaultWindowZoom - 1.0) > 0.0001)
                {
                    ((IZoomableWindow)wnd).ZoomLevel = UIEnvironment.DefaultWindowZoom;
                }
            }
			else if (wnd is ToolWindow)
			{
				ToolWindow tool = (ToolWindow)wnd;
				if (tab)
				{
					if (refWindow == null)
					{
						// With no reference window, the new tab joins the first window docked on
						// the requested edge. If there is none, it falls through to normal
						// docking.
						refWindow = _dockArea.GetFirstDockedWindowToEdge(dockStyle);
					}
					if (refWindow is object)
					{
						// The dock area ignores this for a window it does not hold yet, and moves the
						// window to its strip once placed.
						if (tool.AutoHide)
						{
							AutoHideChanged(tool);
						}
						_dockArea.AddTabbedWindow(tool, refWindow);
						return;
					}
				}

				if (dockStyle != DockStyle.None)
				{
					if (tool.AutoHide)
					{
						AutoHideChanged(tool);
					}
					_dockArea.AddDockedWindow(tool, refWindow, dockStyle, false, -1);
				}
				else
				{
					// DockStyle.None means float. The -1 values are passed through unchanged.
					_dockArea.FloatWindow(tool, -1, -1);
				}
			}
		}

		// Called when a window has been shown or hidden
		public void VisibleChanged(Window wnd)
		{
			if (!UIEnvironment.Windows.Contains(wnd))
				return;

			if (wnd is DocumentWindow)
				_mdiClient.UpdateWindowVisibility(wnd);
			else
			{
				_dockArea.UpdateVisibility(wnd);
				_mainForm.UpdateAutoHideVisibility();
			}
		}

		// Called when the autohide state of a tool window changes
		public void AutoHideChanged(ToolWindow wnd)
		{
			if (!UIEnvironment.Windows.Contains(wnd))
				return;

			if (wnd.AutoHide)
				_dockArea.AutoHide(wnd, true);
			else
				_dockArea.AutoHide(wnd, false);
		}

		// Docks a tool window
		public void DockWindow(ToolWindow wnd, DockStyle dockStyle, ToolWindow referenceWindow)
		{
			if (wnd.AutoHide)
				throw new NotSupportedException("Cannot dock Auto-hidden windows");

			_dockArea.AddDockedWindow(wnd, referenceWindow, dockStyle, false, -1);
		}

		// Docks a tool window tabbed to a an existing docked tool window
		public void DockWindowTabbed(ToolWindow wnd, ToolWindow referenceWindow)
		{
			if (wnd.AutoHide)
				throw new NotSupportedException("Cannot dock Auto-hidden windows");

			_dockArea.AddTabbedWindow(wnd, referenceWindow);
		}

		// Floats a tool window
		public void FloatWindow(ToolWindow wnd)
		{
			_dockArea.FloatWindow(wnd, -1, -1);
		}

		// Called when a window caption has changed
		public void CaptionChanged(Window wnd)
		{
			if (!UIEnvironment.Windows.Contains(wnd))
				return;

			if (wnd is DocumentWindow)
				_mdiClient.UpdateWindowCaption(wnd);
			else
				_dockArea.UpdateWindowCaption(wnd);
		}

		// Called when a window tool tip has changed
		public void ToolTipChanged(Window wnd)
		{
			if (!UIEnvironment.Windows.Contains(wnd))
				return;

			if (wnd is DocumentWindow)
				_mdiClient.UpdateWindowToolTip(wnd);
		}

		// Called when a window size has changed
		public void WindowSizeChanged(ToolWindow wnd)
		{
			if (!UIEnvironment.Windows.Contains(wnd))
				return;

			if (wnd is object)
				_dockArea.UpdateWindowSize(wnd);
		}

		// Called when the theme has changed
		public void ThemeChanged()
		{
            ThemeColors.ApplyCurrentTheme();
            InvalidateAll(StudioAppFrameworkHost.MainForm);
            // invalidate ribbon
            ((MainForm)StudioAppFrameworkHost.MainForm).RibbonControl.OnThemeChanged();
        }

		/// <summary>
		/// Marks the control and every control inside it for repaint; under Mono Invalidate(true)
		/// reaches the direct children only.
		/// </summary>
		private static void InvalidateAll(Control ctl)
		{
			ctl.Invalidate();
			foreach (Control child in ctl.Controls)
				InvalidateAll(child);
		}

		// Called when the "fullscreen" state of a document window changes
		public void FullScreenChanged(DocumentWindow wnd)
		{
			bool isVisible = false;

			if (wnd.FullScreen)
			{
				_fullScreenWindow = new FullScreenWindow(wnd);
				// Entering full screen moves the window into a new FullScreenWindow; leaving it
				// assumes _fullScreenWindow was set when entering.
				_fullScreenWindow.ShowFullScreen();
			}
			else
			{
				// Visibility is read before the control is taken out of the full-screen host, and
				// only a visible window is activated again in the MDI client.
				isVisible = IsWindowVisible(wnd);

				// The control is undocked and removed before Close, so closing the host does not
				// dispose the document's control with it.
				wnd.Control.Dock = DockStyle.None;
				_fullScreenWindow.Controls.Remove(wnd.Control);
				// Mono undocks without moving the native window, whose full-screen bounds come back
				// when the control is shown; an empty size makes the tab group's placement a change.
				wnd.Control.Size = Size.Empty;
				_fullScreenWindow.Close();
				_fullScreenWindow = null;
			}

			_mdiClient.UpdateWindowVisibility(wnd);

			if (isVisible)
			{
				_mdiClient.SetActiveWindow(wnd, true);
			}
		}

		// Gets the active window
		public Window GetActiveWindow()
		{
			return _activeWindow;
		}

		internal static FullScreenWindow FullScreenWindow { get { return _fullScreenWindow; } }

		// Gets the active document window
		public DocumentWindow GetActiveDocumentWindow()
		{
			return _activeDocumentWindow;
		}

		public void UpdateUI()
		{
			if (_cmdBarManager is object)
			{
				_cmdBarManager.UpdateUI();
			}
		}

		/// <summary>
		/// This method changes the state of the environment UI by reading the UI
		/// state from the XML stream.
		/// </summary>
		public void LoadWindowConfiguration(TextReader reader)
		{
			Configuration.Load(reader);
		}

		/// <summary>
		/// This method reads the UI state of the environment and save it to an XML stream.
		/// </summary>
		public void SaveWindowConfiguration(TextWriter writer)
		{
			Configuration.Save(writer);
		}

		/// <summary>
		///	Show the option form
		/// </summary>
		/// <param name="pageID">The title of option page to be selected when the options page is displayed, or an empty string to select the last visited page.</param>
		public void LaunchOptionsPage(string pageID)
		{
			OptionsForm form = new OptionsForm(pageID);
			form.ShowDialog(UIEnvironment.MainWindow);
		}

		private static void _mainForm_FormClosing(object sender, FormClosingEventArgs e)
		{
			// Any Exiting handler that returns true cancels closing the main form.
			e.Cancel = EventDispatcher.RaiseExiting();
		}

		private static void _mainForm_FormClosed(object sender, FormClosedEventArgs e)
		{
            var exitingTasks = EventDispatcher.RaiseExited();
            UsageLogger.Log("MainForm closed, reason: " + e.CloseReason.ToString());

            try
            {
                // PumpingWait keeps the message loop running while the exit tasks finish. A
                // failing task is logged, not rethrown, so closing goes on.
                Task.WhenAll(exitingTasks).PumpingWait();
            }
            catch (Exception ex)
            {
                ABB.Robotics.RobotStudio.Diagnostics.ApplicationLogger.LogException(ex, false);
			}
		}

		private static void Application_Idle(object sender, EventArgs e)
		{
			UpdateActiveWindowInternal();
		}

		public void UpdateActiveWindow()
		{
			UpdateActiveWindowInternal();
		}

		/// <summary>
		/// Walks up from the focused native handle to the first parent control that belongs to a
		/// window, then makes that window active.
		/// </summary>
		internal static void UpdateActiveWindowInternal()
		{
			// Walk the list of parent controls for the currently focused control
			// until we find a control registered here.
			IntPtr handle = Win32.GetFocus();
			Control ctl = Control.FromChildHandle(handle);
			while (ctl != null)
			{
				Window wnd = WindowFromControl(ctl);
				if (wnd is object)
				{
					ActivateControl(ctl);
					break;
				}
				ctl = ctl.Parent;
			}
		}

		public static void DisableRedraw()
		{
			// The calls nest. Only the first Disable and the matching last Enable send
			// WM_SETREDRAW, so every DisableRedraw needs exactly one EnableRedraw.
			if (_disableRedrawCount == 0)
			{
				Win32.SendMessage(_mainForm.Handle, Win32.WM_SETREDRAW, IntPtr.Zero, IntPtr.Zero);
				Win32.SendMessage(_mainForm.MdiClient.Handle, Win32.WM_SETREDRAW, IntPtr.Zero, IntPtr.Zero);
				Win32.SendMessage(_mainForm.MainDockArea.Handle, Win32.WM_SETREDRAW, IntPtr.Zero, IntPtr.Zero);
			}
			_disableRedrawCount++;
		}

		public static void EnableRedraw()
		{
			// An extra EnableRedraw drives the count below zero, and redraw is then not turned
			// back on at the next pair.
			_disableRedrawCount--;
			if (_disableRedrawCount == 0)
			{
				Win32.SendMessage(_mainForm.Handle, Win32.WM_SETREDRAW, new IntPtr(1), IntPtr.Zero);
				Win32.SendMessage(_mainForm.MdiClient.Handle, Win32.WM_SETREDRAW, new IntPtr(1), IntPtr.Zero);
				Win32.SendMessage(_mainForm.MainDockArea.Handle, Win32.WM_SETREDRAW, new IntPtr(1), IntPtr.Zero);

				// While redraw was off, changes were never painted, so the whole form and its
				// children are invalidated.
				_mainForm.Invalidate(true);
			}
		}
#region Private members
		private static WindowManager _instance;
		private static MainForm _mainForm;
		private static CommandBarManager _cmdBarManager;
		private static MdiClientEx _mdiClient;
		private static Window _activeWindow;
		private static DocumentWindow _activeDocumentWindow;
		private static int _disableRedrawCount;
		private static DockArea _dockArea;
		private static FullScreenWindow _fullScreenWindow;
		private static Dictionary<Control, Window> _controlToWindow = new Dictionary<Control, Window>();
#endregion
	}}
