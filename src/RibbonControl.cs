/*
 * A custom-painted WinForms control draws the window caption, the ribbon tab strip and the
 * selected tab's content area, and hosts the Quick Access Toolbar with its customize button. A
 * RibbonBuilder fills _tabs and _ctxTabGroups, and refreshes them on idle, on paint and when the
 * active tab changes. ResizeTabs and ResizeRibbon lay out tabs, groups and hosted child controls,
 * while the mouse handlers hit-test against that same layout and feed hover animations driven by a
 * timer. The selected tab and its scroll offsets are pushed to a RibbonController. Init must run
 * after construction, once the control has a parent form, because it adds the toolbar, builds the
 * tab list and subscribes to the form.
 */
using ABB.Robotics.RobotStudio.Environment;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

namespace ValleTia.StudioAppFramework
{
	/// <summary>
	/// Draws everything itself (user paint, opaque, double buffered). Global UIEnvironment events
	/// decide which tab is shown.
	/// </summary>
	class RibbonControl : System.Windows.Forms.Control
	{
		/// <summary>
		/// Stand-alone toolbar created from UIEnvironment.QuickAccessToolBar in Init; null until
		/// then, which OnClientSizeChanged checks for.
		/// </summary>
		private ToolBar _quickAccessToolbar;
		private QACHostControl _quickAccessCustomizeControl;
		/// <summary>
		/// Group placed in the customize popup; it lists the quick-access candidates with check
		/// marks, and its execute event adds or removes a candidate.
		/// </summary>
		private CommandBarButtonGroup _qaCandidateGrp;
		/// <summary>
		/// Tab whose content area is drawn and laid out; it can be the backstage tab, which has no
		/// content area.
		/// </summary>
		private RibbonTabInfo _selectedTab;
		/// <summary>
		/// Tab under the mouse, used for hover drawing and the compacted-tab screen tip; cleared on
		/// mouse leave.
		/// </summary>
		private RibbonTabInfo _trackedTab;
		/// <summary>
		/// Group under the mouse; each timer tick moves its TrackedAnim up and every other
		/// animating group's value down.
		/// </summary>
		private RibbonGroupInfo _trackedGroup;
		private ScreenTipManager _tabScreenTipMgr;
		/// <summary>
		/// Set by ResizeTabs when tabs had to shrink below their preferred widths; OnMouseMove then
		/// shows the hovered tab's full text as a screen tip.
		/// </summary>
		private bool _tabsCompacted;
		private RibbonBuilder _ribbonBuilder;
		/// <summary>
		/// Mirrors whether the animation timer runs, so EnsureAnimTimerStarted starts it only once.
		/// </summary>
		private bool _animTimerStarted;
		private InertButton _helpButton;
		private InertButton _collapseButton;
		private RibbonController _controller;
		private RibbonKeytipHandler _keytiphandler;
		/// <summary>
		/// Glyphs swapped on the drawn maximize button by ParentForm_SizeChanged; set only when the
		/// caption buttons are drawn by this control.
		/// </summary>
		private Bitmap _maximizeBitmap;
		private Bitmap _restoreBitmap;
		/// <summary>
		/// Drawn caption buttons, present only while DWM composition is off; disposed and nulled
		/// when it turns on.
		/// </summary>
		private InertButton _minimizeButton;
		private InertButton _maximizeButton;
		private InertButton _closeButton;
		/// <summary>
		/// Paint-suppression counter: OnPaint returns at once while it is above zero. Each
		/// increment is paired with a decrement around steps that reparent hosted controls.
		/// </summary>
		private int _disablePaintingRefCount;
		/// <summary>
		/// Scroll buttons are created and disposed on demand, so non-null means shown; their
		/// presence shifts the drawing offsets, the clip and hit testing by one button width.
		/// </summary>
		private InertButton _leftRibbonScrollButton;
		private InertButton _rightRibbonScrollButton;
		private InertButton _leftTabScrollButton;
		private InertButton _rightTabScrollButton;
		/// <summary>
		/// Horizontal scroll of the tab strip in pixels, kept between 0 and the maximum computed in
		/// _rightTabScrollButton_Click, and reset to 0 when all tabs fit.
		/// </summary>
		private int _tabScroll;
		/// <summary>
		/// True while a minimized ribbon is shown at full height, floating over the form's content,
		/// until a click elsewhere or a command collapses it.
		/// </summary>
		private bool _minimizedRibbonExpanded;
		/// <summary>
		/// Cached caption gradient for the DWM path, with faded left and right edges; rebuilt in
		/// OnPaint and dropped in OnThemeChanged.
		/// </summary>
		private Bitmap _captionGradient;
		private List<RibbonTabInfo> _tabs = new List<RibbonTabInfo>();
		private List<RibbonContextGroupInfo> _ctxTabGroups = new List<RibbonContextGroupInfo>();
		/// <summary>
		/// Drives tab flash and group hover animations; the tick handler stops it when nothing
		/// changed.
		/// </summary>
		private System.Windows.Forms.Timer _animationTimer = new System.Windows.Forms.Timer();

		#region constructor
		/// <summary>
		/// Sets the full-ribbon height, creates the help and collapse buttons and the helpers, and
		/// subscribes to global events that Dispose later unsubscribes. No parent is needed here;
		/// Init does the parent-dependent work.
		/// </summary>
		public RibbonControl(System.Windows.Forms.Form parentForm)
		{
			SetStyle(ControlStyles.UserPaint, true);
			SetStyle(ControlStyles.AllPaintingInWmPaint, true);
			SetStyle(ControlStyles.ResizeRedraw, true);
			SetStyle(ControlStyles.OptimizedDoubleBuffer, true);
			SetStyle(ControlStyles.Opaque, true);
			// Not selectable, so clicking the ribbon does not move keyboard focus to it.
			SetStyle(ControlStyles.Selectable, false);
			BackColor = Color.Black;
			// Full height: title bar plus tab strip plus content area plus 3 px; MinimizeRibbon
			// and ExpandMinimizedRibbon use the same sum.
			Height = Metrics.RibbonContentAreaHeight + Metrics.TitleAndRibbonTabHeight + 3;

			// 50 ms gives 20 animation steps per second.
			_animationTimer.Interval = 50;
			_animationTimer.Tick += _animationTimer_Tick;

			UIEnvironment.ActiveRibbonTabChanged += UIEnvironment_ActiveRibbonTabChanged;

			//And the help button.
			int imageSize = Metrics.SmallImageSize;
			// Initial positions use the current Width; OnResize moves both buttons to the right
			// edge once the real width is known.
			_helpButton = new InertButton(this, new Rectangle(Width - imageSize - 7, Metrics.TitleBarHeight + 2, Metrics.SmallImageSize + 3, Metrics.SmallImageSize + 3), Images.Help, null, true);
			_helpButton.Click += _helpButton_Click;
			_collapseButton = new InertButton(this, new Rectangle(_helpButton.Left - imageSize - 7, Metrics.TitleBarHeight + 2, Metrics.SmallImageSize + 3, Metrics.SmallImageSize + 3), Images.ArrowUp, null, true);
			_collapseButton.SetToolTipText(Properties.Resources.MinimizeRibbon);
			// Only flips the global flag; the height change is not made here.
			_collapseButton.Click += delegate(object s, EventArgs e)
			{
				UIEnvironment.RibbonMinimized = !UIEnvironment.RibbonMinimized;
			};

			// Any executed command collapses a temporarily expanded minimized ribbon.
			UIEnvironment.ExecutingCommand += UIEnvironment_ExecutingCommand;

			// Without DWM the system caption is not drawn over the ribbon, so minimize, maximize
			// and close are drawn by this control.
			if (!ThemeManager.IsDwmEnabled)
				CreateNonDwmTitleBarButtons();

			this._tabScreenTipMgr = new ScreenTipManager(this);
			// The controller is given the parent form's popup manager and the y at which the
			// content area starts.
			this._controller = new RibbonController(PopupManager.FromForm(parentForm), this, Metrics.TitleAndRibbonTabHeight);
			this._ribbonBuilder = new RibbonBuilder(this);

			StudioAppFramework.ThemeManager.DwmEnabledChanged += ThemeManager_DwmEnabledChanged;

			Name = "Ribbon";
		}

		/// <summary>
		/// Static events hold references to this control, so they are unsubscribed here; otherwise
		/// the handlers would keep running on a disposed control.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				this._animationTimer.Tick -= _animationTimer_Tick;
				this._animationTimer.Stop();
				this._animationTimer.Dispose();
				ABB.Robotics.RobotStudio.Environment.UIEnvironment.ActiveRibbonTabChanged -= UIEnvironment_ActiveRibbonTabChanged;
				UIEnvironment.ExecutingCommand -= UIEnvironment_ExecutingCommand;
				StudioAppFramework.ThemeManager.DwmEnabledChanged -= ThemeManager_DwmEnabledChanged;
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// Moves the toolbar and its customize button down 2 px when the form is maximized. If the
		/// title bar were 30 px and the toolbar 22 px, the top would be 4 normally and 6 when
		/// maximized.
		/// </summary>
		protected override void OnClientSizeChanged(EventArgs e)
		{
			base.OnClientSizeChanged(e);

			Form parentForm = TopLevelControl as Form;
			if (parentForm == null)
				return;

			// Both controls exist only after Init.
			if (_quickAccessCustomizeControl == null || _quickAccessToolbar == null)
				return;

			bool isMaximized = parentForm.WindowState == FormWindowState.Maximized;
			int buttonTop = (Metrics.TitleBarHeight - Metrics.QuickAccessToolbarHeight) / 2;
			if (isMaximized)
			{
				_quickAccessCustomizeControl.Top = buttonTop + 2;
				_quickAccessToolbar.Top = buttonTop + 2;
			}
			else
			{
				_quickAccessCustomizeControl.Top = buttonTop;
				_quickAccessToolbar.Top = buttonTop;
			}
		}

