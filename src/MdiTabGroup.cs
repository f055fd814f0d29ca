/*
 * Implements a tab strip control that hosts one document window at a time and draws its tabs in
 * one row, or in two rows when the active window belongs to a category. Windows enter through
 * AddWindow and leave through RemoveWindow. Both record entries in _items, where each entry is
 * either a window tab or a category tab whose Children hold windows, and both then call
 * UpdateTabs, which only marks the layout stale and invalidates the strip. The measuring happens
 * in DoLayout, called from OnPaint, which sets each tab's position, width and outline and places
 * the header buttons. SetActiveWindow swaps the hosted control and adjusts _startOffset to bring
 * the active tab into view. The mouse handlers switch, close, reorder and drag tabs between
 * groups, while a static context menu shared by all groups acts on whichever group last opened it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

using ABB.Robotics.RobotStudio.Environment;

namespace ValleTia.StudioAppFramework
{
    /// <summary>
    /// The upper strip draws the tabs and header buttons, and the area below it holds the active
    /// window's control, which ResizeActiveControl places under one or two tab rows.
    /// </summary>
    internal class MdiTabGroup : Control
    {
        /// <summary>
        /// Set when tab positions are stale; DoLayout clears it on the next paint. UpdateTabs
        /// invalidates only when the flag was clear, so repeated calls between paints cause at most
        /// one invalidate.
        /// </summary>
        private bool _needLayout;
    
        /// <summary>
        /// Entry of the window whose control is currently a child of this group, or null when
        /// nothing has been activated. Painting, hit testing, the header buttons and the static
        /// menu handlers all depend on it.
        /// </summary>
        private MdiChildInfo _activeControl;

        /// <summary>
        /// True from a left press on a window tab until mouse-up. It is also set on the target
        /// group when another group hands a drag over to it.
        /// </summary>
        private bool _isDragging;
        /// <summary>
        /// Owner of all tab groups. It is used to find the group under the cursor while dragging,
        /// to move windows between groups, and as the reference size for FractionalSize.
        /// </summary>
        private MdiClientEx _mdiClient;
        private InertButton _fullScreenButton;
        private InertButton _leftButton;
        private InertButton _rightButton;
        private InertButton _arrowButton;
        private InertButton _zoomInButton;
        private InertButton _zoomOutButton;
        private InertButton _zoomResetButton;
        private InertButton _closeButton;
        /// <summary>
        /// Horizontal scroll offset of the tab strip in pixels. Tabs are drawn translated left by
        /// this amount, and hit tests add it back to the mouse X.
        /// </summary>
        private int _startOffset;
        /// <summary>
        /// This group's share of the owner's width or height, depending on the split direction;
        /// OnResize recomputes it.
        /// </summary>
        private double _fractionalSize;
        private ToolTip _toolTip;
        /// <summary>
        /// Tab under the mouse while not dragging. DrawTab gives it a light overlay and shows its
        /// close button.
        /// </summary>
        private MdiTabInfoBase _trackedTab;
        private Point _startDragPos;
        /// <summary>
        /// True while the mouse is over the close button of _trackedTab. This switches the tooltip
        /// text and highlights that button.
        /// </summary>
        private bool _trackingCloseButton;
        /// <summary>
        /// Width reserved at the right for header buttons, measured by DoLayout from the control's
        /// right edge to the leftmost placed button. Tabs are clipped out of this area and
        /// scrolling treats it as the end of the visible strip.
        /// </summary>
        private int _mdiButtonAreaWidth;
        /// <summary>
        /// One context menu shared by every group. Its static handlers act on
        /// _groupDisplayingContextMenu, which ShowWindowMenu sets just before showing the menu.
        /// </summary>
        private static CommandBarPopup _tabContextMenu;
        private static MdiTabGroup _groupDisplayingContextMenu;

        /// <summary>
        /// Button images shared by all instances, loaded once from embedded resources in the static
        /// constructor.
        /// </summary>
        private static Bitmap _fullScreenBitmap;
        private static Bitmap _leftBitmap;
        private static Bitmap _rightBitmap;
        private static Bitmap _zoomInBitmap;
        private static Bitmap _zoomOutBitmap;
        private static Bitmap _zoomResetBitmap;
        private static Bitmap _closeBitmap;

        /// <summary>
        /// Cursor shown once a tab drag has moved more than 5 pixels from its start point.
        /// </summary>
        private static Cursor _dragCursor;
        private static StringFormat _tabStringFormat;

        /// <summary>
        /// Builds the shared tab context menu and wires its enable and execute handlers once per
        /// process. It then loads the shared button images and the drag cursor from resources
        /// embedded next to this type.
        /// </summary>
        static MdiTabGroup()
        {
            CommandBarButton cmdBtnClose = new CommandBarButton(null, ValleTia.StudioAppFramework.Properties.Resources.MenuButtonClose);
            CommandBarButton cmdBtnRename = new CommandBarButton(null, ValleTia.StudioAppFramework.Properties.Resources.MenuButtonRename);
            CommandBarButton cmdBtnHorizGroup = new CommandBarButton(null, ValleTia.StudioAppFramework.Properties.Resources.MenuButtonHorizTabGroup);
            CommandBarButton cmdBtnVertGroup = new CommandBarButton(null, ValleTia.StudioAppFramework.Properties.Resources.MenuButtonVertTabGroup);
            CommandBarButton cmdBtnNextGroup = new CommandBarButton(null, ValleTia.StudioAppFramework.Properties.Resources.MenuButtonNextTabGroup);
            CommandBarButton cmdBtnPrevGroup = new CommandBarButton(null, ValleTia.StudioAppFramework.Properties.Resources.MenuButtonPrevTabGroup);
            CommandBarButton cmdBtnFullScreen = new CommandBarButton(null, ValleTia.StudioAppFramework.Properties.Resources.FullScreen);

            _tabContextMenu = new CommandBarPopup(null);
            _tabContextMenu.Controls.Add(cmdBtnClose);
            _tabContextMenu.Controls.Add(cmdBtnRename);
            _tabContextMenu.Controls.Add(new CommandBarSeparator());
            _tabContextMenu.Controls.Add(cmdBtnHorizGroup);
            _tabContextMenu.Controls.Add(cmdBtnVertGroup);
            _tabContextMenu.Controls.Add(new CommandBarSeparator());
            _tabContextMenu.Controls.Add(cmdBtnNextGroup);
            _tabContextMenu.Controls.Add(cmdBtnPrevGroup);
            _tabContextMenu.Controls.Add(new CommandBarSeparator());
            _tabContextMenu.Controls.Add(cmdBtnFullScreen);

            cmdBtnClose.UpdateCommandUI += new UpdateCommandUIEventHandler(cmdBtnClose_UpdateUI);
            cmdBtnRename.UpdateCommandUI += new UpdateCommandUIEventHandler(cmdBtnRename_UpdateUI);
            cmdBtnHorizGroup.UpdateCommandUI += new UpdateCommandUIEventHandler(cmdBtnHorizGroup_UpdateUI);
            cmdBtnVertGroup.UpdateCommandUI += new UpdateCommandUIEventHandler(cmdBtnVertGroup_UpdateUI);
            cmdBtnNextGroup.UpdateCommandUI += new UpdateCommandUIEventHandler(cmdBtnNextGroup_UpdateCommandUI);
            cmdBtnPrevGroup.UpdateCommandUI += new UpdateCommandUIEventHandler(cmdBtnPrevGroup_UpdateCommandUI);

            // The full-screen item has no UpdateCommandUI handler, so its enabled state comes from
            // this default alone.
            cmdBtnFullScreen.DefaultEnabled = true;

            cmdBtnClose.ExecuteCommand += new ExecuteCommandEventHandler(cmdBtnClose_Click);
            cmdBtnRename.ExecuteCommand += new ExecuteCommandEventHandler(cmdBtnRename_Click);
            cmdBtnHorizGroup.ExecuteCommand += new ExecuteCommandEventHandler(cmdBtnHorizGroup_Click);
            cmdBtnVertGroup.ExecuteCommand += new ExecuteCommandEventHandler(cmdBtnVertGroup_Click);
            cmdBtnNextGroup.ExecuteCommand += new ExecuteCommandEventHandler(cmdBtnNextGroup_ExecuteCommand);
            cmdBtnPrevGroup.ExecuteCommand += new ExecuteCommandEventHandler(cmdBtnPrevGroup_ExecuteCommand);
            cmdBtnFullScreen.ExecuteCommand += new ExecuteCommandEventHandler(cmdBtnFullScreen_ExecuteCommand);

            _fullScreenBitmap = new Bitmap(typeof(MdiTabGroup), "Images.CaptionFullScreen.bmp");
            // For this image, white pixels become transparent. The other .bmp images below use the
            // parameterless MakeTransparent overload, and the .png images are used as loaded.
            _fullScreenBitmap.MakeTransparent(Color.White);
            _leftBitmap = new Bitmap(typeof(MdiTabGroup), "Images.TabLeftArrow.bmp");
            _leftBitmap.MakeTransparent();
            _rightBitmap = new Bitmap(typeof(MdiTabGroup), "Images.TabRightArrow.bmp");
            _rightBitmap.MakeTransparent();
            _zoomInBitmap = new Bitmap(typeof(MdiTabGroup), "Images.ZoomIn.png");
            _zoomOutBitmap = new Bitmap(typeof(MdiTabGroup), "Images.ZoomOut.png");
            _zoomResetBitmap = new Bitmap(typeof(MdiTabGroup), "Images.ZoomReset.png");
            _closeBitmap = new Bitmap(typeof(MdiTabGroup), "Images.CaptionClose.bmp");
            _closeBitmap.MakeTransparent();
            _dragCursor = new Cursor(typeof(MdiTabGroup), "Images.DRAGMOVE.CUR");
            // NoWrap keeps captions on one line, both when DoLayout measures them and when DrawTab
            // draws them, so the measured width matches the drawn text.
            _tabStringFormat = new StringFormat(StringFormatFlags.NoWrap);
        }

        /// <summary>
        /// Top-level tabs in display order. Each entry is either a single window or a category that
        /// keeps its own ordered list of child windows.
        /// </summary>
        private List<MdiTabInfoBase> _items = new List<MdiTabInfoBase>();

        /// <summary>
        /// Creates a double-buffered, user-painted control that does not take focus itself, builds
        /// the header buttons and their tooltips, and hooks global active-window changes so the tab
        /// highlight is repainted when focus moves.
        /// </summary>
        public MdiTabGroup(MdiClientEx mdiClient)
        {
            SetStyle(ControlStyles.AllPaintingInWmPaint, true);
            SetStyle(ControlStyles.UserPaint, true);
            SetStyle(ControlStyles.DoubleBuffer, true);
            // Opaque skips the background erase; OnPaint fills the tab rows itself and the hosted
            // control covers the area below.
            SetStyle(ControlStyles.Opaque, true);
            SetStyle(ControlStyles.Selectable, false);

            this.BackColor = SystemColors.Control;
            _mdiClient = mdiClient;
            _needLayout = true;

            _toolTip = new ToolTip();
            _toolTip.ShowAlways = true;
            // The tooltip starts inactive. SetTrackedTab switches it on with fitting text only
            // while the mouse is over a tab.
            _toolTip.Active = false;
            _toolTip.AutomaticDelay = 500;
            _toolTip.SetToolTip(this, "");

            // The buttons are square and vertically centred in the first tab row. DoLayout later
            // sets their horizontal positions and moves them down one row when a category row is
            // shown.
            Rectangle buttonRect = new Rectangle(0, (Metrics.TabHeight - Metrics.MdiButtonSize) / 2, Metrics.MdiButtonSize, Metrics.MdiButtonSize);

            _fullScreenButton = new InertButton(this, buttonRect, _fullScreenBitmap, _toolTip, true);
            _zoomInButton = new InertButton(this, buttonRect, _zoomInBitmap, _toolTip, true);
            _zoomOutButton = new InertButton(this, buttonRect, _zoomOutBitmap, _toolTip, true);
            _zoomResetButton = new InertButton(this, buttonRect, _zoomResetBitmap, _toolTip, true);
            // The close button has no owner control and no tooltip. DrawTab moves and paints it on
            // the active or hovered tab, and OnMouseDown detects clicks on it from coordinates
            // alone.
            _closeButton = new InertButton(null, buttonRect, _closeBitmap, null, true);


            // The arrow and scroll buttons are 4 pixels narrower, which matches the buttonDist - 4
            // spacing DoLayout uses for them.
            buttonRect.Width -= 4;

            _arrowButton = new InertButton(this, buttonRect, Draw.MenuArrowBitmap, _toolTip, true);
            _leftButton = new InertButton(this, buttonRect, _leftBitmap, _toolTip, true);
            _rightButton = new InertButton(this, buttonRect, _rightBitmap, _toolTip, true);
            // The arrow button's popup lists this group's windows; grp_DisplayCommandGroup fills
            // the list each time it is shown.
            _arrowButton.Popup = new CommandBarPopup(null, "");

            CommandBarButtonGroup grp = new CommandBarButtonGroup(null);
            _arrowButton.Popup.Controls.Add(new CommandBarHeader(ValleTia.StudioAppFramework.Properties.Resources.MenuWindows));
            _arrowButton.Popup.Controls.Add(grp);
            grp.DisplayCommandGroup += new DisplayCommandGroupEventHandler(grp_DisplayCommandGroup);
            grp.ExecuteCommand += new CommandGroupExecuteCommandEventHandler(grp_ExecuteCommand);

            _fullScreenButton.Click += new EventHandler(_fullScreenButton_Click);
            _leftButton.Click += new EventHandler(_leftButton_Click);
            _rightButton.Click += new EventHandler(_rightButton_Click);
            _zoomInButton.Click += new EventHandler(_zoomInButton_Click);
            _zoomOutButton.Click += new EventHandler(_zoomOutButton_Click);
            _zoomResetButton.Click += new EventHandler(_zoomResetButton_Click);
            _fullScreenButton.SetToolTipText(ValleTia.StudioAppFramework.Properties.Resources.FullScreen);
            _arrowButton.SetToolTipText(ValleTia.StudioAppFramework.Properties.Resources.MenuWindows);
            _zoomInButton.SetToolTipText(ValleTia.StudioAppFramework.Properties.Resources.ZoomIn);
            _zoomOutButton.SetToolTipText(ValleTia.StudioAppFramework.Properties.Resources.ZoomOut);
            _zoomResetButton.SetToolTipText(ValleTia.StudioAppFramework.Properties.Resources.ZoomReset);

            // Both events lead to InvalidateTabArea, so the colours of the active tab follow focus
            // as it moves between windows and groups.
            DocumentWindow.ActiveDocumentWindowChanged += new EventHandler(Window_ActiveWindowChanged);
            Window.ActiveWindowChanged += new EventHandler(Window_ActiveWindowChanged);
        }

        /// <summary>
        /// Appends the window at the end of the group and activates it only when the group has no
        /// active window yet.
        /// </summary>
        public void AddWindow(DocumentWindow wnd, bool visible)
        {
            AddWindow(wnd, -1, false);
        }

        /// <summary>
        /// Records a window either directly in _items or inside its category's Children. pos is an
        /// index into whichever list is chosen, or -1 to append. The category's visibility is then
        /// recomputed from its children, and the window becomes active if alwaysSetActive is true
        /// or nothing was active.
        /// </summary>
        public void AddWindow(DocumentWindow wnd, int pos, bool alwaysSetActive)
        {
            // Categories are used only while UIEnvironment.GroupDocumentWindows is on. Otherwise a
            // categorised window becomes a plain top-level tab, and DoLayout appends the category
            // name to its caption.
            MdiCategoryInfo cat = wnd.Category != null && UIEnvironment.GroupDocumentWindows ? EnsureCategory(wnd.Category) : null;

            MdiChildInfo ci = new MdiChildInfo();
            ci.Window = wnd;
            // Visibility is read from the window manager, so the group can hold a window that has
            // no tab drawn.
            ci.Visible = WindowManager.IsWindowVisible(wnd);
            ci.Category = cat;
            if( pos == -1 )
            {
                if (cat != null)
                {
                    cat.Children.Add(ci);
                }
                else
                {
                    _items.Add(ci);
                }
            }
            else
            {
                if (cat != null)
                {
                    cat.Children.Insert(pos, ci);
                }
                else
                {
                    _items.Insert(pos, ci);
                }
            }

            if (cat != null)
            {
                // A category tab shows only while at least one child is visible. For example,
                // adding a hidden window to a category that EnsureCategory has just created as
                // visible sets that category back to hidden.
                cat.Visible = ci.Category.Children.Any(c => c.Visible);
            }

            // When alwaysSetActive is false, the first window added to an empty group still
            // becomes active, so a non-empty group normally has an active window.
            if( alwaysSetActive || _activeControl == null )
            {
                SetActiveWindow(wnd);
            }
            UpdateTabs();
        }

        /// <summary>
        /// Flattens _items into windows in display order, yielding each category's children where
        /// the category sits. The sequence is lazy, so a caller that changes _items or a Children
        /// list while iterating must copy it first, as RemoveWindow does with ToList.
        /// </summary>
        public IEnumerable<MdiChildInfo> GetAllControls()
        {
            foreach( MdiTabInfoBase i in this._items )
            {
                MdiChildInfo child = i as MdiChildInfo;
                if (child != null)
                {
                    yield return child;
                }

                MdiCategoryInfo cat = i as MdiCategoryInfo;
                if (cat != null)
                {
                    foreach (MdiChildInfo c in cat.Children)
                    {
                        yield return c;
                    }
                }
            }
        }

        public IEnumerable<MdiChildInfo> GetAllVisibleControls()
        {
            return GetAllControls().Where(ci => ci.Visible);
        }

        /// <summary>
        /// Returns the existing category entry with this name, or appends a new visible one at the
        /// end of _items, so each category name appears at most once.
        /// </summary>
        private MdiCategoryInfo EnsureCategory(string category)
        {            
            MdiCategoryInfo cat = GetCategory(category);
            if (cat == null)
            {
                cat = new MdiCategoryInfo();
                cat.Category = category;
                cat.Visible = true;
                _items.Add(cat);
            }
            return cat;
        }        

        public MdiCategoryInfo GetCategory(string category)
        {
            // Category names are compared with ordinal string equality, and the first match wins.
            return this._items.OfType<MdiCategoryInfo>().FirstOrDefault(c => c.Category == category);
        }

        /// <summary>
        /// Removes a window from the group. If it was active, a neighbour is activated first: the
        /// next visible window, otherwise the previous one, otherwise the first window that is not
        /// full screen, which may be null.
        /// </summary>
        public void RemoveWindow( DocumentWindow wnd )
        {
            MdiChildInfo ci = GetMdiChildInfo(wnd);
            if( ci == _activeControl )
            {
                IEnumerable<MdiChildInfo> allControls = GetAllControls();
                List<MdiChildInfo> allVisibleControls = GetAllVisibleControls().ToList();
                // Example: with visible windows A, B and C and B active, visPos is 1 and C is
                // chosen. With C active, visPos is 2, which equals Count - 1, so B is chosen. If B
                // is the only visible window, the fallback below applies.
                int visPos = allVisibleControls.IndexOf(ci);
                if (visPos < allVisibleControls.Count - 1)
                {
                    SetActiveWindow(allVisibleControls[visPos + 1]);
                }
                else if(visPos > 0)
                {
                    SetActiveWindow(allVisibleControls[visPos - 1]);
                }
                else
                {
                    SetActiveWindow(allControls.FirstOrDefault(w => !w.Window.FullScreen ));
                }
            }
            // Category bookkeeping. A category left with no children loses its tab. Otherwise its
            // visibility is recomputed, and a LastActiveChild pointing at the removed window is
            // cleared so a later click on the category tab does not choose it.
            MdiCategoryInfo cat = ci.Category;
            if (cat != null)
            {
                cat.Children.Remove(ci);
                cat.Visible = ci.Category.Children.Any(c => c.Visible);
                if (cat.Children.Count == 0)
                {
                    _items.Remove(cat);
                }
                else if (cat.LastActiveChild == ci)
                {
                    cat.LastActiveChild = null;
                }
            }
            else
            {
                _items.Remove(ci);
            }
            UpdateTabs();
        }

        /// <summary>
        /// Swaps the hosted control of a window, but only while that window is active. For an
        /// inactive window nothing changes here; SetActiveWindow later adds whatever Window.Control
        /// is at that time.
        /// </summary>
        public void ReplaceControl(Window wnd, Control oldCtl, Control newCtl)
        {
            if( wnd == null )
            {
                // A null window raises ArgumentNullException, and a window this group does not
                // hold raises ArgumentException.
                throw new ArgumentNullException();
            }
            MdiChildInfo ci = GetMdiChildInfo(wnd);
            if( ci == null )
            {
                throw new ArgumentException("wnd");
            }
            if( _activeControl == ci )
            {
                Controls.Remove(oldCtl);
                Controls.Add(newCtl);
                newCtl.Visible = true;
                ResizeActiveControl();
            }
        }

        public void SetActiveWindow(Window wnd)
        {
            SetActiveWindow(GetMdiChildInfo(wnd));
        }

        /// <summary>
        /// Recomputes a window's visibility, counting full-screen windows as hidden. When the
        /// active window becomes hidden, activation moves to the first visible window, and the tab
        /// strip is re-laid out.
        /// </summary>
        public void UpdateWindowVisibility(Window wnd)
        {
            bool visible = WindowManager.IsWindowVisible(wnd);
            MdiChildInfo ci = GetMdiChildInfo(wnd);
            if( ci.Window.FullScreen )
            {
                visible = false;
            }
            // An unchanged visibility returns early, without relayout or a change of activation.
            if (ci.Visible == visible)
            {
                return;
            }
            ci.Visible = visible;
            if (ci.Category != null)
            {
                ci.Category.Visible = ci.Category.Children.Any(c => c.Visible);
            }
            // Activation is also recomputed when the group holds exactly one window, so a lone
            // window that becomes visible gets activated; if none is visible, the current
            // activation stays.
            if( ( _activeControl == ci && !visible ) || GetAllControls().Count() == 1 )
            {
                MdiChildInfo baseCtl = GetFirstVisibleWindow();
                if( baseCtl != null )
                {
                    SetActiveWindow(baseCtl);
                }
            }
            UpdateTabs();
        }

        /// <summary>
        /// First visible window in display order, with category children counted where their
        /// category sits, or null.
        /// </summary>
        public MdiChildInfo GetFirstVisibleWindow()
        {
            return GetAllVisibleControls().FirstOrDefault();
        }

        public Window GetActiveWindow()
        {
            if( _activeControl == null )
            {
                return null;
            }
            return _activeControl.Window;
        }

        /// <summary>
        /// Makes ci the hosted window. The previous control is removed from Controls, and the new
        /// one is hidden, added, sized, then shown before the strip scrolls to bring its tab into
        /// view. A null ci only removes the current control. The layout is marked stale, but no
        /// repaint is requested here.
        /// </summary>
        public void SetActiveWindow( MdiChildInfo ci )
        {
            // Re-activating the active window does nothing only while its control is still a child
            // of this group; otherwise the control is added again.
            if( ci == _activeControl && Controls.Contains(ci.Window.Control) )
            {
                return;
            }

            MdiCategoryInfo prevCategory = _activeControl != null ? _activeControl.Category : null;

            if( _activeControl != null )
            {
                Controls.Remove(_activeControl.Window.Control);
            }

            _activeControl = ci;
            if( _activeControl != null )
            {
                // The control is shown only after it has been added and sized. Exceptions thrown
                // by the Visible setter are swallowed, so activation continues either way.
                try
                {
                    _activeControl.Window.Control.Visible = false;
                }
                catch(Exception)
                { }

                Controls.Add(_activeControl.Window.Control);
                ResizeActiveControl();
                
                try
                {
                    _activeControl.Window.Control.Visible = true;
                }
                catch (Exception)
                { }

                // Scroll state is recomputed only when the active category changes, since the
                // second tab row and its total width depend on that category.
                MdiCategoryInfo category = _activeControl != null ? _activeControl.Category : null;
                if (category != prevCategory)
                {
                    UpdateScrollState();
                }

                if (category != null)
                {
                    category.LastActiveChild = ci;
                }

                // Brings the tab into view using positions from the last layout. Example: with a
                // visible width of 300 and a tab at TabPos 350 with width 80, 430 - 0 > 300, so
                // _startOffset becomes 130 and the tab's right edge meets the button area.
                int visibleWidth = Width - _mdiButtonAreaWidth;
                if (ci.TabPos < _startOffset)
                {
                    // Scrolling left leaves MdiTabOffset pixels before the tab, and the offset is
                    // clamped at 0.
                    _startOffset = ci.TabPos - Metrics.MdiTabOffset;
                    if (_startOffset < 0)
                    {
                        _startOffset = 0;
                    }
                }
                else if (ci.TabPos + ci.TabWidth - _startOffset > visibleWidth)
                {
                    _startOffset = ci.TabPos + ci.TabWidth - visibleWidth;
                }

                UpdateScrollButtons();
            }
            
            _needLayout = true;
        }

        /// <summary>
        /// True when the group holds no window, visible or not; RemoveWindow drops categories once
        /// they have no children.
        /// </summary>
        public bool IsEmpty
        {
            get
            {
                return !GetAllControls().Any();
            }            
        }

        /// <summary>
        /// Written by OnResize; the setter stores any value without checks.
        /// </summary>
        public double FractionalSize
        {
            get { return _fractionalSize; }
            set { _fractionalSize = value; }
        }

        /// <summary>
        /// Linear search over all windows, including those inside categories. Returns null when the
        /// window is not in this group.
        /// </summary>
        public MdiChildInfo GetMdiChildInfo( Window wnd )
        {
            return GetAllControls().FirstOrDefault( ci => ci.Window == wnd );
        }

        /// <summary>
        /// Moves activation and keyboard focus one step along the visible windows in display order.
        /// A null window starts at the first visible window when going forward, or at the last when
        /// going backward. Stepping past either end returns false and changes nothing.
        /// </summary>
        public bool MoveFocusToNextWindow(Window wnd, bool forward)
        {
            List<MdiChildInfo> visibleControls = GetAllControls().Where(c => c.Visible).ToList();
            if( wnd == null )
            {
                MdiChildInfo baseCtl = forward ? visibleControls[0] : visibleControls[visibleControls.Count - 1];
                SetActiveWindow(baseCtl.Window);
                baseCtl.Window.Control.Focus();
                return true;
            }
            
            MdiChildInfo ci = GetMdiChildInfo(wnd);
            // A window missing from the visible list gives index -1. Going forward then lands on
            // the first visible window, and going backward returns false.
            int index = visibleControls.IndexOf(ci);
            index += forward ? 1 : -1;
            if( index >= visibleControls.Count )
            {
                return false;
            }
            if( index < 0 )
            {
                return false;
            }
            ci = visibleControls[index];
            SetActiveWindow(ci.Window);
            ci.Window.Control.Focus();
            return true;
        }

        /// <summary>
        /// Only schedules layout: it sets the flag and invalidates the tab area, and DoLayout does
        /// the work during the next paint. If the flag is already set, nothing is invalidated here.
        /// </summary>
        public void UpdateTabs()
        {
            if( !_needLayout )
            {
                _needLayout = true;
                InvalidateTabArea();
            }
        }

        /// <summary>
        /// Runs during painting, using the paint Graphics so captions are measured with the fonts
        /// they are drawn in. Visible top-level tabs are placed left to right from MdiTabOffset -
        /// 1, and each visible category also lays out its children for the second row. The header
        /// buttons are then placed right to left from the right edge, and the reserved button width
        /// is stored for clipping and scrolling.
        /// </summary>
        private void DoLayout(Graphics g)
        {
            if( !_needLayout )
            {
                return;
            }
            _needLayout = false;

            int nextPos = Metrics.MdiTabOffset - 1;
            foreach( MdiTabInfoBase ci in _items )
            {
                MdiChildInfo child = ci as MdiChildInfo;
                if (child != null)
                {
                    // Without grouping, a categorised window's caption carries its category in
                    // parentheses, for example "Editor (Logs)". A category tab shows only the
                    // category name.
                    ci.Caption = UIEnvironment.GroupDocumentWindows || child.Window.Category == null ? child.Window.Caption :
                        String.Format("{0} ({1})", child.Window.Caption, child.Window.Category);
                } 
                else
                {
                    MdiCategoryInfo cat = ci as MdiCategoryInfo;
                    if( cat != null )
                    {
                        ci.Caption = cat.Category;
                    }
                }

                if( ci.Visible )
                {
                    // A category tab counts as active when it holds the active window, so it gets
                    // the bold font and the active layout width.
                    bool isActive = (ci == _activeControl) ||
                        (_activeControl != null && ci == _activeControl.Category);
                    ci.TabPos = nextPos;
                    SizeF stringSize = g.MeasureString(ci.Caption,
                        isActive ? ThemeManager.BoldFont : ThemeManager.Font, 999, _tabStringFormat);
                    // Tab width is the text width plus the close button, the gap and the spacing.
                    // Inactive tabs get one extra pixel, and every tab is at least two tab heights
                    // wide. Example: text measuring 50 with those three metrics summing to 26
                    // gives 76 when active and 77 when inactive, unless two tab heights is larger.
                    ci.TabWidth = (int)stringSize.Width + Metrics.MdiButtonSize + Metrics.MdiButtonDist + Metrics.MdiTabSpace;
                    if( !isActive )
                    {
                        ++ci.TabWidth;
                    }
                    if( ci.TabWidth < Metrics.MdiTabHeight * 2 )
                    {
                        ci.TabWidth = Metrics.MdiTabHeight * 2;
                    }

                    // The outline is open at the bottom: left side, top edge, right side. This
                    // lets the tab join the area below it.
                    ci.TabPath = CreateTabPath(nextPos, ci, 0, Metrics.MdiTabHeight);

                    // Tabs sit edge to edge, each starting where the previous visible one ended.
                    // Hidden entries take no space and keep their old positions.
                    nextPos += ci.TabWidth;

                    MdiCategoryInfo cat = ci as MdiCategoryInfo;
                    if( cat != null )
                    {
                        // The children of every visible category are laid out, not only the active
                        // one's, so positions are ready when another category becomes active.
                        LayoutCategoryChildren(g, cat);
                    }
                }
            }

            _fullScreenButton.Enabled = !_activeControl.Window.Locked;
            // Buttons are placed right to left, starting 2 pixels inside the right border. Each
            // chained assignment both positions a button and moves nextButtonPos further left.
            int nextButtonPos = this.Width - 2;
            int yPos = (Metrics.TabHeight - Metrics.MdiButtonSize) / 2;
            int buttonDist = Metrics.MdiButtonSize + Metrics.MdiButtonDist;

            // When a category row is shown, the buttons move down into the second row.
            if (_activeControl != null && _activeControl.Category != null)
            {
                yPos += Metrics.MdiTabHeight;
            }

            _fullScreenButton.Left = nextButtonPos = nextButtonPos - buttonDist;
            _fullScreenButton.Top = yPos;
            _arrowButton.Left = nextButtonPos = nextButtonPos - (buttonDist - 4);
            _arrowButton.Top = yPos;

            // The zoom buttons take space only when the active window supports zoom; otherwise the
            // scroll buttons sit directly left of the arrow button.
            if( ZoomEnabled )
            {
                _zoomInButton.Left = nextButtonPos = nextButtonPos - buttonDist;
                _zoomInButton.Top = yPos;
                _zoomResetButton.Left = nextButtonPos = nextButtonPos - (buttonDist);
                _zoomResetButton.Top = yPos;
                _zoomOutButton.Left = nextButtonPos = nextButtonPos - (buttonDist);
                _zoomOutButton.Top = yPos;
            }

            // The scroll buttons are always positioned and counted in the reserved width, although
            // OnPaint draws them only when one of them is enabled.
            _rightButton.Left = nextButtonPos = nextButtonPos - (buttonDist - 4);
            _rightButton.Top = yPos;
            _leftButton.Left = nextButtonPos = nextButtonPos - (buttonDist - 4);
            _leftButton.Top = yPos;

            // Example: with a width of 400 and the leftmost button at 320, _mdiButtonAreaWidth is
            // 80 and the tabs may use 0 to 320.
            _mdiButtonAreaWidth = this.Width - nextButtonPos;

            // Both scroll updates need the positions and the button width computed just above.
            UpdateScrollState();
            UpdateScrollButtons();
        }

        /// <summary>
        /// Places a category's visible children in the second row, starting at MdiTabOffset + 6,
        /// and stores the row's right end in TotalTabWidth for the scroll calculations. Child
        /// captions omit the category, because the category tab above shows it.
        /// </summary>
        private void LayoutCategoryChildren(Graphics g, MdiCategoryInfo cat)
        {
            int nextPos = Metrics.MdiTabOffset + 6;
            foreach( MdiChildInfo c in cat.Children )
            {
                c.Caption = c.Window.Caption;

                if( c.Visible ) 
                {
                    // Only the window itself counts as active here, so only the active window's
                    // tab in this row is measured in bold.
                    bool isActive = (c == _activeControl);
                    c.TabPos = nextPos;
                    SizeF stringSize = g.MeasureString(c.Window.Caption,
                        isActive ? ThemeManager.BoldFont : ThemeManager.Font, 9999, _tabStringFormat);
                    c.TabWidth = (int)stringSize.Width + Metrics.MdiButtonSize + Metrics.MdiButtonDist + Metrics.MdiTabSpace;
                    if( !isActive )
                    {
                        ++c.TabWidth;
                    }
                    if( c.TabWidth < Metrics.MdiTabHeight * 2 )
                    {
                        c.TabWidth = Metrics.MdiTabHeight * 2;
                    }                    

                    // Second-row outlines start 2 pixels below the first row and are 2 pixels
                    // shorter.
                    c.TabPath = CreateTabPath(nextPos, c, Metrics.MdiTabHeight + 2, Metrics.MdiTabHeight - 2);
                    nextPos += c.TabWidth;
                }
            }

            cat.TotalTabWidth = nextPos;
        }

        /// <summary>
        /// Builds the open outline of a tab: up the left side from yOffs + h to yOffs + 2, across
        /// the top, and down the right side. The left edge starts MdiTabOffset - 3 pixels before x,
        /// and the right edge ends MdiTabSpace short of the full width, so neighbouring outlines
        /// can overlap; OnPaint draws the active tab last to keep it in front.
        /// </summary>
        private GraphicsPath CreateTabPath(int x, MdiTabInfoBase ci, int yOffs, int h)
        {
            GraphicsPath p = new GraphicsPath();
            p.AddLine(x - Metrics.MdiTabOffset + 3, yOffs + h, x - Metrics.MdiTabOffset + 3, yOffs + 2);
            p.AddLine(x - Metrics.MdiTabOffset + 3, yOffs + 2, x + ci.TabWidth - Metrics.MdiTabSpace, yOffs + 2);
            p.AddLine(x + ci.TabWidth - Metrics.MdiTabSpace, yOffs + 2, x + ci.TabWidth - Metrics.MdiTabSpace, yOffs + h);
            return p;
        }

        /// <summary>
        /// Lays out if needed, then paints the strip background, the borders and the header
        /// buttons. It then clips out the button area and shifts by -_startOffset to draw the tabs.
        /// Inactive tabs are drawn right to left, so each left tab covers its right neighbour. The
        /// active tab, or the active window's category, is drawn last and on top, and the second
        /// row repeats this for the category's children.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);

            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            this.DoLayout(e.Graphics);

            Rectangle r = new Rectangle(0, 0, this.Width, Metrics.MdiTabHeight);
            g.FillRectangle(ThemeColors.TabBackgroundBrush, r);

            // The second row is filled with the last colour of the active blend. DrawTab uses the
            // same colour for the line under an active tab, so an active tab blends into the row
            // below it.
            if (_activeControl != null && _activeControl.Category != null)
            {
                r.Y += Metrics.MdiTabHeight;
                using (Brush brush = new SolidBrush(ThemeColors.TabActiveBlend.Last()))
                {
                    g.FillRectangle(brush, r);
                }
                g.DrawLine(ThemeColors.BorderPen, 0, Metrics.MdiTabHeight * 2, this.Width, Metrics.MdiTabHeight * 2);
            }

            g.DrawRectangle(ThemeColors.BorderPen, 0, 0, this.Width - 1, this.Height - 1);
            g.DrawLine(ThemeColors.BorderPen, 0, Metrics.MdiTabHeight, this.Width, Metrics.MdiTabHeight);

            _fullScreenButton.OnPaint(g);
            _arrowButton.OnPaint(g);

            if( ZoomEnabled )
            {
                _zoomInButton.OnPaint(g);
                _zoomOutButton.OnPaint(g);
                _zoomResetButton.OnPaint(g);
            }

            // The scroll buttons are drawn only when the tabs overflow in at least one direction.
            if (_leftButton.Enabled || _rightButton.Enabled)
            {
                _leftButton.OnPaint(g);
                _rightButton.OnPaint(g);
            }

            // The button area is clipped out before translating, so scrolled tabs are never drawn
            // under the buttons.
            g.ExcludeClip(new Rectangle(this.Width - _mdiButtonAreaWidth, 0, _mdiButtonAreaWidth, this.Height));
            Matrix originalMatrix = g.Transform;
            g.TranslateTransform(-_startOffset, 0);

            MdiCategoryInfo category = _activeControl != null ? _activeControl.Category : null;
            // In the top row, a category tab stands in for its active child.
            MdiTabInfoBase currentTab = category ?? (MdiTabInfoBase)_activeControl; 

            for ( int i = _items.Count - 1; i >= 0; --i ) 
            {
                MdiTabInfoBase tab = _items[i];
                if (tab != category && tab.Visible)
                {
                    DrawTab(g, tab, false, false, 0);
                }
            }

            if (currentTab != null)
            {
                // The top-row active tab always uses the active colours. Only the second-row tab
                // checks whether its window holds global focus.
                DrawTab(g, currentTab, true, true, 0);
            }

            if (category != null)
            {
                for (int i = category.Children.Count - 1; i >= 0; --i)
                {
                    MdiChildInfo ci = category.Children[i];
                    if (ci != _activeControl && ci.Visible)
                    {
                        DrawTab(g, ci, false, false, Metrics.MdiTabHeight);
                    }
                }

                if (_activeControl != null)
                {
                    DrawTab(g, _activeControl, true, _activeControl.Window == Window.ActiveWindow, Metrics.MdiTabHeight);
                }
            }

            g.Transform = originalMatrix;
        }

        /// <summary>
        /// Fills a tab's outline with a gradient from the active or inactive blend, shifted when
        /// AltColor is set. A hovered inactive tab gets a white overlay. The outline and caption
        /// are then drawn, and for the active tab the bottom border is painted over in the fill
        /// colour. The close button is drawn on the active tab and on the hovered tab.
        /// </summary>
        private void DrawTab(Graphics g, MdiTabInfoBase ci, bool activeTab, bool activeWindow, int yOffs)
        {
            Color[] blend = activeWindow ? ThemeColors.TabActiveBlend : ThemeColors.TabInactiveBlend;
            bool isChild = ci is MdiChildInfo && ((MdiChildInfo)ci).Category != null;
            if (ci.AltColor)
            {
                Color[] altBlend = new Color[blend.Length];
                for (int i = 0; i < blend.Length; ++i)
                {
                    // AltColor raises red by 10 percent, capped at 255, and lowers green by 5 and
                    // blue by 10 percent; alpha becomes opaque. Example: (200, 200, 200) becomes
                    // (220, 190, 180).
                    altBlend[i] = Color.FromArgb(Math.Min(255, blend[i].R * 110 / 100), blend[i].G * 95 / 100, blend[i].B * 90 / 100);
                }
                blend = altBlend;
            }
            Rectangle tabRect = new Rectangle(ci.TabPos, 2 + yOffs, ci.TabWidth, Metrics.MdiTabHeight - 1);
            if (ci.TabPath != null)
            {
                using (Brush tabBrush = Draw.GetGradientBrush(tabRect, blend, ThemeColors.TabBlendPositions))
                {
                    g.FillPath(tabBrush, ci.TabPath);
                }
                // Hover overlay: white at alpha 60, skipped on the active tab.
                if (ci == _trackedTab && !activeTab)
                {
                    using (Brush overlay = new SolidBrush(Color.FromArgb(60, 255, 255, 255)))
                    {
                        g.FillPath(overlay, ci.TabPath);
                    }
                }
                g.DrawPath(ThemeColors.BorderPen, ci.TabPath);
            }
            // Caption text moves down 3 pixels in the first row and 4 in the second, to follow the
            // outline offsets.
            tabRect.Y += isChild ? 4 : 3;
            tabRect.Height -= 2;
            g.DrawString(ci.Caption, activeTab ? ThemeManager.BoldFont : ThemeManager.Font, ThemeColors.TextBrush, tabRect, _tabStringFormat);
            if (activeTab)
            {
                // This line runs along the border line OnPaint drew below the row, at MdiTabHeight
                // or twice that. Drawing it in the fill colour opens the active tab into the area
                // beneath.
                using (Pen pen = new Pen(blend[blend.Length - 1]))
                {
                    g.DrawLine(pen,
                        ci.TabPos - Metrics.MdiTabOffset + 4, yOffs + Metrics.MdiTabHeight,
                        ci.TabPos + ci.TabWidth - Metrics.MdiTabSpace - 1, yOffs + Metrics.MdiTabHeight);
                }
            }
            if (activeTab || _trackedTab == ci)
            {
                // Covers the same horizontal span that OnMouseDown and OnMouseMove treat as the
                // close button: MdiButtonSize wide, ending MdiButtonDist before the tab's end
                // minus MdiTabSpace.
                _closeButton.Location = new Point(ci.TabPos + ci.TabWidth - Metrics.MdiTabSpace - (Metrics.MdiButtonSize + Metrics.MdiButtonDist),
                    (Metrics.MdiTabHeight - Metrics.MdiButtonSize) / 2 + yOffs + (isChild ? 3 : 2));
                // The button is highlighted only while the mouse is over the close button of this
                // particular tab.
                _closeButton.Tracked = _trackingCloseButton && _trackedTab == ci;
                _closeButton.OnPaint(g);
            }
        }

        /// <summary>
        /// A left click on a window tab closes it when over the close button and the window is not
        /// locked. Otherwise the click activates and focuses the window and starts a drag with
        /// mouse capture. A right click activates and focuses; the menu opens on mouse-up. On a
        /// category tab, the close button closes its unlocked children in order, stopping at the
        /// first that refuses, and elsewhere activates the category's last active visible child or
        /// its first visible one.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);

            MdiTabInfoBase ci = GetTabFromPoint(new Point(e.X, e.Y));
            // Only the horizontal span is tested, using the scrolled X. Example: with a tab ending
            // at 200, MdiTabSpace 10, MdiButtonDist 2 and MdiButtonSize 14, an X + offset strictly
            // between 174 and 188 hits the button.
            bool atCloseButton = (ci != null) &&
                (e.X + _startOffset > ci.TabPos + ci.TabWidth - Metrics.MdiTabSpace - (Metrics.MdiButtonDist + Metrics.MdiButtonSize)) &&
                (e.X + _startOffset < ci.TabPos + ci.TabWidth - Metrics.MdiTabSpace - Metrics.MdiButtonDist);

            MdiChildInfo mdiChild = ci as MdiChildInfo;
            if( mdiChild != null )
            {
                if( e.Button == MouseButtons.Left )
                {
                    if( atCloseButton && !mdiChild.Window.Locked )
                    {
                        mdiChild.Window.Close();
                        // Returning here skips activation and the drag for the tab being closed.
                        return;
                    }
                    if( _activeControl != mdiChild )
                    {
                        SetActiveWindow(mdiChild);
                    }
                    if( mdiChild.Window != null && mdiChild.Window.Control != null )
                    {
                        mdiChild.Window.Control.Focus();
                    }
                    _isDragging = true;
                    _startDragPos = new Point(e.X, e.Y);
                    // Hover tracking is cleared while a drag is in progress.
                    SetTrackedTab(null, false);
                    // Capture keeps mouse moves arriving at this control after the cursor leaves
                    // it, which the cross-group drag in OnMouseMove depends on.
                    Win32.SetCapture(this.Handle);
                }
                else if( e.Button == MouseButtons.Right )
                {
                    if( _activeControl != mdiChild )
                    {
                        SetActiveWindow(mdiChild);
                    }

                    if (mdiChild.Window != null && mdiChild.Window.Control != null)
                    {
                        mdiChild.Window.Control.Focus();
                    }
                }
            }

            MdiCategoryInfo cat = ci as MdiCategoryInfo;
            if( cat != null )
            {
                if( atCloseButton )
                {
                    // The children are copied first, so the loop still works if a close removes
                    // entries from cat.Children.
                    foreach (MdiChildInfo child in cat.Children.ToArray())
                    {
                        if (!child.Window.Locked)
                        {
                            // A close that returns false stops the loop, leaving the remaining
                            // children open.
                            if (!child.Window.Close())
                            {
                                break;
                            }
                        }
                    }                    
                }
                else
                {
                    // A click on the category tab that already holds the active window changes
                    // nothing.
                    if(_activeControl != null && _activeControl.Category == cat )
                    {
                        return;
                    }

                    mdiChild = cat.LastActiveChild;
                    if (mdiChild == null || !mdiChild.Visible)
                    {
                         mdiChild = cat.Children.FirstOrDefault(c => c.Visible);
                    }
                    if( mdiChild != null )
                    {
                        SetActiveWindow(mdiChild);
                        if( mdiChild.Window != null && mdiChild.Window.Control != null )
                        {
                            mdiChild.Window.Control.Focus();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Ends any drag by releasing capture and restoring the cursor. For a right-button release
        /// over a window tab, it opens the context menu at the screen point; the matching
        /// mouse-down has already activated that tab.
        /// </summary>
        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);

            if( _isDragging )
            {
                _isDragging = false;
                Win32.ReleaseCapture();
                Cursor.Current = Cursors.Default;
            }
            if( e.Button == MouseButtons.Right )
            {
                MdiTabInfoBase ci = GetTabFromPoint(new Point(e.X, e.Y));
                MdiChildInfo mdiChild = ci as MdiChildInfo;
                if( mdiChild != null )
                {
                    Point pt = new Point(e.X, e.Y);
                    pt = PointToScreen(pt);
                    ShowWindowMenu(pt);
                }
            }
        }

        /// <summary>
        /// Shows the shared menu or, when the active window has its own menu items, a new popup
        /// holding the shared items, a separator and then the window's items. Before showing, it
        /// records this group as the one the static menu handlers act on.
        /// </summary>
        private void ShowWindowMenu(Point pt)
        {
            CommandBarPopup menu = _tabContextMenu;
            if( _activeControl.Window.Menu != null && _activeControl.Window.Menu.Controls.Count > 0 )
            {
                menu = new CommandBarPopup(null);
                foreach (CommandBarControl ctrl in _tabContextMenu.Controls)
                {
                    menu.Controls.Add(ctrl);
                }
                menu.Controls.Add(new CommandBarSeparator());

                foreach (CommandBarControl ctrl in _activeControl.Window.Menu.Controls)
                {
                    menu.Controls.Add(ctrl);
                }
            }
            _groupDisplayingContextMenu = this;
            PopupMenu popup = new PopupMenu(menu, true);
            // The popup is shown asynchronously, so the handlers read _groupDisplayingContextMenu
            // later; opening the menu from another group changes the group they act on.
            PopupManager.FromControl(this).ShowPopupAsync(popup, pt);
        }

        /// <summary>
        /// While dragging, it switches to the drag cursor after 5 pixels and finds the group under
        /// the cursor through the owner. It then either reorders tabs within this group or moves
        /// the active window into another group and hands capture to it. When not dragging, it
        /// updates hover and close-button tracking.
        /// </summary>
        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);

            if( _isDragging )
            {
                if( Cursor.Current == Cursors.Default )
                {
                    // This is a squared distance, so dist > 25 means more than 5 pixels. For
                    // example, moving 3 right and 4 down gives exactly 25 and keeps the default
                    // cursor.
                    int dist = (_startDragPos.X - e.X) * (_startDragPos.X - e.X) + (_startDragPos.Y - e.Y) * (_startDragPos.Y - e.Y);
                    if( dist > 25 )
                    {
                        Cursor.Current = _dragCursor;
                    }
                }
                Point pt = new Point(e.X, e.Y);
                Point screenPt = this.PointToScreen(pt);
                // GetChildAtPoint needs the owner's client coordinates, and the target group's hit
                // test then needs that group's own coordinates.
                pt = _mdiClient.PointToClient(screenPt);
                MdiTabGroup group = _mdiClient.GetChildAtPoint(pt) as MdiTabGroup;
                if( group != null )
                {
                    pt = group.PointToClient(screenPt);
                    MdiChildInfo mdiChild = group.GetTabFromPoint(pt) as MdiChildInfo;
                    // Reordering happens inside the hovered tab's list: its category's children if
                    // it has a category, otherwise the group's top-level entries.
                    IList items = mdiChild != null && mdiChild.Category != null ? (IList)mdiChild.Category.Children :
                        group._items;
                    if (mdiChild != null && group == this && mdiChild != _activeControl)
                    {
                        int activePos = items.IndexOf(_activeControl);
                        int newPos = items.IndexOf(mdiChild);
                        bool doSwitch = true;
                        // Damping for unequal widths: when a narrower tab is dragged onto a wider
                        // neighbour, the swap waits until the cursor has passed that neighbour's
                        // width, measured from the dragged tab's start. Example: with the active
                        // tab at 100, width 60, and a right neighbour 100 wide, no swap happens
                        // until X + offset reaches 200.
                        if (_activeControl.TabWidth < mdiChild.TabWidth)
                        {
                            if (newPos == activePos + 1)
                            {
                                if (e.X + _startOffset < _activeControl.TabPos + mdiChild.TabWidth)
                                {
                                    doSwitch = false;
                                }
                            }
                            else if (newPos == activePos - 1)
                            {
                                if (e.X + _startOffset > mdiChild.TabPos + _activeControl.TabWidth)
                                {
                                    doSwitch = false;
                                }
                            }
                        }
                        // The dragged window may no longer be in this list, which the check below
                        // handles.
                        if (!items.Contains(_activeControl))
                        {
                            doSwitch = false;       // can happen if the childwindow has changed category while dragging.
                        }

                        if (doSwitch)
                        {
                            // Removing before inserting at the hovered index puts the dragged tab
                            // after the hovered tab when moving right and before it when moving
                            // left. Example: [A, B, C] dragging A onto B gives [B, A, C].
                            items.Remove(_activeControl);
                            items.Insert(newPos, _activeControl);                           
                            this.UpdateTabs();
                        }
                    }
                    else if (mdiChild != null && group != this)
                    {
                        // Moving into another group: the window is removed through the owner,
                        // added to the target at the hovered tab's index, and made active there.
                        // The drag state and mouse capture then pass to the target, so the same
                        // drag continues in it.
                        int newPos = items.IndexOf(mdiChild);
                        MdiChildInfo ci = _activeControl;
                        _mdiClient.RemoveWindow(ci.Window);
                        group.AddWindow(ci.Window, newPos, true);
                        _isDragging = false;
                        Win32.ReleaseCapture();
                        Cursor.Current = Cursors.Default;
                        group._isDragging = true;
                        Win32.SetCapture(group.Handle);
                        Cursor.Current = _dragCursor;
                        group.UpdateTabs();
                        // Update forces the target to repaint right away with its new tab.
                        group.Update();
                    }
                    else if( mdiChild == null && group != this && group.PointInTabArea(pt) )
                    {
                        MdiChildInfo ci = _activeControl;
                        _mdiClient.RemoveWindow(ci.Window);
                        group.AddWindow(ci.Window, -1, true);
                        _isDragging = false;
                        Win32.ReleaseCapture();
                        Cursor.Current = Cursors.Default;
                        group._isDragging = true;
                        Win32.SetCapture(group.Handle);
                        Cursor.Current = _dragCursor;
                        group.UpdateTabs();
                        group.Update();
                    }
                }
            }
            else
            {                
                Point pt = new Point(e.X, e.Y);
                MdiTabInfoBase ci = GetTabFromPoint(pt);
                bool atCloseButton = (ci != null) &&
                    (pt.X + _startOffset > ci.TabPos + ci.TabWidth - Metrics.MdiTabSpace - (Metrics.MdiButtonSize + Metrics.MdiButtonDist)) &&
                    (pt.X + _startOffset < ci.TabPos + ci.TabWidth - Metrics.MdiTabSpace - Metrics.MdiButtonDist);
                // The tooltip and hover repaint change only when the tab or the close-button flag
                // differs from last time.
                SetTrackedTab(ci, atCloseButton);
            }
        }

        /// <summary>
        /// Leaving the control clears hover state, so no tab keeps its overlay or close button.
        /// </summary>
        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            SetTrackedTab(null, false);
        }

        /// <summary>
        /// Hit-tests in layout coordinates. The first row checks the top-level tabs, and the second
        /// row checks the active category's children. Hidden tabs are skipped and the first match
        /// in list order wins; points outside the tab area, or any point when nothing is active,
        /// give null.
        /// </summary>
        private MdiTabInfoBase GetTabFromPoint(Point pt)
        {
            if (!PointInTabArea(pt) || _activeControl == null)
            {
                return null;
            }
            if (pt.Y < Metrics.MdiTabHeight)
            {
                // X is shifted by _startOffset into layout coordinates, plus 5 more, before the
                // comparison with tab spans.
                int x = pt.X + _startOffset + 5;
                foreach (MdiTabInfoBase ci in _items)
                {
                    if (ci.Visible && x >= ci.TabPos && x < ci.TabPos + ci.TabWidth)
                    { 
                        return ci;
                    }
                }
            }
            else if (_activeControl.Category != null)
            {
                int x = pt.X + _startOffset + 5;
                foreach (MdiChildInfo ci in _activeControl.Category.Children)
                {
                    if (ci.Visible && x >= ci.TabPos && x < ci.TabPos + ci.TabWidth)
                    {
                        return ci;
                    }                    
                }
            }

            return null;
        }

        /// <summary>
        /// The tab area is one row high, or two when the active window is in a category, and ends
        /// at the button area. Without an active window it is one row high.
        /// </summary>
        private bool PointInTabArea(Point pt)
        {
            // The bounds are inclusive, so a Y exactly equal to the row height still counts as
            // inside, while an X past the start of the button area is outside.
            int height = _activeControl?.Category != null ? Metrics.MdiTabHeight * 2 : Metrics.MdiTabHeight;
            if (pt.Y < 0 || pt.Y > height)
            {
                return false;
            }
            if (pt.X > this.Width - _mdiButtonAreaWidth)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// The zoom buttons exist at all times but are laid out and painted only while the active
        /// window implements IZoomableWindow.
        /// </summary>
        private bool ZoomEnabled
        {
            get
            {
                return _activeControl != null &&
                    _activeControl.Window is IZoomableWindow;
            }
        }

        /// <summary>
        /// Refits the hosted control and schedules relayout. It also records this group's fraction
        /// of the owner's size along the split direction, dividing by 1 when the owner's size is
        /// zero.
        /// </summary>
        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            ResizeActiveControl();
            UpdateTabs();
            
            if( _mdiClient != null )
            {
                if( _mdiClient.VerticalSplit )
                {
                    // Example: a group 300 wide in an owner 1200 wide gives 0.25.
                    double totalWidth = _mdiClient.Width > 0 ? _mdiClient.Width : 1;
                    _fractionalSize = this.Width / totalWidth;
                }
                else
                {
                    double totalHeight = _mdiClient.Height > 0 ? _mdiClient.Height : 1;
                    _fractionalSize = this.Height / totalHeight;
                }
            }
            Invalidate();
        }

        /// <summary>
        /// Places the hosted control inside the 1-pixel border, below one tab row or two when the
        /// window has a category. Its size is set only when the area is positive, and Location and
        /// Size are assigned only when they differ from the current values. Example: a 400x300
        /// group with a row height of 20 and a category gives location (1, 41) and size 398x258.
        /// </summary>
        private void ResizeActiveControl()
        {
            if( _activeControl != null && _activeControl.Window != null && _activeControl.Window.Control != null )
            {
                int tabHeight = Metrics.MdiTabHeight;
                if( _activeControl.Category != null )
                {
                    tabHeight *= 2;
                }
                Point pt = new Point(1, tabHeight + 1);
                System.Drawing.Size sz = new System.Drawing.Size(this.Width - 2, this.Height - tabHeight - 2);
                if( _activeControl.Window.Control.Location != pt )
                {
                    _activeControl.Window.Control.Location = pt;
                }
                if( sz.Width > 0 && sz.Height > 0 )
                {
                    if( _activeControl.Window.Control.Size != sz )
                    {
                        _activeControl.Window.Control.Size = sz;
                    }
                }
            }
        }

        /// <summary>
        /// Static handlers for the shared context menu. Each one reads the target group from
        /// _groupDisplayingContextMenu, which ShowWindowMenu sets. Close is always enabled.
        /// </summary>
        private static void cmdBtnClose_UpdateUI(object sender, UpdateCommandUIEventArgs e)
        {
            e.Enabled = true;
        }

        private static void cmdBtnHorizGroup_UpdateUI(object sender, UpdateCommandUIEventArgs e)
        {
            // Splitting needs at least two visible windows, so the source group keeps one. With
            // one visible window, e.Enabled is left as it was.
            if (_groupDisplayingContextMenu.GetAllVisibleControls().Count() > 1)
            {
                e.Enabled = _groupDisplayingContextMenu._mdiClient.AllowNewHorizontalGroup;
            }
        }

        private static void cmdBtnRename_UpdateUI(object sender, UpdateCommandUIEventArgs e)
        {
            e.Enabled = true;
        }

        private static void cmdBtnVertGroup_UpdateUI(object sender, UpdateCommandUIEventArgs e)
        {
            if (_groupDisplayingContextMenu.GetAllVisibleControls().Count() > 1)
            {
                e.Enabled = _groupDisplayingContextMenu._mdiClient.AllowNewVerticalGroup;
            }
        }

        private static void cmdBtnClose_Click(object sender, ExecuteCommandEventArgs e)
        {
            // Closes the active window of the group that opened the menu, even when the window is
            // locked.
            _groupDisplayingContextMenu._activeControl.Window.Close();
        }

        /// <summary>
        /// Edits the window caption in a modal dialog owned by the main window; cancelling leaves
        /// the caption unchanged.
        /// </summary>
        private static void cmdBtnRename_Click(object sender, ExecuteCommandEventArgs e)
        {
            Window wnd = _groupDisplayingContextMenu._activeControl.Window;
            RenameDlg dlg = new RenameDlg();
            dlg.Value = wnd.Caption;
            if( dlg.ShowDialog(UIEnvironment.MainWindow) == DialogResult.OK )
            {
                wnd.Caption = dlg.Value;
            }
        }

        /// <summary>
        /// Moves the active window into a new group that the owner creates, passing false here and
        /// true in the vertical variant. The owner then refreshes which groups are shown.
        /// </summary>
        private static void cmdBtnHorizGroup_Click(object sender, ExecuteCommandEventArgs e)
        {
            MdiChildInfo ci = _groupDisplayingContextMenu._activeControl;
            _groupDisplayingContextMenu.RemoveWindow(ci.Window);
            MdiTabGroup newGroup = _groupDisplayingContextMenu._mdiClient.AddTabGroup(false);
            newGroup.AddWindow(ci.Window, ci.Visible);
            _groupDisplayingContextMenu._mdiClient.UpdateTabGroupVisibility();
        }

        private static void cmdBtnVertGroup_Click(object sender, ExecuteCommandEventArgs e)
        {
            MdiChildInfo ci = _groupDisplayingContextMenu._activeControl;
            _groupDisplayingContextMenu.RemoveWindow(ci.Window);
            MdiTabGroup newGroup = _groupDisplayingContextMenu._mdiClient.AddTabGroup(true);
            newGroup.AddWindow(ci.Window, ci.Visible);
            _groupDisplayingContextMenu._mdiClient.UpdateTabGroupVisibility();
        }

        /// <summary>
        /// Toggles full screen, while the header button only switches it on.
        /// </summary>
        private static void cmdBtnFullScreen_ExecuteCommand(object sender, ExecuteCommandEventArgs e)
        {
            MdiChildInfo ci = _groupDisplayingContextMenu._activeControl;
            ci.Window.FullScreen = !ci.Window.FullScreen;
        }

        /// <summary>
        /// Moves the active window to the next visible group in the owner's order, then removes
        /// this group if it is now empty. Its enable handler allows this only when a next visible
        /// group exists.
        /// </summary>
        private static void cmdBtnNextGroup_ExecuteCommand(object sender, ExecuteCommandEventArgs e)
        {
            MdiChildInfo ci = _groupDisplayingContextMenu._activeControl;
            _groupDisplayingContextMenu.RemoveWindow(ci.Window);
            MdiClientEx mdiClient = WindowManager.DockArea.MdiClient;
            List<MdiTabGroup> groups = GetVisibleTabGroups();
            int pos = groups.IndexOf(_groupDisplayingContextMenu);
            groups[pos + 1].AddWindow(ci.Window, ci.Visible);
            mdiClient.UpdateTabGroupVisibility();
            if (_groupDisplayingContextMenu.IsEmpty)
            {
                mdiClient.RemoveTabGroup(_groupDisplayingContextMenu);
            }
        }

        /// <summary>
        /// Mirror of the next-group move, targeting the previous visible group.
        /// </summary>
        private static void cmdBtnPrevGroup_ExecuteCommand(object sender, ExecuteCommandEventArgs e)
        {
            MdiChildInfo ci = _groupDisplayingContextMenu._activeControl;
            _groupDisplayingContextMenu.RemoveWindow(ci.Window);
            MdiClientEx mdiClient = WindowManager.DockArea.MdiClient;
            List<MdiTabGroup> groups = GetVisibleTabGroups();
            int pos = groups.IndexOf(_groupDisplayingContextMenu);
            groups[pos - 1].AddWindow(ci.Window, ci.Visible);
            mdiClient.UpdateTabGroupVisibility();
            if (_groupDisplayingContextMenu.IsEmpty)
            {
                mdiClient.RemoveTabGroup(_groupDisplayingContextMenu);
            }
        }

        /// <summary>
        /// Enabled only when a visible group comes before this one. Example: with groups [G0, G1]
        /// and G1 showing the menu, posInGroup is 1, so the item is enabled.
        /// </summary>
        private static void cmdBtnPrevGroup_UpdateCommandUI(object sender, UpdateCommandUIEventArgs e)
        {
            List<MdiTabGroup> groups = GetVisibleTabGroups();
            int posInGroup = groups.IndexOf(_groupDisplayingContextMenu);
            e.Enabled = posInGroup > 0;
        }

        /// <summary>
        /// Enabled only when a visible group comes after this one in the owner's order.
        /// </summary>
        private static void cmdBtnNextGroup_UpdateCommandUI(object sender, UpdateCommandUIEventArgs e)
        {
            List<MdiTabGroup> groups = GetVisibleTabGroups();
            int posInGroup = groups.IndexOf(_groupDisplayingContextMenu);
            e.Enabled = posInGroup < groups.Count - 1;
        }

        /// <summary>
        /// Fills the window-list popup. Visible top-level windows are listed by caption, and each
        /// visible category's visible children are listed between separators with the category in
        /// parentheses. The last argument is true only for the active window.
        /// </summary>
        private void grp_DisplayCommandGroup(object sender, DisplayCommandGroupEventArgs e)
        {
            foreach( MdiTabInfoBase ci in _items.Where( c => c.Visible ) )
            {
                MdiChildInfo child = ci as MdiChildInfo;
                if (child != null)
                {
                    e.AddItem(child.Window.Caption, child, child == _activeControl);
                }
                MdiCategoryInfo cat = ci as MdiCategoryInfo;
                if( cat != null )
                {
                    e.AddSeparator();
                    foreach( MdiChildInfo c in cat.Children.OfType<MdiChildInfo>().Where( childInfo => childInfo.Visible ) )
                    {
                        e.AddItem(String.Format("{0} ({1})", c.Window.Caption, cat.Category), c, c == _activeControl);
                    }
                    e.AddSeparator();
                }
            }
        }

        private void grp_ExecuteCommand(object sender, CommandGroupExecuteCommandEventArgs e)
        {
            // The item tag is the window entry added in grp_DisplayCommandGroup. Activation goes
            // through Window.ActiveWindow, not SetActiveWindow directly.
            MdiChildInfo child = (MdiChildInfo)e.Tag;
            if (!GetAllControls().Contains(child))
            {
                // It might be removed in the meantime..
                return;
            }
            if (!child.Visible)
            {
                // It might become invisible in the meantime..
                return;
            }
            Window.ActiveWindow = child.Window;
        }

        /// <summary>
        /// Visible groups in the owner's TabGroups order, used for the next-group and
        /// previous-group moves.
        /// </summary>
        private static List<MdiTabGroup> GetVisibleTabGroups()
        {
            List<MdiTabGroup> list = new List<MdiTabGroup>();
            foreach( MdiTabGroup tg in WindowManager.DockArea.MdiClient.TabGroups )
            {
                if( tg.Visible )
                {
                    list.Add(tg);
                }
            }
            return list;
        }

        /// <summary>
        /// Switches the active window to full screen. DoLayout disables this button for locked
        /// windows.
        /// </summary>
        private void _fullScreenButton_Click(object sender, EventArgs e)
        {
            _activeControl.Window.FullScreen = true;
        }

        /// <summary>
        /// Scrolls 60 pixels left, clamped at 0.
        /// </summary>
        private void _leftButton_Click(object sender, EventArgs e)
        {
            _startOffset -= 60;
            if( _startOffset < 0 )
            {
                _startOffset = 0;
            }
            UpdateScrollButtons();
            this.Invalidate();
        }

        /// <summary>
        /// Scrolls 40 pixels right, then clamps so the content's right end meets the button area.
        /// The content end is the last top-level tab, or the active category's row if that is
        /// wider. Example: a total of 500 with 320 visible and an offset of 160 becomes 200, and
        /// since 500 - 200 = 300 &lt; 320, the offset settles at 180.
        /// </summary>
        private void _rightButton_Click(object sender, EventArgs e)
        {
            if( _items.Count == 0 )
            {
                return;
            }
            _startOffset += 40;
            MdiTabInfoBase lastCI = _items[_items.Count - 1];
            int TotalWidth = lastCI.TabPos + lastCI.TabWidth;
            if( _activeControl != null && _activeControl.Category != null
                && _activeControl.Category.TotalTabWidth > TotalWidth )
            {
                TotalWidth = _activeControl.Category.TotalTabWidth;
            }
            if (TotalWidth < this.Width - _mdiButtonAreaWidth)
                _startOffset = 0;
            else if (TotalWidth - _startOffset < this.Width - _mdiButtonAreaWidth)
                _startOffset = TotalWidth - (this.Width - _mdiButtonAreaWidth);
            UpdateScrollButtons();
            this.Invalidate();
        }

        /// <summary>
        /// Divides the zoom by 1.2, the inverse of zoom in, so one step in followed by one step out
        /// returns to the same level apart from rounding.
        /// </summary>
        private void _zoomOutButton_Click(object sender, EventArgs e)
        {
            IZoomableWindow zoomableWindow = _activeControl.Window as IZoomableWindow;
            if( zoomableWindow != null )
            {
                zoomableWindow.ZoomLevel /= 1.2;
            }
        }

        private void _zoomInButton_Click(object sender, EventArgs e)
        {
            IZoomableWindow zoomableWindow = _activeControl.Window as IZoomableWindow;
            if( zoomableWindow != null )
            {
                zoomableWindow.ZoomLevel *= 1.2;
            }
        }

        private void _zoomResetButton_Click(object sender, EventArgs e)
        {
            IZoomableWindow zoomableWindow = _activeControl.Window as IZoomableWindow;
            if( zoomableWindow != null )
            {
                // Reset uses the environment-wide default zoom.
                zoomableWindow.ZoomLevel = UIEnvironment.DefaultWindowZoom;
            }
        }

        /// <summary>
        /// Another window gaining focus changes which tab is drawn as focused, so the tab rows are
        /// repainted.
        /// </summary>
        private void Window_ActiveWindowChanged(object sender, EventArgs e)
        {
            this.InvalidateTabArea();
        }

        /// <summary>
        /// Invalidates only the tab rows plus the border line below them: one row plus 1 pixel, or
        /// one more row when a category row is showing.
        /// </summary>
        private void InvalidateTabArea()
        {
            int tabHeight = Metrics.MdiTabHeight + 1;
            if( _activeControl != null && _activeControl.Category != null )
            {
                tabHeight += Metrics.MdiTabHeight;
            }
            Rectangle r = new Rectangle(0, 0, this.Width, tabHeight);
            this.Invalidate(r);
        }

        /// <summary>
        /// Updates hover state only when the tab or the close-button flag changes. The tooltip
        /// shows the close text over the button, the window's own tooltip over a window tab, and
        /// empty text over a category tab. It is switched off before the text changes and back on
        /// afterwards.
        /// </summary>
        private void SetTrackedTab(MdiTabInfoBase ci, bool trackCloseButton)
        {
            if (_trackedTab != ci || trackCloseButton != _trackingCloseButton)
            {
                if (ci != null)
                {
                    _toolTip.Active = false;
                    string toolTip = trackCloseButton ? ValleTia.StudioAppFramework.Properties.Resources.MenuButtonClose : ci is MdiChildInfo ? ((MdiChildInfo)ci).Window.ToolTip : "";
                    _toolTip.SetToolTip(this, toolTip);
                    _toolTip.Active = true;
                }
                else
                {
                    _toolTip.Active = false;
                    _toolTip.SetToolTip(this, "");
                }
                _trackedTab = ci;
                _trackingCloseButton = trackCloseButton;
                InvalidateTabArea();
            }
        }

        /// <summary>
        /// Clamps _startOffset to the current content width. It becomes 0 when everything fits;
        /// otherwise it goes no further than putting the right end at the button area. Example:
        /// with a total of 500, 320 visible and an offset of 250, only 250 remains, which is less
        /// than 320, so the offset becomes 180.
        /// </summary>
        private void UpdateScrollState()
        {
            MdiTabInfoBase lastCI = _items[_items.Count - 1];
            int visibleWidth = this.Width - _mdiButtonAreaWidth;
            int TotalWidth = lastCI.TabPos + lastCI.TabWidth;
            if( _activeControl != null && _activeControl.Category != null
                && _activeControl.Category.TotalTabWidth > TotalWidth )
            {
                TotalWidth = _activeControl.Category.TotalTabWidth;
            }

            if (TotalWidth <= visibleWidth)
            {
                _startOffset = 0;
            }
            else if (TotalWidth - _startOffset < visibleWidth)
            {
                _startOffset = TotalWidth - visibleWidth;
            }

            this.InvalidateTabArea();
        }

        /// <summary>
        /// Enables scroll left whenever the strip is scrolled at all, and scroll right while
        /// content extends past the visible width. Both tooltips are cleared when neither applies,
        /// matching OnPaint hiding both buttons.
        /// </summary>
        private void UpdateScrollButtons()
        {
            MdiTabInfoBase lastCI = _items[_items.Count - 1];
            int TotalWidth = lastCI.TabPos + lastCI.TabWidth;
            if( _activeControl != null && _activeControl.Category != null
                && _activeControl.Category.TotalTabWidth > TotalWidth )
            {
                TotalWidth = _activeControl.Category.TotalTabWidth;
            }
            int RestSpace = TotalWidth - _startOffset;
            _leftButton.Enabled = _startOffset > 0;
            _rightButton.Enabled = RestSpace > (this.Width - _mdiButtonAreaWidth);
            if (_leftButton.Enabled || _rightButton.Enabled)
            {
                _leftButton.SetToolTipText(ValleTia.StudioAppFramework.Properties.Resources.ToolTipScrollLeft);
                _rightButton.SetToolTipText(ValleTia.StudioAppFramework.Properties.Resources.ToolTipScrollRight);
            }
            else
            {
                _leftButton.SetToolTipText(null);
                _rightButton.SetToolTipText(null);
            }
            this.InvalidateTabArea();
        }
    }
}