		/// <summary>
		/// Switches between system-drawn and self-drawn caption buttons when DWM composition
		/// toggles. Click handlers are removed before disposal, and the form's SizeChanged
		/// subscription follows the buttons because only the drawn maximize button needs its glyph
		/// swapped.
		/// </summary>
		void ThemeManager_DwmEnabledChanged(object sender, EventArgs e)
		{
			if (ThemeManager.IsDwmEnabled)
			{
				//Remove buttons
				if (_minimizeButton != null)
				{
					_minimizeButton.Click -= _minimizeButton_Click;
					_minimizeButton.Dispose();
					_minimizeButton = null;
				}
				if (_maximizeButton != null)
				{
					_maximizeButton.Click -= _maximizeButton_Click;
					_maximizeButton.Dispose();
					_maximizeButton = null;
				}
				if (_closeButton != null)
				{
					_closeButton.Click -= _closeButton_Click;
					_closeButton.Dispose();
					_closeButton = null;
				}
				_maximizeBitmap = null;
				_restoreBitmap = null;
				(Parent as System.Windows.Forms.Form).SizeChanged -= ParentForm_SizeChanged;
			}
			else
			{
				CreateNonDwmTitleBarButtons();
				(Parent as System.Windows.Forms.Form).SizeChanged += ParentForm_SizeChanged;
			}
		}

		/// <summary>
		/// Lays out three buttons from the right edge at y = 3 using the system caption button
		/// size. With a width of 1000 and 36 px buttons, they sit at x = 891, 927 and 963. OnResize
		/// repeats the same arithmetic.
		/// </summary>
		private void CreateNonDwmTitleBarButtons()
		{
			Size captionButtonSize = SystemInformation.CaptionButtonSize;
			int captionButtonWidth = captionButtonSize.Width;
			_minimizeButton = new InertButton(this, new Rectangle(new Point(Width - captionButtonWidth * 3 - 1, 3), captionButtonSize), Images.WndMinimize, null, false);
			_minimizeButton.IsTitleBarButton = true;
			_minimizeButton.Click += _minimizeButton_Click;

			_maximizeBitmap = Images.WndMaximize;
			_restoreBitmap = Images.WndRestore;
			_maximizeButton = new InertButton(this, new Rectangle(new Point(Width - captionButtonWidth * 2 - 1, 3), captionButtonSize), _maximizeBitmap, null, false);
			_maximizeButton.IsTitleBarButton = true;
			_maximizeButton.Click += _maximizeButton_Click;

			_closeButton = new InertButton(this, new Rectangle(new Point(Width - captionButtonWidth - 1, 3), captionButtonSize), Images.WndClose, null, false);
			_closeButton.IsTitleBarButton = true;
			_closeButton.Click += _closeButton_Click;
		}

		/// <summary>
		/// Collapses a temporarily expanded minimized ribbon before any command runs.
		/// </summary>
		void UIEnvironment_ExecutingCommand(object sender, ExecutingCommandEventArgs e)
		{
			ExpandMinimizedRibbon(false);
		}
		#endregion
		#region properties

		internal RibbonController Controller
		{
			get { return _controller; }
		}

		internal RibbonKeytipHandler KeytipHandler
		{
			get { return _keytiphandler; }
		}

		/// <summary>
		/// Returns the live list the builder fills, not a copy.
		/// </summary>
		internal List<RibbonTabInfo> RibbonTabs
		{
			get { return _tabs; }
		}

		internal ToolBar QuickAccessToolbar
		{
			get { return _quickAccessToolbar; }
		}

		internal RibbonTabInfo SelectedTab
		{
			get { return _selectedTab; }
		}
		#endregion
		#region event handlers

		/// <summary>
		/// The tab list is rebuilt first so the newly active tab already has a RibbonTabInfo when
		/// the overload taking a RibbonTab looks it up.
		/// </summary>
		void UIEnvironment_ActiveRibbonTabChanged(object sender, EventArgs e)
		{
			_ribbonBuilder.BuildTabList(_tabs, _ctxTabGroups, false);
			SetSelectedTab(UIEnvironment.ActiveRibbonTab);
		}

		/// <summary>
		/// Closing goes through the FileExit command instead of closing the form directly, so the
		/// command's own handling runs.
		/// </summary>
		async void _closeButton_Click(object sender, EventArgs e)
		{
			await ValleTia.EnvironmentAPI.EventDispatcher.RaiseExecuteCommandAsync(CommandBarButton.FromID("FileExit"));
		}

		/// <summary>
		/// Toggles the parent form between maximized and normal; the glyph swap happens in
		/// ParentForm_SizeChanged.
		/// </summary>
		void _maximizeButton_Click(object sender, EventArgs e)
		{
			Form parentForm = Parent as System.Windows.Forms.Form;
			if (parentForm.WindowState == FormWindowState.Maximized)
				parentForm.WindowState = FormWindowState.Normal;
			else
				parentForm.WindowState = FormWindowState.Maximized;
		}

		void _minimizeButton_Click(object sender, EventArgs e)
		{
			(Parent as System.Windows.Forms.Form).WindowState = FormWindowState.Minimized;
		}

		/// <summary>
		/// The host's help command may be a plain button, which is executed, or a popup, which is
		/// shown from the help button. Any other type does nothing.
		/// </summary>
		async void _helpButton_Click(object sender, EventArgs e)
		{
			CommandBarButton button = StudioAppFrameworkHost.HelpCommand as CommandBarButton;
			CommandBarPopup popup = StudioAppFrameworkHost.HelpCommand as CommandBarPopup;
			if (button != null)
			{
				await EnvironmentAPI.EventDispatcher.RaiseExecuteCommandAsync(button);
			}
			else if (popup != null)
			{
				_helpButton.ShowPopup(popup);
			}
		}

		/// <summary>
		/// One animation step. Tabs with a nonzero FlashDelta ping-pong FlashAnim between 0 and
		/// NumFlashAnimSteps; tabs whose delta is 0 decay to 0. The tracked group counts up to
		/// NumGroupAnimSteps and other groups count down to -1. Each change invalidates its area
		/// and is counted, and a tick with no changes stops the timer.
		/// </summary>
		private void _animationTimer_Tick(object sender, EventArgs e)
		{
			// Same content offset as OnPaint and GroupFromPoint, so the invalidated rectangles
			// match where the groups are drawn.
			int offset = -_selectedTab.ScrollPos;

			if (_leftRibbonScrollButton != null)
			{
				offset += Metrics.RibbonScrollButtonWidth;
			}
			int items = 0;

			foreach (RibbonTabInfo tab in _tabs)
			{
				if (tab.FlashDelta != 0)
				{
					// With NumFlashAnimSteps at 4, FlashAnim runs 0,1,2,3,4,3,2,1,0,1… while
					// flashing.
					if (tab.FlashAnim == RibbonTabRenderer.NumFlashAnimSteps)
						tab.FlashDelta = -1;
					else if (tab.FlashAnim == 0)
						tab.FlashDelta = 1;

					tab.FlashAnim += tab.FlashDelta;
					// A flash repaints the whole tab strip row.
					Invalidate(new Rectangle(0, Metrics.TitleBarHeight + 1, Width, Metrics.RibbonTabAreaHeight - 2));
					items++;

				}
				else if (tab.FlashAnim > 0)
				{
					tab.FlashAnim--;
					Invalidate(new Rectangle(0, Metrics.TitleBarHeight + 1, Width, Metrics.RibbonTabAreaHeight - 2));
					items++;
				}
			}

			foreach (RibbonGroupInfo group in _selectedTab.Groups)
			{
				if (group.TrackedAnim > -1)
				{
					if (group == _trackedGroup)
					{
						if (group.TrackedAnim < RibbonTabRenderer.NumGroupAnimSteps)
						{
							group.TrackedAnim++;
							// Only that group's column in the content area is repainted.
							Invalidate(new Rectangle(offset + group.Pos, Metrics.TitleAndRibbonTabHeight, group.Width, Metrics.RibbonContentAreaHeight));
							items++;
						}
					}
					else
					{
						group.TrackedAnim--;
						Invalidate(new Rectangle(offset + group.Pos, Metrics.TitleAndRibbonTabHeight, group.Width, Metrics.RibbonContentAreaHeight));
						items++;
					}
				}
			}
			if (items == 0)
			{
				_animationTimer.Stop();
				_animTimerStarted = false;
			}
		}
		#endregion

		/// <summary>
		/// Must run once, after the control has a parent form. Order matters: the toolbar is added
		/// first because the customize button is placed at its right edge; the popup is built
		/// before it is attached; the tab list is built last. The form's SizeChanged is hooked only
		/// when the caption buttons are self-drawn.
		/// </summary>
		public void Init()
		{
			_quickAccessToolbar = (ToolBar)CommandBarManager.Instance.CreateStandAloneToolBar(UIEnvironment.QuickAccessToolBar);
			_quickAccessToolbar.GradientBackground = false;
			_quickAccessToolbar.ShowBorder = false;
			// Preferred width plus 5 px; the PreferredWidthChanged handler reapplies this and
			// moves the customize button along.
			_quickAccessToolbar.Width = _quickAccessToolbar.PreferredWidth + 5;
			_quickAccessToolbar.Height = Metrics.QuickAccessToolbarHeight + 1;
			// Starts right of the application image drawn at the left of the title bar, and is
			// vertically centred in the title bar.
			_quickAccessToolbar.Location = new Point(Metrics.SmallImageSize + 8, (Metrics.TitleBarHeight - Metrics.QuickAccessToolbarHeight) / 2);
			_quickAccessToolbar.Name = "QuickAccessToolbar";
			_quickAccessToolbar.UseDrawThemeTextEx = true;
			_quickAccessToolbar.TabStop = false;
			Controls.Add(_quickAccessToolbar);

			// creates the popup menu for customizing the Quick Access Toolbar

			_qaCandidateGrp = new CommandBarButtonGroup(null);
			// The group's items are supplied each time the popup opens, through
			// DisplayCommandGroup, so the check marks reflect the toolbar's current content.
			_qaCandidateGrp.HandleButtons = true;
			_qaCandidateGrp.DisplayCommandGroup += new DisplayCommandGroupEventHandler(this.candidateGrp_DisplayCommandGroup);
			_qaCandidateGrp.ExecuteCommand += new CommandGroupExecuteCommandEventHandler(this.candidateGrp_ExecuteCommand);

			_quickAccessCustomizeControl = new QACHostControl();
			_quickAccessCustomizeControl.TabStop = false;

			Controls.Add(_quickAccessCustomizeControl);

			_quickAccessCustomizeControl.Location = new Point(_quickAccessToolbar.Right + 1, _quickAccessToolbar.Top);
			// the customize control will listen to PreferredWidthChanged events on the 
			// QAT to monitor width changes
			_quickAccessToolbar.PreferredWidthChanged += new EventHandler(this._quickAccessToolbar_PreferredWidthChanged);

			CommandBarPopup popupMenu = new CommandBarPopup(null);
			popupMenu.Controls.Add(new CommandBarHeader(Properties.Resources.CustomizeQuickAccessToolbar));
			popupMenu.Controls.Add(_qaCandidateGrp);

			popupMenu.Controls.Add(new CommandBarSeparator());
			// Entries given as strings are command IDs added by ID.
			popupMenu.Controls.Add("ConfigureCommands");
			popupMenu.Controls.Add(new CommandBarHeader(Properties.Resources.WindowLayout));
			popupMenu.Controls.Add("MinimizeRibbon");
			popupMenu.Controls.Add(new CommandBarSeparator());
			CommandBarPopup windowPopup = new CommandBarPopup(null, Properties.Resources.MenuWindows);
			windowPopup.Controls.Add("ViewControlBars");
			popupMenu.Controls.Add("ViewDefaultLayout");
			popupMenu.Controls.Add(windowPopup);

			
			// The same popup is also shown by a right click on the tab strip in OnMouseUp.
			_quickAccessCustomizeControl.Button.Popup = popupMenu;

			_keytiphandler = new RibbonKeytipHandler(this);

			_ribbonBuilder.BuildTabList(_tabs, _ctxTabGroups, true);

			if (ThemeManager.IsDwmEnabled == false)
				(Parent as System.Windows.Forms.Form).SizeChanged += ParentForm_SizeChanged;
		}

		/// <summary>
		/// The Tag is the candidate control passed to AddItem in candidateGrp_DisplayCommandGroup.
		/// Picking it removes it from the toolbar if present, or adds it otherwise.
		/// </summary>
		private void candidateGrp_ExecuteCommand(object sender, CommandGroupExecuteCommandEventArgs e)
		{
			CommandBarControl control = e.Tag as CommandBarControl;
			if (control != null)
			{
				if (UIEnvironment.QuickAccessToolBar.Controls.Contains(control))
					UIEnvironment.QuickAccessToolBar.Controls.Remove(control);
				else
					UIEnvironment.QuickAccessToolBar.Controls.Add(control);
			}
		}

		private void candidateGrp_DisplayCommandGroup(object sender, DisplayCommandGroupEventArgs e)
		{
			// runs through the list of quick access candidates and adds them to
			// list of popup menu's controls, with checkmarked boxes

			foreach (CommandBarControl candidate in UIEnvironment.QuickAccessCandidates)
			{
				// Hidden candidates are left out; the check mark is whether the toolbar already
				// contains the candidate.
				if (candidate.Visible)
					e.AddItem(candidate.Caption, candidate, UIEnvironment.QuickAccessToolBar.Controls.Contains(candidate));
			}
		}

		private void _quickAccessToolbar_PreferredWidthChanged(object sender, EventArgs e)
		{
			_quickAccessToolbar.Width = _quickAccessToolbar.PreferredWidth + 5;
			_quickAccessCustomizeControl.Left = _quickAccessToolbar.Right + 1;
		}

		/// <summary>
		/// Shows the restore glyph while maximized and the maximize glyph otherwise.
		/// </summary>
		void ParentForm_SizeChanged(object sender, EventArgs e)
		{
			if(((System.Windows.Forms.Form)this.Parent).WindowState == FormWindowState.Maximized)
			{
				_maximizeButton.SetImage(_restoreBitmap);
			}
			else
			{
				_maximizeButton.SetImage(_maximizeBitmap);
			}
		}

		/// <summary>
		/// Switches the displayed tab. Hosted controls of the old tab are detached and painting is
		/// suppressed meanwhile. Groups of the new tab are built on first use, ResizeRibbon lays
		/// them out and reattaches their hosted controls, and the controller refreshes control
		/// states before one full repaint. A null tab is ignored.
		/// </summary>
		internal void SetSelectedTab(RibbonTabInfo newTab)
		{
			if (newTab == null)
				return;

			// The collapse button is disabled while the backstage tab is selected.
			this._collapseButton.Enabled = !newTab.IsBackstageTab;

			(this.Parent as MainForm).SetBackstageVisibility(newTab.IsBackstageTab);

			// Balanced by the decrement before Invalidate, so paints during reparenting return
			// early instead of drawing a half-switched state.
			_disablePaintingRefCount++;
			if (this._selectedTab != null)
			{
				foreach (RibbonGroupInfo group in this._selectedTab.Groups)
				{
					// ItemsLarge is the list scanned for hosted controls here and in ResizeRibbon.
					foreach (RibbonItemInfo item in group.ItemsLarge)
					{
						CommandBarCustomControl custCtl = item.Control as CommandBarCustomControl;
						if (custCtl != null && custCtl.Control != null)
						{
							if (custCtl.Control.Parent != null)
								custCtl.Control.Parent.Controls.Remove(custCtl.Control);
						}
					}
				}
				_selectedTab.InvalidateTextBitmap();
			}
			_selectedTab = newTab;
			_controller.SetTab(newTab);
			if (_selectedTab != null)
			{
				// Groups are built lazily, the first time a tab is selected.
				if (_selectedTab.Groups == null)
				{
					_ribbonBuilder.BuildGroups(_selectedTab);
				}
				_selectedTab.InvalidateTextBitmap();
			}
			ResizeRibbon();

			_controller.UpdateControlStates();

			_disablePaintingRefCount--;
			Invalidate();
		}

		internal void SetSelectedTab(RibbonTab ribbonTab)
		{
			// Lookup is by reference into _tabs; a tab that has no entry yields null.
			RibbonTabInfo tabInfo = ribbonTab == null ? null : FindRibbonTab(ribbonTab);
			if (tabInfo == null)
			{
				// No tab, or a RibbonTab without a RibbonTabInfo (for example a hidden one), selects the
				// first visible tab through UIEnvironment instead. That raises
				// ActiveRibbonTabChanged, which comes back here with a tab that exists.
				RibbonTab activeTab = UIEnvironment.RibbonTabs.FirstOrDefault(rt => rt.Visible);
				if (activeTab != null)
				{
					UIEnvironment.ActiveRibbonTab = activeTab;
				}
				return;
			}

			this.SetSelectedTab(tabInfo);
		}

		/// <summary>
		/// Called from the application's idle processing; the IsDisposed check keeps calls that
		/// arrive after disposal from touching the builder.
		/// </summary>
		public void OnIdle()
		{
			if (IsDisposed)
			{
				return;
			}
			_ribbonBuilder.BuildTabList(_tabs, _ctxTabGroups, false);
			_controller.OnIdle();
		}

		protected override void OnPaintBackground(PaintEventArgs pevent)
		{

			base.OnPaintBackground(pevent);
		}

		/// <summary>
		/// Paint order: content background, caption background (glass gradient or drawn blend),
		/// title text and app image, contextual group captions, tabs, the selected tab's content,
		/// then the help and collapse buttons. Tabs and content are clipped away from any scroll
		/// buttons. Exceptions are logged once and rethrown.
		/// </summary>
		protected override void OnPaint(PaintEventArgs e)
		{
			try
			{
				if (this._disablePaintingRefCount > 0)
					return;
				// Rebuilt before drawing so the tab list is current even if no idle pass ran.
				this._ribbonBuilder.BuildTabList(this._tabs, this._ctxTabGroups, false);
				Graphics g = e.Graphics;
				// The content rectangle is the client area below the title bar and tab strip.
				Rectangle ribbonContentRect = ClientRectangle;
				ribbonContentRect.Y = Metrics.TitleAndRibbonTabHeight;
				ribbonContentRect.Height -= ribbonContentRect.Y;
				using (Brush backBrush = new SolidBrush(ThemeColors.RibbonBackground))
					g.FillRectangle(backBrush, ribbonContentRect);

				// With DWM the caption area shows glass, so it is painted with a cached bitmap
				// fading from transparent to the glass colour.
				if (ThemeManager.IsDwmEnabled)
				{
					ribbonContentRect.Y = 0;
					ribbonContentRect.Height = Metrics.TitleAndRibbonTabHeight;
					// Rebuilt when missing, or when its width no longer matches the control and
					// the caption area is part of this repaint.
					if (this._captionGradient == null || this._captionGradient.Width != Width && ribbonContentRect.IntersectsWith(e.ClipRectangle))
					{
						if (this._captionGradient != null)
							this._captionGradient.Dispose();
						this._captionGradient = new Bitmap(Width, ribbonContentRect.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
						using (Graphics hg = Graphics.FromImage(this._captionGradient))
						using (Brush b1 = new LinearGradientBrush(ribbonContentRect, Color.FromArgb(0, 0, 0, 0), ThemeColors.GlassGradientColor, LinearGradientMode.Vertical))
						{
							hg.FillRectangle(b1, ribbonContentRect);
						}
						// Scales alpha across the outer 20 columns on each side: x = 0 becomes
						// transparent, x = 10 keeps half the alpha, x = 19 keeps 95%.
						for (int y = 0; y < ribbonContentRect.Height; y++)
						{
							for (int x = 0; x < 20; x++)
							{
								Double f = ((Double)x) / 20;
								Color pixel = this._captionGradient.GetPixel(x, y);
								this._captionGradient.SetPixel(x, y, Color.FromArgb((int)(pixel.A * f), pixel));

								pixel = this._captionGradient.GetPixel(Width - x - 1, y);
								this._captionGradient.SetPixel(Width - x - 1, y, Color.FromArgb((int)(pixel.A * f), pixel));

							}
						}
					}

					g.DrawImage(this._captionGradient, 0, 0);
				}
				else
				{
					// Without DWM the caption is filled with the active or inactive title-bar
					// blend of the parent MainForm.
					bool isActive = (Parent as MainForm).IsActive;
					Rectangle captionRect = new Rectangle(0, 0, Width, Metrics.TitleAndRibbonTabHeight);
					if (captionRect.IntersectsWith(e.ClipRectangle))
					{
						using (Brush captionBrush = Draw.GetGradientBrush(captionRect, isActive ? ThemeColors.TitleBarBlend : ThemeColors.InactiveTitleBarBlend, new float[] { 0, 1 }))
							g.FillRectangle(captionBrush, captionRect);
					}
				}

				Form hostForm = TopLevelControl as Form;
				bool isMaximized = hostForm.WindowState == FormWindowState.Maximized;
				DrawTitleBar(g, isMaximized, e.ClipRectangle);
				DrawContextGroupCaption(g, isMaximized);
				g.SmoothingMode = SmoothingMode.AntiAlias;

				// With no tabs, the tab strip, the content area and the help and collapse buttons
				// are all skipped.
				if (this._tabs.Count == 0)
					return;

				// Tabs and content are drawn only when the repaint reaches below the title bar.
				if (e.ClipRectangle.Bottom > Metrics.TitleBarHeight)
				{
					// tabs
					Region originalClip = null;
					// When tab scroll buttons exist, the clip becomes the content area plus the
					// tab area minus the buttons, so scrolled tabs are not drawn under them.
					if (_leftTabScrollButton != null || _rightTabScrollButton != null)
					{
						originalClip = g.Clip;
						Rectangle tabArea = new Rectangle(
							Metrics.RibbonTabStartPos,
							Metrics.TitleBarHeight,
							GetTabAreaWidth(),
							Metrics.RibbonTabAreaHeight);
						if (_leftTabScrollButton != null)
						{
							tabArea.X += Metrics.RibbonTabScrollButtonWidth;
							tabArea.Width -= Metrics.RibbonTabScrollButtonWidth;
						}
						if (_rightTabScrollButton != null)
						{
							tabArea.Width -= Metrics.RibbonTabScrollButtonWidth;
						}
						Region newClip = new Region(new Rectangle(0, Metrics.TitleAndRibbonTabHeight, Width, Metrics.RibbonContentAreaHeight));
						newClip.Union(tabArea);
						g.Clip = newClip;
					}

					// Tab x positions are shifted left by the tab scroll and right by the left
					// button's width when it is shown; RibbonTabFromPoint applies the same shift.
					int offset;
					offset = -this._tabScroll;
					if (_leftTabScrollButton != null)
					{
						offset += Metrics.RibbonTabScrollButtonWidth;
					}
					RibbonTabInfo selectedTab = _selectedTab;
					// A minimized ribbon that is not temporarily expanded shows no tab as
					// selected.
					if (UIEnvironment.RibbonMinimized && !_minimizedRibbonExpanded)
						selectedTab = null;
					RibbonTabRenderer.DrawTabs(g, offset, Width, this._tabs, selectedTab, this._trackedTab, this._keytiphandler.FocusedElement);

					if (_leftTabScrollButton != null || _rightTabScrollButton != null)
					{
						// The original clip is restored before the buttons are drawn, so the
						// buttons themselves are not clipped away.
						g.Clip = originalClip;
						DrawTabScrollButtons(g);
					}

					// content area
					originalClip = null;
					// Content is clipped to 2 px inside each side, minus any ribbon scroll
					// buttons.
					if (_leftRibbonScrollButton != null || _rightRibbonScrollButton != null)
					{
						originalClip = g.Clip;
						Rectangle newClip = new Rectangle(2, Metrics.TitleAndRibbonTabHeight, Width - 4, Metrics.RibbonContentAreaHeight);
						if (_leftRibbonScrollButton != null)
						{
							newClip.X += Metrics.RibbonScrollButtonWidth;
							newClip.Width -= Metrics.RibbonScrollButtonWidth;
						}
						if (_rightRibbonScrollButton != null)
						{
							newClip.Width -= Metrics.RibbonScrollButtonWidth;
						}
						g.Clip = new Region(newClip);
					}

					// Same offset as the animation tick and GroupFromPoint: minus the tab's
					// scroll, plus the left button's width.
					offset = -this._selectedTab.ScrollPos;
					if (_leftRibbonScrollButton != null)
					{
						offset += Metrics.RibbonScrollButtonWidth;
					}
					// The backstage tab has no content area to draw.
					if (!_selectedTab.IsBackstageTab)
					{
						if (e.ClipRectangle.Bottom > Metrics.TitleAndRibbonTabHeight)
						{
							RibbonTabRenderer.DrawTabContentArea(g, _selectedTab, offset, Metrics.TitleAndRibbonTabHeight, _controller, this._keytiphandler.FocusedElement as ABB.Robotics.RobotStudio.Environment.CommandBarControl);
						}
					}

					if (_leftRibbonScrollButton != null || _rightRibbonScrollButton != null)
					{
						g.Clip = originalClip;
						DrawRibbonScrollButtons(g);
					}
				}
				// buttons
				_helpButton.OnPaint(e);
				// The help and collapse buttons paint last, over the tab strip.
				_collapseButton.OnPaint(e);
			}
			catch (Exception ex)
			{
				StudioAppFrameworkHost.LogExceptionOnce(ex, false);
				throw;
			}
		}

		#region drawing
		/// <summary>
		/// For each contextual tab group, draws a glow fading downward, a light strip at the top,
		/// the caption text, and two vertical dividers that fade at both ends. Everything is
		/// clipped at an edge left of the caption buttons.
		/// </summary>
		void DrawContextGroupCaption(Graphics g, bool maximized)
		{
			// With a width of 1000 and 36 px caption buttons, edge = 1000 − 108 + 4 = 896.
			int edge = Width - SystemInformation.CaptionButtonSize.Width * 3 + 4;
			foreach (RibbonContextGroupInfo group in _ctxTabGroups)
			{
				Color color = group.Group.Color;

				// draw the glow
				Rectangle captionRect = new Rectangle(group.Pos, 5, group.Width, Metrics.TitleBarHeight + 8);
				if (captionRect.Right > edge)
					captionRect.Width = edge - group.Pos;
				// A group that starts at or past the edge ends the loop, so groups after it are
				// not drawn either.
				if (captionRect.Width <= 0)
					return;
				Brush glowBrush = new LinearGradientBrush(captionRect, Color.FromArgb(120, color), Color.FromArgb(0, color), LinearGradientMode.Vertical);
				g.FillRectangle(glowBrush, captionRect);

				// draw the lighter highlight
				captionRect.Y = maximized ? (Parent as MainForm).FrameBorderSize.Height : 1;
				captionRect.Height = 4;
				g.FillRectangle(new SolidBrush(ControlPaint.LightLight(group.Group.Color)), captionRect);

				// draw the text
				Rectangle textRect = new Rectangle(group.Pos + 1, 10, captionRect.Width - 2, Metrics.TitleBarHeight - 10);
				if (ThemeManager.IsDwmEnabled)
				{
					// Drawn twice with DWM: a darkened pass, then a white pass one pixel higher,
					// which leaves a dark edge under the white text.
					DrawThemeTextExWrapper.DrawText(g, group.Group.Caption, ThemeManager.BoldFont, textRect, ControlPaint.Dark(group.Group.Color, 0.3f), false, TextFormatFlags.HorizontalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
					textRect.Y -= 1;
					DrawThemeTextExWrapper.DrawText(g, group.Group.Caption, ThemeManager.BoldFont, textRect, Color.White, false, TextFormatFlags.HorizontalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
				}
				else
				{
					StringFormat stringFormat = new StringFormat(StringFormatFlags.NoWrap);
					stringFormat.Alignment = StringAlignment.Center;
					stringFormat.LineAlignment = StringAlignment.Center;
					stringFormat.Trimming = StringTrimming.EllipsisCharacter;
					g.DrawString(group.Group.Caption, ThemeManager.Font, Brushes.Black, textRect, stringFormat);
				}

				// draw the dividers
				Color lineColor = Color.FromArgb(184, 192, 190);
				// Dividers fade from transparent at the top to opaque at the middle and back to
				// transparent at the bottom.
				int lineHeight = Metrics.TitleAndRibbonTabHeight - 2;
				Brush lineBrush = Draw.GetGradientBrush(new Rectangle(group.Pos, 0, group.Width, lineHeight), new Color[]{
					Color.FromArgb(0,lineColor),
					Color.FromArgb(255,lineColor), 
					Color.FromArgb(0,lineColor)
				}, new float[] { 0, 0.5f, 1 });
				Pen linePen = new Pen(lineBrush);
				g.DrawLine(linePen, group.Pos, 0, group.Pos, lineHeight);
				g.DrawLine(linePen, group.Pos + captionRect.Width - 1, 0, group.Pos + captionRect.Width - 1, lineHeight);
			}
		}

		/// <summary>
		/// The left tab button is rounded on its left corners and the right one on its right
		/// corners, both with 6 px arcs. Hovered or pressed buttons use the highlight brush;
		/// otherwise the blend has a hard step at 40% of the height.
		/// </summary>
		private void DrawTabScrollButtons(Graphics g)
		{
			if (_leftTabScrollButton != null)
			{
				Rectangle rect = _leftTabScrollButton.Rect;
				// Shrunk 1 px on each side, then 2 px more in height, so the outline sits inside
				// the button's rectangle.
				rect.Inflate(-1, -1);
				rect.Height -= 2;
				GraphicsPath gp = new GraphicsPath();
				gp.AddArc(rect.Left, rect.Top, 6, 6, 180, 90);
				gp.AddLine(rect.Right, rect.Top, rect.Right, rect.Bottom);
				gp.AddArc(rect.Left, rect.Bottom - 6, 6, 6, 90, 90);
				gp.CloseFigure();

				Brush b = null;
				if (_leftTabScrollButton.Tracked || _leftTabScrollButton.Pressed)
				{
					b = Draw.GetControlHighlightBrush(rect, _leftTabScrollButton.Tracked, false, _leftTabScrollButton.Pressed, false);
				}
				else
				{
					b = Draw.GetGradientBrush(rect, ThemeColors.RibbonTabScrollButtonBlend,
						new float[]{
							0,
							0.4f,
							0.4f,
							1
						});
				}
				g.FillPath(b, gp);

				g.DrawPath(ThemeColors.RibbonTabBorderPen, gp);
				DrawLeftArrow(g, (rect.Right + rect.Left) / 2 + 1, (rect.Bottom + rect.Top) / 2);
			}

			if (_rightTabScrollButton != null)
			{
				Rectangle rect = _rightTabScrollButton.Rect;
				rect.Inflate(-1, -1);
				rect.Height -= 2;
				GraphicsPath gp = new GraphicsPath();
				gp.AddArc(rect.Right - 6, rect.Top, 6, 6, 270, 90);
				gp.AddArc(rect.Right - 6, rect.Bottom - 6, 6, 6, 0, 90);
				gp.AddLine(rect.Left, rect.Bottom, rect.Left, rect.Top);
				gp.CloseFigure();

				Brush b = null;
				if (_rightTabScrollButton.Tracked || _rightTabScrollButton.Pressed)
				{
					b = Draw.GetControlHighlightBrush(rect, _rightTabScrollButton.Tracked, false, _rightTabScrollButton.Pressed, false);
				}
				else
				{
					b = Draw.GetGradientBrush(rect, ThemeColors.RibbonTabScrollButtonBlend,
						new float[]{
							0,
							0.4f,
							0.4f,
							1
						});
				}
				g.FillPath(b, gp);
				g.DrawPath(ThemeColors.RibbonTabBorderPen, gp);
				DrawRightArrow(g, (rect.Right + rect.Left) / 2, (rect.Bottom + rect.Top) / 2);
			}
		}

		/// <summary>
		/// Draws each content scroll button as a border line, a shadow line and a bottom line, a
		/// highlight fill only when hovered or pressed, and an arrow 6 px inside the border.
		/// </summary>
		void DrawRibbonScrollButtons(Graphics g)
		{
			// Vertical span is the content area, inset 1 px at the top and bottom.
			int top = Metrics.TitleAndRibbonTabHeight + 1;
			int bottom = top + Metrics.RibbonContentAreaHeight - 2;

			if (_leftRibbonScrollButton != null)
			{
				int edge = Metrics.RibbonScrollButtonWidth + 2;

				g.DrawLine(ThemeColors.RibbonScrollBorderPen, edge, top, edge, bottom);
				g.DrawLine(ThemeColors.RibbonScrollBorderShadowPen, edge - 1, top, edge - 1, bottom);
				g.DrawLine(ThemeColors.RibbonScrollBorderPen, edge - Metrics.RibbonScrollButtonWidth + 1, bottom, edge - 1, bottom);
				if (_leftRibbonScrollButton.Tracked || _leftRibbonScrollButton.Pressed)
				{
					Rectangle rect = _leftRibbonScrollButton.Rect;
					rect.Inflate(-1, -1);
					rect.Height--;

					Brush b = Draw.GetControlHighlightBrush(rect, _leftRibbonScrollButton.Tracked, false, _leftRibbonScrollButton.Pressed, false);
					g.FillRectangle(b, rect);
				}
				DrawLeftArrow(g, edge - 6, (top + bottom) / 2);
			}
			if (_rightRibbonScrollButton != null)
			{
				// The right button's border sits one button width plus 2 px in from the right
				// edge, mirroring the left side.
				int edge = Width - Metrics.RibbonScrollButtonWidth - 2;

				g.DrawLine(ThemeColors.RibbonScrollBorderPen, edge, top, edge, bottom);
				g.DrawLine(ThemeColors.RibbonScrollBorderShadowPen, edge + 1, top, edge + 1, bottom);
				g.DrawLine(ThemeColors.RibbonScrollBorderPen, edge, bottom, edge + Metrics.RibbonScrollButtonWidth - 1, bottom);
				if (_rightRibbonScrollButton.Tracked || _rightRibbonScrollButton.Pressed)
				{
					Rectangle rect = _rightRibbonScrollButton.Rect;
					rect.Inflate(-1, -1);
					rect.Width--;
					rect.Height--;

					Brush b = Draw.GetControlHighlightBrush(rect, _rightRibbonScrollButton.Tracked, false, _rightRibbonScrollButton.Pressed, false);
					g.FillRectangle(b, rect);
				}

				DrawRightArrow(g, edge + 6, (top + bottom) / 2);
			}
		}

		/// <summary>
		/// Three lines form a small triangle pointing right: 5 px tall at x, 3 px at x+1, and the
		/// tip reaching x+2 on the centre line.
		/// </summary>
		void DrawRightArrow(Graphics g, int x, int y)
		{
			g.DrawLine(ThemeColors.TextColorPen, x, y, x + 2, y);
			g.DrawLine(ThemeColors.TextColorPen, x, y - 2, x, y + 2);
			g.DrawLine(ThemeColors.TextColorPen, x + 1, y - 1, x + 1, y + 1);
		}

		/// <summary>
		/// Mirror of DrawRightArrow, pointing left from x toward x−2.
		/// </summary>
		void DrawLeftArrow(Graphics g, int x, int y)
		{
			g.DrawLine(ThemeColors.TextColorPen, x, y, x - 2, y);
			g.DrawLine(ThemeColors.TextColorPen, x, y - 2, x, y + 2);
			g.DrawLine(ThemeColors.TextColorPen, x - 1, y - 1, x - 1, y + 1);
		}

		/// <summary>
		/// Draws the window caption text and the application image, and without DWM also the
		/// caption background, top border and drawn caption buttons. Nothing is drawn when the
		/// repaint starts below the title bar.
		/// </summary>
		private void DrawTitleBar(Graphics g, bool maximized, Rectangle clipRect)
		{
			// title bar
			if (clipRect.Top >= Metrics.TitleBarHeight)
				return;
			Font font = ThemeManager.GetFont(10, false);

			StringFormat stringFormat = new StringFormat(StringFormatFlags.NoWrap);
			stringFormat.Alignment = StringAlignment.Center;
			stringFormat.LineAlignment = StringAlignment.Center;
			stringFormat.Trimming = StringTrimming.Character;

			string text = UIEnvironment.MainWindow.Caption;

			// The title text is centred between the Quick Access Toolbar and the caption buttons.
			// When contextual tabs are visible, it is centred right of their captions.
			int captionButtonsWidth = SystemInformation.CaptionButtonSize.Width * 3 + 4;
			int titleLeftEdge = _quickAccessToolbar.Right + 15;
			if (_ctxTabGroups.Count > 0)
				titleLeftEdge = Math.Max(_ctxTabGroups[_ctxTabGroups.Count - 1].Pos + _ctxTabGroups[_ctxTabGroups.Count - 1].Width, titleLeftEdge);

			int imageX, imageY;
			if (ThemeManager.IsDwmEnabled)
			{
				Rectangle titleRect = new Rectangle(titleLeftEdge, 0, ClientSize.Width - titleLeftEdge - captionButtonsWidth, Metrics.TitleBarHeight);
				if (clipRect.IntersectsWith(titleRect))
				{
					if (maximized)
					{
						// When maximized, the text rectangle starts 4 px lower and loses 4 px of
						// height.
						titleRect.Y += 4;
						titleRect.Height -= 4;
					}
					DrawThemeTextExWrapper.DrawText(g, text, font, titleRect, Color.Black, true, System.Windows.Forms.TextFormatFlags.EndEllipsis | System.Windows.Forms.TextFormatFlags.HorizontalCenter | System.Windows.Forms.TextFormatFlags.NoPrefix | System.Windows.Forms.TextFormatFlags.SingleLine | System.Windows.Forms.TextFormatFlags.VerticalCenter);
				}
			}
			else
			{
				bool isActive = (Parent as MainForm).IsActive;
				Rectangle captionRect = new Rectangle(0, 0, Width, Metrics.TitleAndRibbonTabHeight);
				// The non-DWM path repaints the caption background here as well as in OnPaint,
				// then draws the text in the active or inactive brush.
				g.FillRectangle(Draw.GetGradientBrush(captionRect, isActive ? ThemeColors.TitleBarBlend : ThemeColors.InactiveTitleBarBlend, new float[] { 0, 1 }), captionRect);
				g.DrawString(text, font, isActive ? ThemeColors.MainFormCaptionBrush : ThemeColors.MainFormInactiveCaptionBrush, new Rectangle(titleLeftEdge, 0, ClientSize.Width - titleLeftEdge - captionButtonsWidth, Metrics.TitleBarHeight), stringFormat);
				g.DrawLine(ThemeColors.MainFormBorderPen, 0, 0, captionRect.Width, 0);

				// The drawn caption buttons paint only when all three exist.
				if (_minimizeButton != null && _maximizeButton != null && _closeButton != null)
				{
					_minimizeButton.OnPaint(g);
					_maximizeButton.OnPaint(g);
					_closeButton.OnPaint(g);
				}
			}
			int maximizedOffset = maximized ? 1 : 0;
			// The application image sits at x = 2 with DWM on OS major version 10 or later;
			// otherwise at 1 when maximized and 0 when not, and it is vertically centred in the
			// title bar.
			imageX = ThemeManager.IsDwmEnabled && System.Environment.OSVersion.Version.Major >= 10 ? 2 : maximizedOffset;
			imageY = maximizedOffset + (Metrics.TitleBarHeight - Metrics.SmallImageSize) / 2 + 1;
			g.DrawImage(StudioAppFrameworkHost.AppButtonImage, new Rectangle(imageX, imageY, Metrics.SmallImageSize, Metrics.SmallImageSize));
		}

		#region resize
		/// <summary>
		/// Moves the drawn caption buttons and the help and collapse buttons to the new right edge,
		/// resets every tab's content scroll to 0, then lays out tabs and content. The buttons move
		/// first because ResizeTabs measures the tab area up to the collapse button.
		/// </summary>
		protected override void OnResize(EventArgs e)
		{
			base.OnResize(e);

			if (_minimizeButton != null)
			{
				int width = SystemInformation.CaptionButtonSize.Width;
				_minimizeButton.Left = Width - width * 3 - 1;
				_maximizeButton.Left = Width - width * 2 - 1;
				_closeButton.Left = Width - width - 1;
			}

			if (_helpButton != null && _collapseButton != null)
			{
				_helpButton.Left = Width - _helpButton.Rect.Width - 4;
				_collapseButton.Left = _helpButton.Left - _collapseButton.Rect.Width - 4;
			}

			foreach (RibbonTabInfo tab in _tabs)
			{
				tab.ScrollPos = 0;
			}
			ResizeTabs();
			ResizeRibbon();
		}

		/// <summary>
		/// Fits the tab strip into the available width in three stages. If everything fits, tabs
		/// get their preferred position and width. If not, the spacing between tabs shrinks down to
		/// a 4 px gap. If that is still not enough, the widest non-contextual tabs lose width one
		/// pixel at a time. Any overflow beyond MinTabsWidth is left to the tab scroll buttons.
		/// </summary>
		void ResizeTabs()
		{
			if (_tabs.Count == 0)
			{
				return;
			}
			_tabsCompacted = false;
			int gap = 4;
			// Total preferred width, from the tab start to the right edge of the last tab.
			int tabsWidth = _tabs[_tabs.Count - 1].PreferredPos + _tabs[_tabs.Count - 1].PreferredWidth - Metrics.RibbonTabStartPos;
			int fitWidth = GetTabAreaWidth();
			if (fitWidth < tabsWidth)
			{
				// The width is never treated as smaller than MinTabsWidth; the rest is reached by
				// scrolling.
				if (fitWidth < _ribbonBuilder.MinTabsWidth)
				{
					fitWidth = _ribbonBuilder.MinTabsWidth;
				}
				int deltaWidth = tabsWidth - fitWidth;
				// Spacing can absorb at most (count − 1) × (RibbonTabDist − 4) pixels. With one
				// tab that limit is 0, so the division below is never reached with a zero divisor.
				if (deltaWidth <= (_tabs.Count - 1) * (Metrics.RibbonTabDist - gap))
				{
					// Spread evenly, with the remainder going to the first gaps: 5 tabs and a
					// deficit of 10 give shrink 2 with 2 left over, so tabs 1 to 4 move left by 3,
					// 6, 8 and 10.
					int shrinkAmount = deltaWidth / (_tabs.Count - 1);
					int over = deltaWidth - shrinkAmount * (_tabs.Count - 1);
					int cumulativeShrink = 0;
					_tabs[0].Pos = _tabs[0].PreferredPos;
					_tabs[0].Width = _tabs[0].PreferredWidth;
					for (int t = 1; t < _tabs.Count; t++)
					{
						int extraShrink = shrinkAmount;
						if (over > 0)
						{
							extraShrink += 1;
							over--;
						}
						cumulativeShrink += extraShrink;
						_tabs[t].Pos = _tabs[t].PreferredPos - cumulativeShrink;
						_tabs[t].Width = _tabs[t].PreferredWidth;
					}
				}
				else
				{
					_tabsCompacted = true;
					// Spacing is shrunk to its minimum first, and only the deficit still left is
					// taken from tab widths.
					deltaWidth -= (_tabs.Count - 1) * (Metrics.RibbonTabDist - gap);

					foreach (RibbonTabInfo tab in _tabs)
					{
						tab.Width = tab.PreferredWidth;
					}
					while (deltaWidth > 0)
					{
						RibbonTabInfo maxTab = _tabs[0];
						foreach (RibbonTabInfo tab in _tabs)
						{
							// Using >= picks the last of equally wide tabs; contextual tabs are
							// skipped, except that the search starts from the first tab.
							if (tab.Width >= maxTab.Width && tab.ContextGroup == null)
								maxTab = tab;
						}
						maxTab.Width--;
						deltaWidth--;
					}

					// Positions are repacked left to right with a fixed 4 px gap after the widths
					// shrink.
					_tabs[0].Pos = _tabs[0].PreferredPos;
					for (int t = 1; t < _tabs.Count; t++)
					{
						_tabs[t].Pos = _tabs[t - 1].Pos + _tabs[t - 1].Width + gap;
					}
				}
			}
			else
			{
				foreach (RibbonTabInfo tab in this._tabs)
				{
					tab.Width = tab.PreferredWidth;
					tab.Pos = tab.PreferredPos;
				}
			}

			UpdateTabScrollButtons(_tabScroll);
		}

		/// <summary>
		/// Shows tab scroll buttons only when the tab area is narrower than MinTabsWidth. The left
		/// button appears when scrolled, and the right one while tabs still extend past the visible
		/// area. When everything fits, the scroll resets to 0. Buttons are created or disposed to
		/// match, and the right one is placed at the right end of the tab area.
		/// </summary>
		void UpdateTabScrollButtons(int tabScroll)
		{
			int fitWidth = GetTabAreaWidth();
			bool left = false;
			bool right = false;
			if (fitWidth < _ribbonBuilder.MinTabsWidth)
			{
				left = tabScroll > 0;
				right = tabScroll + fitWidth - Metrics.RibbonTabScrollButtonWidth < _ribbonBuilder.MinTabsWidth;
			}
			else
			{
				_tabScroll = 0;
			}
			if (left == false && _leftTabScrollButton != null)
			{
				_leftTabScrollButton.Click -= _leftTabScrollButton_Click;
				_leftTabScrollButton.Dispose();
				_leftTabScrollButton = null;
			}
			if (left && _leftTabScrollButton == null)
			{
				_leftTabScrollButton = new InertButton(this, new Rectangle(Metrics.RibbonTabStartPos, Metrics.TitleBarHeight, Metrics.RibbonTabScrollButtonWidth, Metrics.RibbonTabAreaHeight), null, null, false);
				_leftTabScrollButton.Click += _leftTabScrollButton_Click;
			}
			if (right == false && _rightTabScrollButton != null)
			{
				_rightTabScrollButton.Click -= _rightTabScrollButton_Click;
				_rightTabScrollButton.Dispose();
				_rightTabScrollButton = null;
			}
			if (right && _rightTabScrollButton == null)
			{
				// Created at x = 0 and moved to its real position just below.
				_rightTabScrollButton = new InertButton(this, new Rectangle(0, Metrics.TitleBarHeight, Metrics.RibbonTabScrollButtonWidth, Metrics.RibbonTabAreaHeight), null, null, false);
				_rightTabScrollButton.Click += _rightTabScrollButton_Click;
			}
			if (_rightTabScrollButton != null)
			{
				_rightTabScrollButton.Left = Metrics.RibbonTabStartPos + fitWidth - Metrics.RibbonTabScrollButtonWidth;
			}
		}

		/// <summary>
		/// Scrolls tabs right by 30 px, capped so the last tab ends at the right button. With
		/// MinTabsWidth 600, an area of 400 and a 14 px button, the cap is 600 − 386 = 214.
		/// </summary>
		private void _rightTabScrollButton_Click(object sender, EventArgs e)
		{
			int fitWidth = GetTabAreaWidth();
			int maxScroll = _ribbonBuilder.MinTabsWidth - (fitWidth - Metrics.RibbonTabScrollButtonWidth);
			_tabScroll = _tabScroll + 30;
			if (_tabScroll > maxScroll)
			{
				_tabScroll = maxScroll;
			}
			UpdateTabScrollButtons(_tabScroll);
			Invalidate();
		}

		/// <summary>
		/// Scrolls tabs left by 30 px, not below 0.
		/// </summary>
		private void _leftTabScrollButton_Click(object sender, EventArgs e)
		{
			_tabScroll = _tabScroll - 30;
			if (_tabScroll < 0)
			{
				_tabScroll = 0;
			}
			UpdateTabScrollButtons(_tabScroll);
			Invalidate();
		}

		/// <summary>
		/// Width from the tab start up to 4 px left of the collapse button, so it depends on the
		/// collapse button already being placed.
		/// </summary>
		private int GetTabAreaWidth()
		{
			return _collapseButton.Left - 4 - Metrics.RibbonTabStartPos;
		}

		/// <summary>
		/// Picks the size configuration for the current width, applies each group's size variant,
		/// widens narrow groups from the spare width, positions the groups from x = 5, and
		/// attaches, moves or detaches the hosted controls of each group. It needs a selected tab
		/// with size configurations, and its Groups must be built.
		/// </summary>
		void ResizeRibbon()
		{
			if (_selectedTab == null || _selectedTab.SizeConfigs == null)
			{
				return;
			}
			RibbonSizeConfiguration matchedSizeConfig = null;
			int freeWidth;
			int offset;
			foreach (RibbonSizeConfiguration tsc in _selectedTab.SizeConfigs)
			{
				// The first configuration narrower than the control wins (strictly narrower; equal
				// width does not match). If none fits, the last one is used.
				if (Width > tsc.Width)
				{
					matchedSizeConfig = tsc;
					break;
				}
			}

			// The left scroll button is dropped here and recreated by UpdateScrollButtons if the
			// tab's scroll position still needs it.
			if (this._leftRibbonScrollButton != null)
			{
				this._leftRibbonScrollButton.Click -= _leftRibbonScrollButton_Click;
				this._leftRibbonScrollButton.Dispose();
				this._leftRibbonScrollButton = null;
			}

			if (matchedSizeConfig == null)
			{
				matchedSizeConfig = _selectedTab.SizeConfigs[_selectedTab.SizeConfigs.Count - 1];
			}
			_selectedTab.ActiveSizeConfig = matchedSizeConfig;
			UpdateScrollButtons(_selectedTab.ScrollPos);

			// Spare width is the control width minus the configuration width, never negative, and
			// it is handed out to groups in order.
			freeWidth = Width - matchedSizeConfig.Width;
			if (freeWidth < 0) freeWidth = 0;
			offset = 5;
			foreach (RibbonGroupInfo group in _selectedTab.Groups)
			{
				RibbonGroupSize groupSize;
				groupSize = matchedSizeConfig.GroupSizes[group.RibbonGroup];
				switch (groupSize)
				{
					case RibbonGroupSize.Large:
						group.Items = group.ItemsLarge;
						group.Width = group.LargeWidth;
						break;
					case RibbonGroupSize.Medium:
						group.Items = group.ItemsMedium;
						group.Width = group.MediumWidth;
						break;
					case RibbonGroupSize.Small:
						group.Items = group.ItemsSmall;
						group.Width = group.SmallWidth;
						break;
					case RibbonGroupSize.Collapsed:
						group.Items = group.ItemsCollapsed;
						group.Width = group.CollapsedWidth;
						break;
				}
				if (group.Width < group.PreferredMinWidth && groupSize != RibbonGroupSize.Collapsed)
				{
					// A group under its preferred minimum is widened from what is still spare.
					// With 20 spare, width 50 and a minimum of 64, it grows by 14 to 64, its
					// controls shift right by 7 to stay centred, and 6 px remain spare.
					int diff = Math.Min(freeWidth, group.PreferredMinWidth - group.Width);
					group.Width += diff;
					freeWidth -= diff;
					group.ControlOffset = diff / 2;
				}
				else
				{
					group.ControlOffset = 0;
				}
				group.Pos = offset;
				offset += group.Width + Metrics.RibbonGroupDist;

				// this fixes the drawing problem when maximizing with a RWS window present.
				// disable painting, then enable it after all the adds are complete
				this._disablePaintingRefCount++;
				foreach (RibbonItemInfo item in group.ItemsLarge)
				{
					CommandBarCustomControl custCtl = item.Control as CommandBarCustomControl;
					if (custCtl != null && custCtl.Control != null)
					{
						// A hosted control shows only if its group is not collapsed and the chosen
						// size variant still contains it; otherwise it is removed from its parent.
						if (groupSize == RibbonGroupSize.Collapsed || !group.Items.Any(i => i.Control == custCtl))
						{
							if (custCtl.Control.Parent != null)
								custCtl.Control.Parent.Controls.Remove(custCtl.Control);
						}
						else
						{
							if (custCtl.Control.Parent == null)
								Controls.Add(custCtl.Control);
							// Right-aligned to its item's rectangle within the group, and placed
							// below the tab strip.
							custCtl.Control.Location = new Point(group.Pos + group.ControlOffset + item.Rect.X + item.Rect.Width - custCtl.Control.Width, item.Rect.Y + Metrics.TitleAndRibbonTabHeight);
						}
					}
				}
				this._disablePaintingRefCount--;
			}
		}

		/// <summary>
		/// Pages right by one visible content width, capped at the configuration width minus the
		/// visible width. The buttons are updated for the target position before the animation
		/// runs.
		/// </summary>
		private void _rightRibbonScrollButton_Click(object sender, EventArgs e)
		{
			int contentWidth = Width - Metrics.RibbonScrollButtonWidth;
			if (_leftRibbonScrollButton != null)
				contentWidth -= Metrics.RibbonScrollButtonWidth;
			int maxScroll = _selectedTab.ActiveSizeConfig.Width - contentWidth;
			int newScroll = _selectedTab.ScrollPos + contentWidth;
			if (newScroll > maxScroll)
			{
				newScroll = maxScroll;
			}
			UpdateScrollButtons(newScroll);
			AnimateRibbonScroll(_selectedTab.ScrollPos, newScroll);
		}

		/// <summary>
		/// Pages left by one visible content width, not below 0.
		/// </summary>
		private void _leftRibbonScrollButton_Click(object sender, EventArgs e)
		{
			int contentWidth = Width - Metrics.RibbonScrollButtonWidth;
			if (_rightRibbonScrollButton != null)
				contentWidth -= Metrics.RibbonScrollButtonWidth;
			int newScroll = _selectedTab.ScrollPos - contentWidth;
			if (newScroll < 0)
			{
				newScroll = 0;
			}
			UpdateScrollButtons(newScroll);
			AnimateRibbonScroll(_selectedTab.ScrollPos, newScroll);
		}

		/// <summary>
		/// Shows the left content scroll button when scrollVal &gt; 0, and the right one while
		/// scrollVal is below the maximum. Then it passes the resulting offset and button widths to
		/// the controller. Maximum: configuration width minus control width, plus one button width
		/// when positive; with 1200 and 1000 that is 200 plus the button width.
		/// </summary>
		private void UpdateScrollButtons(int scrollVal)
		{
			int maxScroll = _selectedTab.ActiveSizeConfig.Width - Width;
			if (maxScroll > 0)
				maxScroll += Metrics.RibbonScrollButtonWidth;
			if (scrollVal <= 0)
			{
				if (_leftRibbonScrollButton != null)
				{
					_leftRibbonScrollButton.Click -= _leftRibbonScrollButton_Click;
					_leftRibbonScrollButton.Dispose();
					_leftRibbonScrollButton = null;
				}
			}
			else
			{
				if (_leftRibbonScrollButton == null)
				{
					_leftRibbonScrollButton = new InertButton(this, new Rectangle(2, Metrics.TitleAndRibbonTabHeight, Metrics.RibbonScrollButtonWidth, Metrics.RibbonContentAreaHeight), null, null, false);
					_leftRibbonScrollButton.Click += _leftRibbonScrollButton_Click;
				}
			}

			if (scrollVal >= maxScroll)
			{
				if (_rightRibbonScrollButton != null)
				{
					_rightRibbonScrollButton.Click -= _rightRibbonScrollButton_Click;
					_rightRibbonScrollButton.Dispose();
					_rightRibbonScrollButton = null;
				}
			}
			else
			{
				if (_rightRibbonScrollButton == null)
				{
					_rightRibbonScrollButton = new InertButton(this, new Rectangle(0, Metrics.TitleAndRibbonTabHeight, Metrics.RibbonScrollButtonWidth, Metrics.RibbonContentAreaHeight), null, null, false);
					_rightRibbonScrollButton.Click += _rightRibbonScrollButton_Click;
				}
				_rightRibbonScrollButton.Left = Width - 2 - Metrics.RibbonScrollButtonWidth;
			}
			int offset = -scrollVal;
			if (_leftRibbonScrollButton != null)
			{
				offset += Metrics.RibbonScrollButtonWidth;
			}
			_controller.SetScrollState(offset,
				_leftRibbonScrollButton != null ? Metrics.RibbonScrollButtonWidth : 0,
				_rightRibbonScrollButton != null ? Metrics.RibbonScrollButtonWidth : 0);

		}


		/// <summary>
		/// Scrolls in nine synchronous repaints at 0%, 10% … 80% of the distance, then jumps to the
		/// target. From 0 to 500 the steps are 0, 50, …, 400, then 500. Refresh paints immediately,
		/// so the UI thread is busy until the animation ends.
		/// </summary>
		void AnimateRibbonScroll(int oldScroll, int newScroll)
		{
			for (int i = 0; i < 9; i++)
			{
				_selectedTab.ScrollPos = oldScroll + ((newScroll - oldScroll) * i / 10);
				Refresh();
			}
			_selectedTab.ScrollPos = newScroll;
			Invalidate();
		}
		#endregion
		#region mouse

		protected override void OnMouseMove(MouseEventArgs e)
		{
			base.OnMouseMove(e);

			RibbonTabInfo tab = RibbonTabFromPoint(e.X, e.Y);
			// The screen tip follows the cursor, 22 px above it.
			this._tabScreenTipMgr.Location = new Point(e.X, e.Y - 22);
			if (tab != this._trackedTab)
			{
				// Tab text gets a screen tip only when tabs are compacted and may be cut off; "&"
				// characters are removed from it.
				if (tab != null && this._tabsCompacted)
				{
					this._tabScreenTipMgr.SetTrackedText(tab.Text.Replace("&", ""));
				}
				else
				{
					this._tabScreenTipMgr.SetTrackedText(null);
				}
				if (this._trackedTab != null)
				{
					this._trackedTab.InvalidateTextBitmap();
				}
				this._trackedTab = tab;
				if (this._trackedTab != null)
				{
					this._trackedTab.InvalidateTextBitmap();
				}
				Invalidate(new Rectangle(0, Metrics.TitleBarHeight, Width, Metrics.RibbonTabAreaHeight));
			}

			RibbonGroupInfo group = GroupFromPoint(e.X, e.Y);
			if (group != this._trackedGroup)
			{
				this._trackedGroup = group;
				// A group that has finished fading (-1) restarts its animation at 0; the timer
				// then raises it step by step.
				if (group != null && group.TrackedAnim < 0)
				{
					group.TrackedAnim = 0;
				}
				EnsureAnimTimerStarted();
			}
		}

		/// <summary>
		/// A left double click on a normal tab toggles the minimized ribbon; on the backstage tab
		/// it does nothing.
		/// </summary>
		protected override void OnMouseDoubleClick(MouseEventArgs e)
		{
			base.OnMouseDoubleClick(e);
			if (e.Button != MouseButtons.Left)
				return;

			RibbonTabInfo tab = RibbonTabFromPoint(e.X, e.Y);
			if (tab != null && !tab.IsBackstageTab)
				UIEnvironment.RibbonMinimized = !UIEnvironment.RibbonMinimized;
		}

		/// <summary>
		/// A left click on the selected backstage tab closes the backstage. A click on another tab
		/// resets the hover animation of the current groups, shows or hides the backstage, and for
		/// normal tabs sets the active tab. A minimized ribbon then shows itself temporarily for
		/// normal tabs.
		/// </summary>
		protected override void OnMouseDown(MouseEventArgs e)
		{
			base.OnMouseDown(e);

			if (e.Button != MouseButtons.Left)
				return;

			RibbonTabInfo tab = RibbonTabFromPoint(e.X, e.Y);
			if (tab == _selectedTab && _selectedTab.IsBackstageTab)
				UIEnvironment.BackstageVisible = false;
			else if (tab != null && tab != _selectedTab)
			{
				foreach (RibbonGroupInfo group in _selectedTab.Groups)
					group.TrackedAnim = -1;
				UIEnvironment.BackstageVisible = tab.IsBackstageTab;
				if (!tab.IsBackstageTab)
					UIEnvironment.ActiveRibbonTab = tab.RibbonTab;	// also triggers SetSelectedTab
			}

			if (tab != null && UIEnvironment.RibbonMinimized && !tab.IsBackstageTab)
			{
				ExpandMinimizedRibbon(true);
			}
		}

		/// <summary>
		/// A right click in the 25 px band below the title bar opens the Quick Access customize
		/// popup at the cursor; the returned task is not awaited.
		/// </summary>
		protected override void OnMouseUp(MouseEventArgs e)
		{
			base.OnMouseUp(e);
			if (e.Button == MouseButtons.Right)
			{
				if (e.Y > Metrics.TitleBarHeight && e.Y < Metrics.TitleBarHeight + 25)
				{
					// show the QAT customization popup menu
					var popupMenu = new PopupMenu(_quickAccessCustomizeControl.Button.Popup, true);
					PopupManager.FromControl(this).ShowPopupAsync(popupMenu, PointToScreen(e.Location));
				}

			}
		}

		/// <summary>
		/// Leaving the control clears tab hover at once, and lets the timer fade the tracked group
		/// out.
		/// </summary>
		protected override void OnMouseLeave(EventArgs e)
		{
			base.OnMouseLeave(e);
			if (_trackedTab != null)
			{
				_trackedTab.InvalidateTextBitmap();
				_trackedTab = null;
				_tabScreenTipMgr.SetTrackedText(null);
				Invalidate();
			}
			if (_trackedGroup != null)
			{
				_trackedGroup = null;
				EnsureAnimTimerStarted();
			}
		}

		internal void EnsureAnimTimerStarted()
		{
			if (!this._animTimerStarted)
			{
				this._animationTimer.Start();
				this._animTimerStarted = true;
			}
		}

		/// <summary>
		/// Returns the tab whose span strictly contains x, or null. y must lie between
		/// TitleBarHeight + 2 and TitleAndRibbonTabHeight, and points on a tab scroll button belong
		/// to no tab. x is shifted into tab coordinates with the same offset as OnPaint.
		/// </summary>
		RibbonTabInfo RibbonTabFromPoint(int x, int y)
		{
			if ((y < (Metrics.TitleBarHeight + 2)) || (y > (Metrics.TitleAndRibbonTabHeight)))
				return null;

			if (_leftTabScrollButton != null)
			{
				if (_leftTabScrollButton.Rect.Contains(x, y))
					return null;
			}
			if (_rightTabScrollButton != null)
			{
				if (_rightTabScrollButton.Rect.Contains(x, y))
					return null;
			}

			int offset = -_tabScroll;
			if (_leftTabScrollButton != null)
			{
				offset += Metrics.RibbonTabScrollButtonWidth;
			}
			x -= offset;
			foreach (RibbonTabInfo tab in _tabs)
			{
				if (x > tab.Pos && x < tab.Pos + tab.Width)
				{
					return tab;
				}
			}

			return null;
		}

		/// <summary>
		/// Returns the first entry that wraps this exact RibbonTab, or null.
		/// </summary>
		RibbonTabInfo FindRibbonTab(RibbonTab ribbonTab)
		{
			return _tabs.Find(rti => rti.RibbonTab == ribbonTab);
		}

		/// <summary>
		/// Returns the group of the selected tab under the point, or null. y is measured from 8 px
		/// below the tab strip and must lie within the content height. x is shifted by the content
		/// offset, and points over a scroll button are rejected.
		/// </summary>
		RibbonGroupInfo GroupFromPoint(int x, int y)
		{
			if (_selectedTab == null)
				return null;
			y -= Metrics.TitleAndRibbonTabHeight + 8;
			int offset = -_selectedTab.ScrollPos;
			if (_leftRibbonScrollButton != null)
				offset += Metrics.RibbonScrollButtonWidth;
			x -= offset;

			if (_leftRibbonScrollButton != null && x < Metrics.RibbonScrollButtonWidth)
				return null;
			if (_rightRibbonScrollButton != null && x > Width - Metrics.RibbonScrollButtonWidth)
				return null;
			if (y < 0)
				return null;
			if (y > Metrics.RibbonContentAreaHeight)
				return null;

			foreach (RibbonGroupInfo group in _selectedTab.Groups)
			{
				if (x > group.Pos && x < group.Pos + group.Width)
				{
					return group;
				}
			}
			return null;
		}

		/// <summary>
		/// On a non-client hit test, the screen position packed into LParam (x in the low word, y
		/// in the high word, both signed) is converted to client coordinates. Over title-bar areas
		/// the control answers -1 (HTTRANSPARENT), so the hit test passes to the form beneath,
		/// which then handles caption dragging.
		/// </summary>
		protected override void WndProc(ref System.Windows.Forms.Message m)
		{
			if (m.Msg == 0x84)			// WM_NCHITTEST 
			{
				// From Nc mouse messaget, m.LParam contains mouse position in screen coord. Convert it into it client coordinate. 
				short lx = unchecked((short)(m.LParam.ToInt32() & 0xffff));
				short ly = unchecked((short)((m.LParam.ToInt32() >> 16) & 0xffff));
				Point clientOrigin = PointToScreen(new Point(0, 0));
				ly -= unchecked((short)clientOrigin.Y);
				lx -= unchecked((short)clientOrigin.X);
				if (InTitleBar(lx, ly))
				{
					m.Result = (IntPtr)(-1);
					return;
				}
			}
			base.WndProc(ref m);
		}

		/// <summary>
		/// Inside the title bar: everything with DWM, otherwise everything left of the drawn
		/// caption buttons (8 px of slack). In the tab row: empty space that is not on a tab, left
		/// of the collapse button. Everything else is client area.
		/// </summary>
		bool InTitleBar(int x, int y)
		{
			if (y < 0)
				return false;

			if (y < Metrics.TitleBarHeight)
			{
				if (ThemeManager.IsDwmEnabled || x < Width - SystemInformation.CaptionButtonSize.Width * 3 + 8)
					return true;
			}
			else if (y < Metrics.TitleAndRibbonTabHeight)
			{
				return RibbonTabFromPoint(x, y) == null && x > 0 && x < _collapseButton.Left;
			}

			return false;
		}

		#endregion

		#region accessibility
		/// <summary>
		/// Accessibility clients get a custom object that reads tabs and groups through the
		/// Accessibility* methods below.
		/// </summary>
		protected override AccessibleObject CreateAccessibilityInstance()
		{
			return new RibbonControlAccessibleObject(this);
		}

		internal List<RibbonTabInfo> AccessibilityGetTabs()
		{
			return _tabs;
		}

		internal void SimulateClick(CommandBarControl control)
		{
			if (control != null)
			{
				_controller.SimulateClick(control);
			}
		}

		/// <summary>
		/// Looks only in the currently selected tab.
		/// </summary>
		internal RibbonGroupInfo AccessibilityGetGroupInfo(RibbonGroup group)
		{
			return this._selectedTab.FindGroup(group);
		}

		/// <summary>
		/// The point is in this control's client coordinates.
		/// </summary>
		internal bool IsOnQaConfigButton(int x, int y)
		{
			if (_quickAccessCustomizeControl == null)
				return false;
			Rectangle rect = new Rectangle(_quickAccessCustomizeControl.Location, _quickAccessCustomizeControl.Size);
			return rect.Contains(x, y);
		}
		#endregion

		internal void InvalidateGroup(CommandBarControl ctl)
		{
			_ribbonBuilder.InvalidateTabList(ctl);
		}

		/// <summary>
		/// The group argument is not used; the whole tab list is invalidated.
		/// </summary>
		internal void InvalidateGroup(RibbonGroup grp)
		{
			_ribbonBuilder.InvalidateTabList(null);
		}

		internal void InvalidateTabList()
		{
			_ribbonBuilder.InvalidateTabList(null);
		}

		/// <summary>
		/// Any temporary expansion is collapsed first; then the height becomes the tab strip alone
		/// or the full ribbon, and the collapse button's glyph and tooltip are set to match.
		/// </summary>
		internal void MinimizeRibbon(bool minimize)
		{
			ExpandMinimizedRibbon(false);
			int newHeight = Metrics.TitleAndRibbonTabHeight;
			if (!minimize)
				newHeight += Metrics.RibbonContentAreaHeight + 3;

			Height = newHeight;

			_collapseButton.SetImage(minimize ? Images.ArrowDown : Images.ArrowUp);
			_collapseButton.SetToolTipText(minimize ? Properties.Resources.ExpandRibbon : Properties.Resources.MinimizeRibbon);
		}

		/// <summary>
		/// Expanding undocks the ribbon, moves it to child index 0 (front of the z-order) and gives
		/// it full height at the top. The form's top padding keeps its other docked children below
		/// the tab strip, so only the content area overlays them. Collapsing re-docks it at
		/// tab-strip height and removes the padding. Layout is suspended while this happens.
		/// </summary>
		internal void ExpandMinimizedRibbon(bool expand)
		{
			if (_minimizedRibbonExpanded != expand)
			{
				Form mainForm = (Form)Parent;
				mainForm.SuspendLayout();
				if (expand)
				{
					Dock = DockStyle.None;
					mainForm.Controls.SetChildIndex(this, 0);
					UpdateZOrder();
					Height = Metrics.TitleAndRibbonTabHeight + Metrics.RibbonContentAreaHeight + 3;
					Width = Parent.ClientSize.Width;
					Location = new Point(0, 0);
					mainForm.Padding = new Padding(0, Metrics.TitleAndRibbonTabHeight, 0, 0);
				}
				else
				{
					Dock = DockStyle.Top;
					Height = Metrics.TitleAndRibbonTabHeight;
					// Restoring docking also restores the child index. The last child docks first,
					// so the ribbon spans the full width above the form's other docked children (a
					// fixed index shifted once the backstage was brought to the front).
					mainForm.Controls.SetChildIndex(this, mainForm.Controls.Count - 1);
					mainForm.Padding = new Padding(0, 0, 0, 0);
				}
				_minimizedRibbonExpanded = expand;
				mainForm.ResumeLayout();
			}
		}

		/// <summary>
		/// Returns true to swallow a message. The keytip handler gets the first chance. Then, while
		/// a minimized ribbon is temporarily expanded, a mouse-button-down on anything outside the
		/// ribbon and outside any popup collapses it and consumes that click.
		/// </summary>
		internal bool PreFilterMessage(Message m)
		{
			if (this._keytiphandler != null)
			{
				bool filtered = this._keytiphandler.PreFilterMessage(m);
				if (filtered)
					return true;
			}

			if (m.Msg == 0x201 || m.Msg == 0xA1 || m.Msg == 0x204 || m.Msg == 0xA4)		// WM_LBUTTONDOWN || WM_NCLBUTTONDOWN || WM_RBUTTONDOWN || WM_NCRBUTTONDOWN
				if (_minimizedRibbonExpanded)
				{
					Control clickedControl = Control.FromHandle(m.HWnd);
					bool minimize = true;
					// Walks up the parent chain from the clicked window; reaching this control or
					// a popup means the click belongs to the ribbon.
					while (clickedControl != null)
					{
						if (clickedControl == this)
						{
							minimize = false;
							break;
						}
						if (clickedControl is PopupBase)
						{
							minimize = false;
							break;
						}
						clickedControl = clickedControl.Parent;
					}
					if (minimize)
					{
						ExpandMinimizedRibbon(false);
						return true;
					}
				}

			return false;
		}

		/// <summary>
		/// The next DWM paint rebuilds the gradient, and tab text bitmaps are re-rendered with the
		/// new theme.
		/// </summary>
		internal void OnThemeChanged()
		{
			this._captionGradient = null;
			foreach (RibbonTabInfo ti in this._tabs)
			{
				ti.InvalidateTextBitmap();
			}
		}

		/// <summary>
		/// When the backstage opens, the first entry in _tabs is selected as the backstage tab;
		/// when it closes, the active ribbon tab is selected again.
		/// </summary>
		internal void OnBackstageVisibleChanged()
		{
			if (UIEnvironment.BackstageVisible)
			{
				this.SetSelectedTab(this._tabs[0]);
			}
			else
			{
				this.SetSelectedTab(UIEnvironment.ActiveRibbonTab);
			}
		}

		internal void OnVisibleContextTabGroupsChanged()
		{
			// Rebuilds with an extra true argument, unlike the idle and paint rebuilds, then
			// repaints everything.
			_ribbonBuilder.BuildTabList(_tabs, _ctxTabGroups, true, true);
			Invalidate();
		}
	}
	#endregion
}
