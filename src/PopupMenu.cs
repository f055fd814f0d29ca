/*
 * Shows a command bar popup as an owner-drawn menu, with an optional gallery at the top. Render
 * walks the popup's controls and builds a list of MenuItem rows, each with a vertical position,
 * and measures the width the text needs. SetPopupSize then sets the width, and SetMaxHeight uses
 * the stored content height and row positions to set the final height and add scrollbars, so it
 * only gives sensible results after Render. Painting, hit testing and scrolling all read the same
 * row list, shifted by the scroll offset. Mouse moves and the key and mouse messages passed to
 * PopupMessage change one tracked row. A 300 ms timer opens or closes child popups, and running a
 * row closes every popup before the command is raised asynchronously.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using ABB.Robotics.RobotStudio.Environment;

namespace ValleTia.StudioAppFramework
{
    /// <summary>
    /// Implements IControlContainer so that a screen point can be mapped back to the command bar
    /// control drawn there (see GetControlAt).
    /// </summary>
    class PopupMenu : PopupBase, ValleTia.EnvironmentAPI.IControlContainer
    {
        /// <summary>
        /// The Windows message for a left mouse button release. PopupMessage handles it by running
        /// the tracked row of the popup that received it.
        /// </summary>
        private const int WM_LBUTTONUP = 0x0202;

        /// <summary>
        /// The model this popup displays. Render and OnClosed walk its Controls, its Id becomes the
        /// control Name, and HandleF1 falls back to its HelpId or Id.
        /// </summary>
        private CommandBarPopup _commandBarPopup;
        /// <summary>
        /// Rows in display order. Each Pos is a y offset in client coordinates before scrolling.
        /// Render replaces the list, so a reference taken earlier through Items becomes stale.
        /// </summary>
        private List<MenuItem> _listMenuItems = new List<MenuItem>();
        /// <summary>
        /// Set by Render only for gallery popups. Its Parent is the auto-scrolling ContainerControl
        /// that SetMaxHeight shrinks and widens.
        /// </summary>
        private GalleryControl _galleryControl;
        /// <summary>
        /// The open child popup and the row that opened it. The row is null when a gallery item
        /// opened the child. Both are cleared together by the Closed handler or by the timer.
        /// </summary>
        private PopupBase _activeChildPopup;
        private MenuItem _activeChildPopupItem;
        /// <summary>
        /// The single highlighted row, or null. Drawing, F1 help, Enter, the arrow keys and the
        /// timer all read it.
        /// </summary>
        private MenuItem _trackItem;
        /// <summary>
        /// Delays opening and closing child popups while the mouse moves. It is restarted by
        /// hovering, by leaving the popup and by gallery tracking.
        /// </summary>
        private System.Windows.Forms.Timer _childPopupTimer;
        /// <summary>
        /// A root popup is not closed by the Left key; child popups are.
        /// </summary>
        private bool _isRootPopup;

        /// <summary>
        /// Maps a mnemonic key to the first row whose caption claimed it. HandleHotKeys fills it
        /// and the WM_KEYDOWN branch reads it.
        /// </summary>
        private Dictionary<Keys, MenuItem> _mnemonicKeys = new Dictionary<Keys, MenuItem>();
        private ToolTip _toolTip;
        /// <summary>
        /// Stays null unless SetMaxHeight finds that the menu rows overflow. Drawing code narrows
        /// text and arrows whenever it exists.
        /// </summary>
        private VScrollBar _scrollBar;
        /// <summary>
        /// Total content height, set by SetPopupSize as the measured height plus 2 for the bottom
        /// border.
        /// </summary>
        private int _allItemsHeight;
        /// <summary>
        /// The current scrollbar value. GetItemVerticalPosition subtracts it from every row's Pos
        /// for painting and hit testing.
        /// </summary>
        private int _vertOffset = 0;

        /// <summary>
        /// Only read in DrawBackground, where it allows the icon margin to be painted.
        /// </summary>
        private bool _showMargin = true;
        private static Bitmap _rightArrow;
        private static StringFormat _textFormat, _shortCutTextFormat;
        private static Bitmap _checkedBitmap;

        /// <summary>
        /// Loads the embedded images relative to PopupMenu's namespace, and builds the text formats
        /// shared by all instances.
        /// </summary>
        static PopupMenu()
        {
            _rightArrow = new Bitmap(typeof(PopupMenu), "Images.MenuRightArrow.png");
            _checkedBitmap = new Bitmap(typeof(PopupMenu), "Images.Checked.png");

            _textFormat = new StringFormat();
            // Show makes an & in a caption underline the following letter, matching the mnemonics
            // registered by HandleHotKeys.
            _textFormat.HotkeyPrefix = System.Drawing.Text.HotkeyPrefix.Show;
            _textFormat.LineAlignment = StringAlignment.Center;
            // NoWrap together with EllipsisPath keeps each caption on one line and truncates it
            // with an ellipsis when the popup is clamped to MenuMaxWidth.
            _textFormat.Trimming = StringTrimming.EllipsisPath;
            _textFormat.FormatFlags |= StringFormatFlags.NoWrap;

            _shortCutTextFormat = new StringFormat();
            // Far alignment right-aligns shortcut text against the end of the row's text
            // rectangle.
            _shortCutTextFormat.Alignment = StringAlignment.Far;
            _shortCutTextFormat.LineAlignment = StringAlignment.Center;
        }

        /// <summary>
        /// Only stores the model and sets up timer and tooltip. The rows are built later by Render.
        /// </summary>
        public PopupMenu(CommandBarPopup commandBarPopup, bool isRootPopup)
        {
            this._commandBarPopup = commandBarPopup;
            this._isRootPopup = isRootPopup;
            this.Name = _commandBarPopup.Id;

            InitializeControlStyle();
            InitializeChildPopupTimer();
            InitializeToolTip();
        }

        private void InitializeControlStyle()
        {
            // A non-selectable control does not take focus. UserMouse lets the control handle
            // mouse input itself.
            this.SetStyle(ControlStyles.Selectable, false);
            this.SetStyle(ControlStyles.UserMouse, true);
            this.SetStyle(ControlStyles.StandardClick, false); // Clicking outside doesn't hide
        }

        private void InitializeChildPopupTimer()
        {
            _childPopupTimer = new Timer();
            // 300 ms between hovering a submenu row and its child popup opening or closing.
            _childPopupTimer.Interval = 300;
            _childPopupTimer.Tick += _childPopupTimer_Tick;
        }

        private void InitializeToolTip()
        {
            // The tooltip starts inactive with empty text. SetTrackItem fills in text, title and
            // icon and activates it when a row is tracked.
            _toolTip = new ToolTip();
            _toolTip.ShowAlways = true;
            _toolTip.Active = false;
            _toolTip.AutomaticDelay = 500;
            _toolTip.SetToolTip(this, "");
        }


        internal List<MenuItem> Items
        {
            get { return _listMenuItems; }
        }

        internal CommandBarPopup CommandBarPopup
        {
            get { return _commandBarPopup; }
        }

        internal GalleryControl GalleryControl
        {
            get { return _galleryControl; }

        }

        ///  Track the first item that can be track (ie not a Header)
        public void TrackFirstItem()
        {
            // Passes false, so no child popup timer starts. If the list is empty or holds only
            // headers, the tracked row stays as it was.
            foreach (MenuItem item in this._listMenuItems)
            {
                if (!(item.Control is CommandBarHeader))
                {
                    SetTrackItem(item, false);
                    break;
                }
            }
        }

        public override bool HasValidContent
        {
            get
            {
                // A gallery popup counts as valid even with no menu rows, since the gallery itself
                // is content.
                if (_commandBarPopup is CommandBarGalleryPopup)
                    return true;
                else
                    return _listMenuItems.Count > 0;
            }
        }

        public override bool HandleF1()
        {
            // Help is looked up in order: the tracked row, then the tracked gallery item, then the
            // popup itself. Each uses HelpId, or Id when HelpId is null. The method returns true
            // only when a help request was actually raised.
            if (_trackItem != null)
            {
                if (StudioAppFrameworkHost.RaiseCanShowHelp(_trackItem.Control.HelpId ?? _trackItem.Control.Id))
                {
                    StudioAppFrameworkHost.RaiseShowHelp(_trackItem.Control.HelpId ?? _trackItem.Control.Id);
                    return true;
                }
            }

            if (_galleryControl != null)
            {
                GalleryItem trackedItem = _galleryControl.TrackedItem;
                if (trackedItem != null)
                {
                    if (StudioAppFrameworkHost.RaiseCanShowHelp(trackedItem.Control.HelpId ?? trackedItem.Control.Id))
                    {
                        StudioAppFrameworkHost.RaiseShowHelp(trackedItem.Control.HelpId ?? trackedItem.Control.Id);
                        return true;
                    }
                }
            }
            
            if (StudioAppFrameworkHost.RaiseCanShowHelp(_commandBarPopup.HelpId ?? _commandBarPopup.Id))
            {
                StudioAppFrameworkHost.RaiseShowHelp(_commandBarPopup.HelpId ?? _commandBarPopup.Id);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Splits the available height between gallery and rows. Example with maxHeight 400 and
        /// _allItemsHeight 600: with a 450 px gallery the rows need 150 &lt; 200, so only the
        /// gallery scrolls, at 250 px. With a 150 px gallery only the rows scroll. With 300 and 300
        /// both scroll and the gallery gets 200 px.
        /// </summary>
        public override void SetMaxHeight(int maxHeight)
        {
            if (_allItemsHeight > maxHeight)
            {
                bool scrollItems = false, scrollGallery = false;
                int scrollGalleryHeight = 0;
                if (_galleryControl != null)
                {
                    int itemsHeight = _allItemsHeight - _galleryControl.Height;
                    if (itemsHeight < maxHeight / 2)
                    {
                        scrollGallery = true;
                        scrollGalleryHeight = maxHeight - itemsHeight;
                    }
                    else if (this._galleryControl.Height < maxHeight / 2)
                    {
                        scrollItems = true;
                    }
                    else
                    {
                        scrollItems = true;
                        scrollGallery = true;
                        scrollGalleryHeight = maxHeight / 2;
                    }
                }
                else
                {
                    scrollItems = true;
                }

                // Adjust for scrollbar width
                this.Width = this.Width + SystemInformation.VerticalScrollBarWidth;

                // Gallery scrolling
                if (scrollGallery)
                {
                    // Shrinking the AutoScroll container below the gallery's height gives it its
                    // own scrollbar. Every row is moved up by the height removed. Example: a 450
                    // px gallery shown at 250 moves every row's Pos up by 200.
                    _galleryControl.Parent.Height = scrollGalleryHeight;
                    int galleryDeltaHeight = _galleryControl.Height - scrollGalleryHeight;
                    foreach (MenuItem item in _listMenuItems)
                    {
                        item.Pos -= galleryDeltaHeight;
                    }

                    // Adjust for scrollbar width
                    _galleryControl.Parent.Width = _galleryControl.Parent.Width + SystemInformation.VerticalScrollBarWidth;
                }

                //Items scrolling
                if (scrollItems)
                {
                    _scrollBar = new VScrollBar(); //Instantiate here to improve popup performance
                    Controls.Add(_scrollBar);
                    // Scrolling only changes _vertOffset and repaints. The rows keep their
                    // original Pos.
                    _scrollBar.ValueChanged += _scrollBar_ValueChanged;
                }
            }

            // A gallery-only popup is sized to its container plus border. An empty popup is 2 px,
            // just the border lines. Otherwise the height is the last row's bottom plus 2, clamped
            // to maxHeight.
            if (_galleryControl != null && _listMenuItems.Count == 0)
            {
                this.Height = _galleryControl.Parent.Height + 3;
            }
            else if (_listMenuItems.Count == 0)
            {
                this.Height = 2;
            }
            else
            {
                MenuItem itemLast = _listMenuItems[_listMenuItems.Count - 1];

                int popupHeight = 0;
                popupHeight += itemLast.Pos + itemLast.Height;
                popupHeight += 2;
                if (popupHeight > maxHeight)
                    this.Height = maxHeight;
                else
                    this.Height = popupHeight;

                if (_scrollBar != null)
                {
                    if (popupHeight > maxHeight)
                    {
                        _scrollBar.Visible = true;

                        int galleryHeight = _galleryControl == null ? 0 : _galleryControl.Parent.Height;

                        // The scrollbar sits 1 px inside the right border and starts below the
                        // gallery container, so only the row area scrolls.
                        _scrollBar.Bounds = new Rectangle(
                            this.Width - SystemInformation.VerticalScrollBarWidth - 1,
                            galleryHeight,
                            SystemInformation.VerticalScrollBarWidth,
                            this.Height - 1 - galleryHeight);
                        _scrollBar.Minimum = 0;
                        // Maximum covers the row content below the gallery, and LargeChange is the
                        // visible height. The highest value a user can reach is Maximum -
                        // LargeChange + 1, which the wheel code also uses.
                        _scrollBar.Maximum = itemLast.Pos + itemLast.Height - galleryHeight;
                        _scrollBar.LargeChange = _scrollBar.Height;
                    }
                    else
                    {
                        _scrollBar.Visible = false;
                    }
                }
            }
        }


        private void _scrollBar_ValueChanged(object sender, EventArgs e)
        {
            _vertOffset = _scrollBar.Value;
            this.Invalidate();
        }

        /// <summary>
        /// The background is drawn before the rows so the margin and dividers lie underneath the
        /// highlights and text.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;

            DrawBackground(e.Graphics);
            DrawItems(e.Graphics);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);

            // GetItem returns null for headers, gaps and empty space, so moving there clears
            // tracking. SetTrackItem runs only when the hovered row changes, which keeps the timer
            // from restarting on every pixel.
            MenuItem item = GetItem(e.X, e.Y);
            if (item != _trackItem)
                SetTrackItem(item, true);
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);

            // Tracking is kept while a child popup is open, so its row stays highlighted while the
            // mouse is inside the child.
            if (_trackItem != null && _activeChildPopup == null)
            {
                // Stopping and then starting resets the countdown. The tick then finds no tracked
                // row and can at most open a popup for a tracked gallery item.
                this._childPopupTimer.Stop();
                _trackItem = null;
                this._childPopupTimer.Start();
                this.Invalidate();
            }            
        }

        private void _childPopupTimer_Tick(object sender, EventArgs e)
        {
            try
            {
                // Stopped first so each Start gives exactly one tick.
                _childPopupTimer.Stop();

                // Check if already expanded?
                if (_activeChildPopup != null)
                {
                    Point ptPopup = _activeChildPopup.PointToClient(Cursor.Position);
                    // While the cursor is inside the open child, the row that opened it is
                    // restored as tracked, and the child stays open.
                    if (_activeChildPopup.ClientRectangle.Contains(ptPopup))
                    {
                        _trackItem = _activeChildPopupItem;
                        this.Invalidate();
                        return;
                    }

                    PopupBase oldActiveChildPopup = _activeChildPopup;
                    // The fields are cleared before closing, so the Closed handler's sender check
                    // no longer matches and leaves the fields alone.
                    _activeChildPopup = null;
                    _activeChildPopupItem = null;
                    if (PopupManager != null)
                        PopupManager.ClosePopup(oldActiveChildPopup);
                }

                // Opens a child for the newly tracked row. ShowChildPopupAsync returns at once if
                // that row is not an enabled popup.
                if (_trackItem != null)
                {
                    ShowChildPopupAsync();
                }
                else if (_galleryControl != null
                    && _galleryControl.TrackedItem != null
                    && _galleryControl.TrackedItem.Control is CommandBarPopup)
                {
                    // Display the popup for the tracked gallery item
                    ShowChildPopupForGalleryItem(_galleryControl.TrackedItem);
                }
            }
            catch
            {
                // Any exception from closing or opening popups is logged here and never leaves the
                // timer tick.
                Trace.WriteLine("MenuPopup._childPopupTimer_Tick(): Unhandled exception");
            }
        }

        internal void OnGalleryItemTracked(GalleryItem item)
        {
            // Only enabled gallery items restart the countdown. Null or disabled items leave a
            // pending tick running.
            if (item != null && item.Enabled)
            {
                _childPopupTimer.Stop();
                _childPopupTimer.Start();
            }
        }


        /// <summary>
        /// Returns true when the message was consumed by this popup.
        /// </summary>
        public override bool PopupMessage(Message m)
        {
            if (m.Msg == Win32.WM_KEYDOWN)
            {
                // Signalerar att en nyckel har blivit nedtryckt. Nyckelvärdet anges i wParam, och skanningskoden i bit 16-23 som ska maskas från lParam. Om bit 30 i lParam är 0 är detta startläget, annars maskningen. 
                int key = m.WParam.ToInt32();
                // Only the low word of wParam is kept as the virtual key code. For letters it
                // equals the Keys value registered by HandleHotKeys, for example Keys.F for
                // "&File".
                Keys testkey = (Keys)(key & 0xffff);
                MenuItem selectedHotKey = null;
                _mnemonicKeys.TryGetValue(testkey, out selectedHotKey);
                // A mnemonic of a disabled row falls through to the navigation checks. Those
                // checks only match arrow, page and Enter keys, which a one-character mnemonic
                // cannot parse to.
                if (selectedHotKey != null && selectedHotKey.Enabled)
                {
                    if (selectedHotKey.Control is CommandBarPopup)
                    {
                        SetTrackItem(selectedHotKey, false);
                        // Opens the child popup at once instead of through the timer, so its first
                        // row can be tracked for keyboard use.
                        ShowChildPopup();
                        PopupMenu childMenu = _activeChildPopup as PopupMenu;
                        if (childMenu != null)
                            childMenu.TrackFirstItem();
                    }
                    else
                    {
                        ExecuteItemCommand(selectedHotKey);
                    }
                    return true;
                }
                else if (key == (int)Keys.Up)
                {
                    // While a gallery item is tracked, Up moves within the gallery instead of the
                    // rows.
                    if (_galleryControl != null && _galleryControl.TrackedItem != null)
                    {
                        _galleryControl.ChangeTrackedItem(0, -1);
                        return true;
                    }

                    // With no tracked row, starting at Count makes the first decrement land on the
                    // last row.
                    int i = _trackItem != null ? _listMenuItems.IndexOf(_trackItem) : _listMenuItems.Count;
                    do
                    {
                        --i;
                        // Moving above the first trackable row hands tracking to the gallery if
                        // there is one. Without a gallery the key is consumed and nothing changes.
                        // Example: rows [Header, A, B] with A tracked go 1 → 0 (header) → -1,
                        // which wraps.
                        if (i < 0)
                        {
                            // wrap
                            if (_galleryControl != null)
                            {
                                _galleryControl.ChangeTrackedItem(0, -1);
                                SetTrackItem(null, false);
                            }

                            return true;
                        }
                    }
                    while (!IsTrackable(_listMenuItems[i]));

                    SetTrackItem(_listMenuItems[i], false);

                    return true;
                }
                else if (key == (int)Keys.Down)
                {
                    // A tracked gallery item moves down. When ChangeTrackedItem returns false, the
                    // first menu row is tracked instead. With a gallery and nothing tracked at
                    // all, Down enters the gallery.
                    if (_galleryControl != null)
                    {
                        if (_galleryControl.TrackedItem != null)
                        {
                            bool trackedLastItem = !_galleryControl.ChangeTrackedItem(0, 1);
                            if (trackedLastItem)
                                TrackFirstItem();
                            return true;
                        }
                        else if (_trackItem == null)
                        {
                            _galleryControl.ChangeTrackedItem(0, 1);
                            return true;
                        }
                    }

                    // With no tracked row, IndexOf(null) gives -1, so the scan starts at row 0.
                    int i = _listMenuItems.IndexOf(_trackItem);
                    // On the last row, Down does nothing.
                    if (i < _listMenuItems.Count - 1)
                    {
                        int j = 1;
                        while (_listMenuItems[i + j].Control is CommandBarHeader)
                        {
                            ++j;

                            // If only headers follow, the key is consumed without changing
                            // tracking.
                            if (i + j == _listMenuItems.Count) //Header is last item in the popup
                                return true;
                        }
                        SetTrackItem(_listMenuItems[i + j], false);
                    }
                    return true;
                }
                else if (key == (int)Keys.PageUp)
                {
                    // PageUp is consumed without action. PageDown is not consumed.
                    return true;
                }
                else if (key == (int)Keys.PageDown)
                {
                    return false;
                }
                else if (key == (int)Keys.Left)
                {
                    if (_galleryControl != null && _galleryControl.TrackedItem != null)
                    {
                        _galleryControl.ChangeTrackedItem(-1, 0);
                        return true;
                    }

                    // In a child popup, Left closes the active popup. In the root popup the key is
                    // only consumed.
                    if (!_isRootPopup)
                        PopupManager.CloseActivePopup();

                    return true;
                }
                else if (key == (int)Keys.Right)
                {
                    if (_galleryControl != null && _galleryControl.TrackedItem != null)
                    {
                        // Right in the gallery moves to the next item. When ChangeTrackedItem
                        // returns false, the first menu row is tracked.
                        bool trackedLastItem = !_galleryControl.ChangeTrackedItem(1, 0);
                        if (trackedLastItem)
                            TrackFirstItem();
                        return true;
                    }

                    if (_trackItem != null)
                    {
                        // Opens the tracked row's child at once. ShowChildPopup does nothing for
                        // rows that are not enabled popups.
                        ShowChildPopup();
                        PopupMenu childMenu = _activeChildPopup as PopupMenu;
                        if (childMenu != null)
                            childMenu.TrackFirstItem();
                    }

                    return true;
                }
                else if (key == (int)Keys.Enter)
                {
                    // Check for active gallery
                    if (_galleryControl != null && _galleryControl.TrackedItem != null)
                    {
                        // An item tracked in the gallery takes priority over a tracked menu row.
                        _galleryControl.ExecuteItemCommand(_galleryControl.TrackedItem);
                        return true;
                    }

                    if (_trackItem != null)
                        ExecuteItemCommand(_trackItem);

                    return true;
                }
                return false;
            }

            else if (m.Msg == Win32.WM_KEYUP)
            {
                // Signalerar att en nyckel knappas upp. Nyckelvärdet anges i wParam.
                int key = m.WParam.ToInt32();
                // Key-ups of the arrow keys are consumed to match their key-downs. Others pass
                // through.
                if (key == (int)Keys.Up)
                    return true;
                else if (key == (int)Keys.Down)
                    return true;
                else if (key == (int)Keys.Left)
                    return true;
                else if (key == (int)Keys.Right)
                    return true;

                return false;
            }

            else if (m.Msg == WM_LBUTTONUP)
            {
                // The message may target another PopupMenu window, such as an open child. That
                // popup's tracked row is run through this popup's ExecuteItemCommand, which closes
                // every popup.
                Control toplevel = Control.FromHandle(m.HWnd);
                if (toplevel is PopupMenu)
                {
                    MenuItem item = (toplevel as PopupMenu)._trackItem;
                    if (item != null)
                    {
                        // Returns ExecuteItemCommand's result. A release with no tracked row, or
                        // over a non-PopupMenu window, falls to the end and returns false.
                        return ExecuteItemCommand(item);
                    }
                }
            }
            else if (m.Msg == Win32.WM_MOUSEWHEEL)
            {
                // A gallery receives the wheel message unchanged. The scrollbar is only used when
                // there is no gallery.
                if (_galleryControl != null && !_galleryControl.IsDisposed)
                {
                    Win32.SendMessage(_galleryControl.Handle, m.Msg, m.WParam, m.LParam);
                }
                else if (_scrollBar != null)
                {                    
                    int value = (int)(long)m.WParam;
                    // The arithmetic shift keeps the sign of the wheel delta in wParam's high
                    // word. Negating it makes forward rotation reduce the scroll value, which
                    // moves the content up.
                    int delta = -(value >> 16);
                    int deltaSteps = delta / SystemInformation.MouseWheelScrollDelta;
                    int scrollLines = SystemInformation.MouseWheelScrollLines;
                    // A setting of -1 in MouseWheelScrollLines is handled as 20 steps per notch.
                    // Example: one forward notch gives delta -120, then -1 step, then -3 with 3
                    // lines, so the value drops by 3 row heights.
                    if (scrollLines == -1)
                        deltaSteps = Math.Sign(delta) * 20;
                    else
                        deltaSteps *= scrollLines;
                    // A partial notch smaller than MouseWheelScrollDelta still scrolls one step in
                    // its direction.
                    if (deltaSteps == 0)
                        deltaSteps = Math.Sign(delta);
                    int newPos = _scrollBar.Value + (deltaSteps * Metrics.MenuItemHeight);
                    if (newPos < 0)
                        newPos = 0;
                    // Clamps to the largest value a user can reach, so the last rows end at the
                    // bottom edge.
                    int scrollMax = _scrollBar.Maximum - _scrollBar.LargeChange + 1;
                    if (newPos > scrollMax)
                        newPos = scrollMax;
                    _scrollBar.Value = newPos;
                }

                // Wheel messages are always consumed, even when neither a gallery nor a scrollbar
                // exists.
                return true;
            }

            return false;
        }


        private static bool IsTrackable(MenuItem menuItem)
        {
            // Headers are labels only. Keyboard navigation skips them, and GetItem never returns
            // them.
            return !(menuItem.Control is CommandBarHeader);
        }

        private void _activeChildPopup_Closed(object sender, System.EventArgs e)
        {
            // Only clears the fields when the closed popup is still the current child. A late
            // Closed from a replaced child cannot wipe a newer one.
            if (this._activeChildPopup == sender)
            {
                this._activeChildPopup = null;
                this._activeChildPopupItem = null;
            }
        }

        private int GetItemVerticalPosition(MenuItem item)
        {
            // Converts Pos to client y by removing the scroll offset. Example: Pos 120 with offset
            // 40 is drawn at y 80.
            int pos = item.Pos;
            pos -= _vertOffset;

            return pos;
        }

        internal bool ExecuteItemCommand(MenuItem item)
        {
            // Disabled rows return false, so a mouse-up on them is not consumed.
            if (!item.Enabled)
                return false;

            if (item.Control is CommandBarButton)
            {
                CommandBarButton btn = item.Control as CommandBarButton;
                // All popups are closed before the command is raised asynchronously.
                PopupManager.CloseAllPopups(false);
                EnvironmentAPI.EventDispatcher.RaiseExecuteCommandAsync(btn, ExecuteCommandReason.Click, null);
                return true;
            }
            else if (item.Control is CommandBarButtonGroup)
            {
                CommandBarButtonGroup btn = item.Control as CommandBarButtonGroup;
                PopupManager.CloseAllPopups(false);
                // All rows of a button group share the group control. item.Tag tells the handler
                // which entry was chosen.
                EnvironmentAPI.EventDispatcher.RaiseCommandGroupClick(btn, item.Tag);
                return true;
            }

            // Popups, headers and custom controls have no command, and return false.
            return false;
        }


        /// <summary>
        /// The immediate version used by the keyboard. It applies the same checks as
        /// IsTrackItemValid and places the child at the tracked row's top right.
        /// </summary>
        private void ShowChildPopup()
        {
            if (_trackItem == null)
                return;

            CommandBarPopup commandBarPopup = _trackItem.Control as CommandBarPopup;
            if (commandBarPopup == null)
                return;

            if (!CommandBarManager.IsPopupEnabled(commandBarPopup))
                return;

            if (this.IsDisposed || this.PopupManager == null)
                return;

            // Width - 1 makes the child start over this popup's right border.
            Point pos = new Point(this.Width - 1, GetItemVerticalPosition(_trackItem));
            pos = this.PointToScreen(pos);

            // ShowPopupAsync fills and lays out the child before it returns, so the keyboard can
            // track its first item at once.
            PopupMenu childPopup = new PopupMenu(commandBarPopup, false);
            _activeChildPopup = childPopup;
            _activeChildPopupItem = _trackItem;
            PopupManager.ShowPopupAsync(_activeChildPopup, pos);
            _activeChildPopup.Closed += _activeChildPopup_Closed;
        }

        internal void ShowChildPopupForGalleryItem(GalleryItem item)
        {
            // Opens a child for a gallery item, anchored at the item's top-right corner converted
            // from gallery coordinates.
            CommandBarPopup commandBarPopup = item.Control as CommandBarPopup;
            if (commandBarPopup == null ||
                !CommandBarManager.IsPopupEnabled(commandBarPopup))
            {
                return;
            }

            Point pos = new Point(item.Rect.Right, item.Rect.Top);
            pos = _galleryControl.PointToScreen(pos);

            if (this.IsDisposed || this.PopupManager == null)
                return;

            PopupMenu childPopup = new PopupMenu(commandBarPopup, false);
            _activeChildPopup = childPopup;
            // No menu row owns this child, so when the cursor is inside it the timer tracks null
            // instead of a row.
            _activeChildPopupItem = null;
            PopupManager.ShowPopupAsync(_activeChildPopup, pos);
            _activeChildPopup.Closed += _activeChildPopup_Closed;
        }


        /// <summary>
        /// Called from the timer tick. It sets up the same child popup as ShowChildPopup, using
        /// IsTrackItemValid and GetNewChildPopupPosition.
        /// </summary>
        private void ShowChildPopupAsync()
        {
            if (_trackItem == null)
                return;

            CommandBarPopup commandBarPopup = _trackItem.Control as CommandBarPopup;

            if (!IsTrackItemValid(commandBarPopup))
                return;

            Point pos = GetNewChildPopupPosition();

            _activeChildPopup = new PopupMenu(commandBarPopup, false);
            _activeChildPopup.Closed += _activeChildPopup_Closed;
            _activeChildPopupItem = _trackItem;

            PopupManager.ShowPopupAsync(_activeChildPopup, pos);

        }

        public void UpdateContent()
        {
            // Asks listeners to refresh the model's controls. Rows are rebuilt only when Render
            // runs.
            EnvironmentAPI.EventDispatcher.RaiseUpdateContent(_commandBarPopup);
        }

        private bool IsTrackItemValid(CommandBarPopup commandBarPopup)
        {
            // Rejects rows that are not popups, popups that are disabled, and a popup that is
            // disposed or not yet managed.
            if (commandBarPopup == null)
                return false;

            if (!CommandBarManager.IsPopupEnabled(commandBarPopup))
                return false;

            if (this.IsDisposed || this.PopupManager == null)
                return false;

            return true;
        }

        private Point GetNewChildPopupPosition()
        {
            // Right edge minus 1 at the tracked row's scrolled top, converted to screen
            // coordinates.
            Point pos = new Point(this.Width - 1, GetItemVerticalPosition(_trackItem));
            pos = this.PointToScreen(pos);
            return pos;
        }

        private void SetTrackItem(MenuItem item, bool displayChildPopup)
        {
            _trackItem = item;

            // The tooltip is kept inactive while its text, title and icon change, then shown
            // again.
            _toolTip.Active = false;
            string tooltip = string.Empty;
            string title = string.Empty;
            ToolTipIcon icon = ToolTipIcon.None;
            if (item != null && item.Control != null)
            {
                tooltip = item.HelpText;
                string disabledReason = null;
                // Listeners may replace the tooltip text and give a reason for the row being
                // disabled.
                EnvironmentAPI.EventDispatcher.RaiseTrackCommandBarControl(item.Control, _commandBarPopup, item.Tag, item.Enabled, ref tooltip, ref disabledReason);
                tooltip = tooltip ?? string.Empty;
                // With no tooltip text, the reason becomes the body under a "command disabled"
                // title with a warning icon. Otherwise it is added on a new line below the text.
                // Example: tooltip "Save file" with reason "Read only" becomes "Save file",
                // newline, "Read only".
                if (!string.IsNullOrEmpty(disabledReason))
                {
                    if (tooltip == string.Empty)
                    {
                        title = Properties.Resources.CommandDisabled;
                        icon = ToolTipIcon.Warning;
                    }
                    else
                    {
                        tooltip += Environment.NewLine;
                    }
                    tooltip += disabledReason;
                }
            }

            _toolTip.ToolTipTitle = title;
            _toolTip.ToolTipIcon = icon;
            _toolTip.SetToolTip(this, tooltip);
            _toolTip.Active = true;

            // Only enabled rows touch the timer. Mouse tracking restarts the countdown. Keyboard
            // tracking only stops it. For null or disabled rows a pending tick still fires.
            if (item != null && item.Enabled)
            {
                _childPopupTimer.Stop();
                if (displayChildPopup)
                    _childPopupTimer.Start();
            }

            this.Invalidate();
        }

        private void DrawBackground(Graphics g)
        {
            // Starts below the 2 px top border, or below the gallery divider when a gallery is
            // present.
            int yTop = 2;

            //Does gallery exist?
            if (_galleryControl != null && _listMenuItems.Count > 0)
            {
                //Put a horizontal line divider where gallery ends
                int gy = _galleryControl.Parent.Bottom + 1;
                // Two lines one pixel apart form the divider: an inner border line followed by a
                // shadow line.
                g.DrawLine(ThemeColors.PopupInnerBorderPen, 2, gy, this.Width - 4, gy);
                g.DrawLine(ThemeColors.PopupBorderShadowPen, 2, gy + 1, this.Width - 4, gy + 1);
                yTop = gy + 2;
            }

            // Draw menu icon area?
            if (_showMargin && _listMenuItems.Count > 0)
            {
                // Draw margin
                Rectangle r = new Rectangle(2, yTop, Metrics.MenuIconAreaWidth - 2, (Height - yTop) - 2);
                // The margin runs from x 2 to MenuIconAreaWidth, where its two-line edge is drawn.
                g.FillRectangle(ThemeColors.MenuMarginBrush, r);

                // Draw margin line
                g.DrawLine(ThemeColors.PopupInnerBorderPen, Metrics.MenuIconAreaWidth - 1, yTop, Metrics.MenuIconAreaWidth - 1, this.Height - 3);
                g.DrawLine(ThemeColors.PopupBorderShadowPen, Metrics.MenuIconAreaWidth, yTop, Metrics.MenuIconAreaWidth, this.Height - 3);
            }
        }




        private void DrawItems(Graphics g)
        {
            Brush txtBrush = ThemeColors.TextBrush;
            Brush disabledTextBrush = ThemeColors.DisabledTextBrush;

            // Get default button
            CommandBarButton defaultButton = null;
            // The context popup's default button is drawn bold, as Render measured it, so the
            // measured width fits.
            if (_commandBarPopup is CommandBarContextPopup)
                defaultButton = ((CommandBarContextPopup)_commandBarPopup).DefaultButton;

            for (int i = 0; i < _listMenuItems.Count; i++)
            {
                MenuItem item = _listMenuItems[i];

                bool first = i == 0;
                int y = GetItemVerticalPosition(item);

                // Headers use the normal text brush and bold font even when disabled.
                Brush b = item.Enabled || item.IsHeader ? txtBrush : disabledTextBrush;
                Font font = item.Control == defaultButton || item.IsHeader ? ThemeManager.BoldFont : ThemeManager.Font;

                // Handle custom control
                CommandBarCustomControl custom = item.Control as CommandBarCustomControl;
                // For hosted controls only the margin area around the control is painted over,
                // above it unless it is first and at its bottom edge. The control paints itself.
                if (custom != null)
                {
                    if (!first)
                        g.FillRectangle(SystemBrushes.Window, 2, y - 3, Metrics.MenuIconAreaWidth, 5);

                    g.DrawLine(SystemPens.Window, 2, y + item.Height - 1, Metrics.MenuIconAreaWidth, y + item.Height - 1);
                }
                else
                {
                    // Draw header's background area?
                    if (item.IsHeader)
                    {
                        // A leading header is moved up 1 px and drawn at full height. Other
                        // headers get top divider lines instead.
                        Rectangle headerArea = new Rectangle(2, (first) ? y - 1 : y, Width - 4, (first) ? item.Height : item.Height - 1);
                        g.FillRectangle(ThemeColors.MenuHeaderBackgroundBrush, headerArea);

                        if (!first)
                        {
                            g.DrawLine(ThemeColors.PopupInnerBorderPen, headerArea.Left, headerArea.Top, headerArea.Right, headerArea.Top);
                            g.DrawLine(ThemeColors.PopupBorderShadowPen, headerArea.Left, headerArea.Top + 1, headerArea.Right, headerArea.Top + 1);
                        }
                        g.DrawLine(ThemeColors.PopupInnerBorderPen, headerArea.Left, headerArea.Bottom - 1, headerArea.Right, headerArea.Bottom - 1);
                        g.DrawLine(ThemeColors.PopupBorderShadowPen, headerArea.Left, headerArea.Bottom, headerArea.Right, headerArea.Bottom);
                    }

                    // Is item being tracked?
                    if (item == _trackItem)
                    {
                        // Width - 5 keeps the highlight inside the right border.
                        Rectangle trackRect = new Rectangle(2, y, Width - 5, item.Height - 1);

                        // Draw hightlight border
                        if (item.Enabled)
                            Draw.DrawControlHighlight(g, trackRect, true, false, false, false);
                        else
                            g.DrawPath(Pens.LightGray, Draw.GetRectPath(trackRect));
                    }

                    // Is item checked?
                    if (item.Checked)
                    {
                        // The check frame sits in the icon margin. The check bitmap is drawn only
                        // when there is no image; otherwise the image appears inside the frame.
                        int chkSize = Metrics.MenuIconAreaWidth - 8;
                        Rectangle r = new Rectangle(4, y + (item.Height - chkSize) / 2, chkSize, chkSize);
                        Draw.DrawControlHighlight(g, r, false, true, false, false);

                        if (item.Image == null)
                        {
                            int w = Metrics.SmallImageSize;
                            g.DrawImage(_checkedBitmap, r.X + ((r.Width - w) / 2), r.Y + ((r.Height - w) / 2), w, w);
                        }
                    }

                    // Does item have an image?
                    if (item.Image != null)
                    {
                        int w = Metrics.SmallImageSize;
                        int imageMidY = y + item.Height / 2;

                        if (item.Enabled)
                            g.DrawImage(item.Image, 5, imageMidY - (w / 2), w, w);
                        else
                            Draw.DrawImageDisabled(g, item.Image, 5, imageMidY - (w / 2), new Size(w, w));
                    }

                    // Draw item's text
                    Rectangle drawRect = new Rectangle(Metrics.MenuIconAreaWidth + 4, y,
                        Width - (Metrics.MenuIconAreaWidth + 4 + Metrics.MenuArrowAreaWidth),
                        item.Height);
                    // With a scrollbar the text stops short of it, so captions are not drawn under
                    // the bar.
                    if (_scrollBar != null)
                        drawRect.Width -= SystemInformation.VerticalScrollBarWidth;
                    if (item.IsHeader)
                    {
                        // Headers extend their text left over the icon margin.
                        int correction = Metrics.MenuIconAreaWidth - 2;
                        drawRect.X -= correction;
                        drawRect.Width += correction;
                    }
                    // Keeps the full-width rectangle for the right-aligned shortcut. The caption
                    // rectangle is then narrowed by the shortcut width plus 5 so the two do not
                    // overlap.
                    Rectangle drawRect2 = drawRect;

                    // Keyboard shortcut handling
                    if (item.Control is CommandBarButton && item.ShortcutText != null)
                    {
                        drawRect.Width = (drawRect.Width - (5 + (int)(g.MeasureString(item.ShortcutText, font, 9999, _shortCutTextFormat).Width)));
                    }

                    g.DrawString(item.Text, font, b, drawRect, _textFormat);

                    // Is separator last?
                    if (item.SeparatorAfter)
                    {
                        Pen pen = SystemPens.GrayText;
                        // The line falls in the MenuSeparatorHeight gap that Render added below
                        // the row.
                        g.DrawLine(pen, Metrics.MenuIconAreaWidth + 4, y + item.Height + 1, Width - 2, y + item.Height + 1);
                    }

                    // Does item have submenu
                    if (item.Control is CommandBarPopup)
                    {
                        int symbolSize = Metrics.AdjustForDpi(_rightArrow.Width);
                        // The DPI-scaled arrow size is forced odd, for example 16 becomes 15, and
                        // the arrow is centred in the row.
                        if (symbolSize % 2 == 0)
                            symbolSize -= 1;

                        int x = Width - symbolSize - 3;
                        if (_scrollBar != null)
                            x -= SystemInformation.VerticalScrollBarWidth;
                        int arrowY = y + ((item.Height - symbolSize) / 2);

                        if (item.Enabled)
                            g.DrawImage(_rightArrow, x, arrowY, symbolSize, symbolSize);
                        else
                            Draw.DrawImageDisabled(g, _rightArrow, x, arrowY, new Size(symbolSize, symbolSize));
                    }
                    else if (item.Control is CommandBarButton && item.ShortcutText != null)
                    {
                        g.DrawString(item.ShortcutText, font, b, drawRect2, _shortCutTextFormat);
                    }
                }
            }
        }


        internal void Render()
        {
            // A fresh list and cleared child controls drop the rows, gallery container and hosted
            // controls from an earlier Render.
            _listMenuItems = new List<MenuItem>();
            this.Controls.Clear();

            // Needed height is initially the two border lines
            Size consumedGraphicsArea = new Size(0, 2);

            // Does it need to handle command bar gallery popup
            CommandBarGalleryPopup cbgp = _commandBarPopup as CommandBarGalleryPopup;
            // A gallery replaces the starting size with its container's size, so row widths are
            // compared against the gallery width from then on.
            if (cbgp != null)
                consumedGraphicsArea = BuildCommandBarGalleryPopup(cbgp);

            // Add all controls
            foreach (CommandBarControl cmd in _commandBarPopup.Controls)
                consumedGraphicsArea = BuildCommandBarControl(cmd, consumedGraphicsArea);

            // Remove possile last separator
            consumedGraphicsArea = HandleEndSeparator(consumedGraphicsArea);

            //Adjust height of popup
            SetPopupSize(consumedGraphicsArea);

            // Find the hotkeys (i.e &File => <alt> + F).
            HandleHotKeys();

            // Order matters: separators need the previous row, the end separator is removed before
            // sizing, and hotkeys need the final captions.
            this.Invalidate();
        }

        private Size BuildCommandBarGalleryPopup(CommandBarGalleryPopup commandBarGalleryPopup)
        {
            // Build sizes the gallery. The container starts at exactly that size.
            _galleryControl = new GalleryControl(commandBarGalleryPopup, this);
            _galleryControl.Build();

            ContainerControl cc = new ContainerControl();
            cc.Location = new Point(1, 2);
            cc.Size = _galleryControl.Size;
            // AutoScroll lets SetMaxHeight shrink the container and still reach every gallery
            // item.
            cc.AutoScroll = true;
            cc.Controls.Add(_galleryControl);
            cc.Name = cc.AccessibleName = "GalleryContainer";
            this.Controls.Add(cc);

            Size consumedGraphicsArea = cc.Size;
            // The container spans y 2 to 2+h, so the first row starts at h+4, next to the divider
            // lines DrawBackground draws at h+3 and h+4.
            consumedGraphicsArea.Height += 4;
            return consumedGraphicsArea;
        }

        private Size BuildCommandBarControl(CommandBarControl commandBarControl, Size consumedGraphicsArea)
        {
            // Invisible controls add no row and no height.
            if (!commandBarControl.Visible)
                return consumedGraphicsArea;

            // Used only for text measuring. It is disposed on every return path below.
            Graphics g = this.CreateGraphics();

            // Disabled state from the manager overrides enabled values found later for ordinary
            // controls, and is combined with each button group entry's own state.
            bool enabled = !CommandBarManager.Instance.IsDisabled(commandBarControl);


            if (commandBarControl is CommandBarSeparator)
            {
                // A separator marks the previous row and adds gap height. A leading separator is
                // dropped.
                if (_listMenuItems.Count > 0)
                {
                    _listMenuItems[_listMenuItems.Count - 1].SeparatorAfter = true;
                    consumedGraphicsArea.Height += Metrics.MenuSeparatorHeight;
                }
            }
            else if (commandBarControl is CommandBarButtonGroup)
            {
                CommandBarButtonGroup cbg = (CommandBarButtonGroup) commandBarControl;
                // Listeners supply the group's entries. An entry with a null Caption acts as a
                // separator.
                EnvironmentAPI.CommandBarButtonGroupItem[] items = EnvironmentAPI.EventDispatcher.RaiseDisplayCommandGroup(cbg);
                foreach (EnvironmentAPI.CommandBarButtonGroupItem item in items)
                {
                    if (item.Caption == null)
                    {
                        if (_listMenuItems.Count > 0)
                        {
                            _listMenuItems[_listMenuItems.Count - 1].SeparatorAfter = true;
                            consumedGraphicsArea.Height += Metrics.MenuSeparatorHeight;
                        }
                    }
                    else
                    {
                        // Disabled entries are left out unless the popup shows disabled items.
                        // This check uses the listener's IsEnabled, before any manager override
                        // below.
                        if (_commandBarPopup.ShowDisabledItems || item.IsEnabled)
                        {
                            if (item.Tag is CommandBarButton && !cbg.HandleButtons)
                            {
                                // Entries wrapping a CommandBarButton take enabled and checked
                                // state from the manager unless the group handles its buttons
                                // itself.
                                CommandBarManager.GetControlState(((CommandBarButton)item.Tag), out item.IsEnabled, out item.IsChecked);
                            }

                            MenuItem listItem = new MenuItem
                            {
                                Control = commandBarControl,
                                Pos = consumedGraphicsArea.Height,
                                Height = Metrics.MenuItemHeight,
                                Text = item.Caption,
                                Checked = item.IsChecked,
                                Enabled = enabled && item.IsEnabled,
                                Tag = item.Tag,
                                Image = item.Image,
                                HelpText = item.HelpText
                            };
                            if (item.IsHeader)
                            {
                                // Headers are drawn 2 px shorter, but the running height still
                                // grows by a full MenuItemHeight, which leaves a 2 px gap below
                                // them.
                                listItem.Height -= 2;
                                listItem.IsHeader = true;
                            }

                            _listMenuItems.Add(listItem);

                            // Group entries are measured in the normal font with no shortcut
                            // space.
                            int textWidth = (int)(g.MeasureString(listItem.Text, ThemeManager.Font, 9999, _textFormat).Width);
                            if (textWidth > consumedGraphicsArea.Width)
                            {
                                consumedGraphicsArea.Width = textWidth;
                            }

                            consumedGraphicsArea.Height += Metrics.MenuItemHeight;
                        }
                    }
                }
            }
            //Add Custom command bar control
            else if (commandBarControl is CommandBarCustomControl)
            {
                CommandBarCustomControl cbcc = (CommandBarCustomControl)commandBarControl;
                // A custom entry without a hosted control is skipped.
                if (cbcc.Control == null)
                {
                    g.Dispose();
                    return consumedGraphicsArea;
                }

                MenuItem listItem = new MenuItem
                                        {
                                            Control = commandBarControl,
                                            Pos = consumedGraphicsArea.Height,
                                            Height = cbcc.Control.Height + 2,
                                            Text = commandBarControl.Caption,
                                            Image = commandBarControl.Image,
                                            HelpText = commandBarControl.HelpText,
                                            Enabled = true
                                        };

                _listMenuItems.Add(listItem);
                consumedGraphicsArea.Height += listItem.Height;

                // The hosted control becomes a child of the popup so it gets its own input.
                // OnClosed detaches it again.
                this.Controls.Add(cbcc.Control);
                cbcc.Control.Location = new Point(2, listItem.Pos + 1);
                cbcc.Control.Visible = true;
            }
            else
            {
                MenuItem listItem = new MenuItem
                {
                    Control = commandBarControl,
                    Pos = consumedGraphicsArea.Height,
                    Height = Metrics.MenuItemHeight,
                    Text = commandBarControl.Caption,
                    Image = commandBarControl.Image,
                    HelpText = commandBarControl.HelpText,
                    Enabled = true
                };
                CommandBarPopup cbp = commandBarControl as CommandBarPopup;
                if (cbp != null)
                {
                    // Popup rows take their enabled state from the manager before the general
                    // override below.
                    listItem.Enabled = CommandBarManager.IsPopupEnabled(cbp);
                }

                if (commandBarControl is CommandBarHeader)
                {
                    // A separator directly before a header is not drawn, but its height stays in
                    // the layout.
                    if (_listMenuItems.Count > 0 && _listMenuItems[_listMenuItems.Count - 1].SeparatorAfter)
                    {
                        _listMenuItems[_listMenuItems.Count - 1].SeparatorAfter = false;
                    }

                    listItem.Height -= 2;
                    listItem.IsHeader = true;
                }

                int width = 0;

                CommandBarButton defaultButton = null;
                CommandBarContextPopup cp = _commandBarPopup as CommandBarContextPopup;
                if (cp != null)
                    defaultButton = cp.DefaultButton;
                Font font = commandBarControl == defaultButton ? ThemeManager.BoldFont : ThemeManager.Font;

                if (commandBarControl is CommandBarButton)
                {
                    CommandBarButton btn = (CommandBarButton)commandBarControl;

                    string text;
                    bool visible;
                    // The UI update event decides the button's enabled, checked and visible state
                    // and its caption, replacing the model's Caption.
                    EnvironmentAPI.EventDispatcher.RaiseUpdateUI(btn, out listItem.Enabled, out listItem.Checked, out text, out visible);

                    // Hidden buttons are skipped, and so are disabled ones unless the popup shows
                    // disabled items.
                    if (!_commandBarPopup.ShowDisabledItems && !listItem.Enabled)
                    {
                        g.Dispose();
                        return consumedGraphicsArea;
                    }
                    if (!visible)
                    {
                        g.Dispose();
                        return consumedGraphicsArea;
                    }

                    if (btn.KeyboardShortcuts != null)
                    {
                        // Only the first shortcut is shown. The width gets a 15 px gap plus the
                        // shortcut text width.
                        Keys key = btn.KeyboardShortcuts[0];
                        listItem.ShortcutText = GetShortcutText(key);
                        width += 15;
                        width += ((int)g.MeasureString(listItem.ShortcutText, font, 9999, _shortCutTextFormat).Width);
                    }

                    listItem.Text = text;
                }
                if (!enabled)
                    listItem.Enabled = false;

                // The row's width is shortcut space plus caption width, in the same font DrawItems
                // uses.
                width += (int)(g.MeasureString(listItem.Text, font, 9999, _textFormat).Width);
                if (width > consumedGraphicsArea.Width)
                {
                    consumedGraphicsArea.Width = width;
                }

                _listMenuItems.Add(listItem);
                consumedGraphicsArea.Height += Metrics.MenuItemHeight;
            }

            g.Dispose();

            return consumedGraphicsArea;
        }


        private void HandleHotKeys()
        {
            foreach (MenuItem item in _listMenuItems)
            {
                if (item.Text != null)
                {
                    // Only the first & counts. It must have a character after it, and "&&" is
                    // skipped as an escaped ampersand. Example: "&File" gives "F" and Keys.F.
                    int ampIndex = item.Text.IndexOf("&");
                    if (ampIndex > -1 && ampIndex < item.Text.Length - 1 && item.Text[ampIndex + 1] != '&')
                    {
                        string hotKey = item.Text[ampIndex + 1].ToString();
                        try
                        {
                            Keys keyVal;
                            // The character is parsed as a Keys name, ignoring case. Characters
                            // that do not parse get no mnemonic.
                            if (Enum.TryParse(hotKey, true, out keyVal))
                            {
                                // When the key is already taken, this later row has its ampersands
                                // removed, so it shows no underline and gets no mnemonic.
                                if (_mnemonicKeys.ContainsKey(keyVal))
                                    item.Text = item.Text.Replace("&", "");
                                else
                                    _mnemonicKeys.Add(keyVal, item);
                            }
                        }
                        catch { }
                    }
                }
            }
        }


        private void SetPopupSize(Size consumedGraphicsArea)
        {
            // The stored height includes the bottom border. The width limit below does not change
            // it.
            _allItemsHeight = consumedGraphicsArea.Height + 2;

            if (consumedGraphicsArea.Width > Metrics.MenuMaxWidth)
                consumedGraphicsArea.Width = Metrics.MenuMaxWidth;

            if (_galleryControl == null)
            {
                // Without a gallery the width is icon margin + text + arrow area + 8 for borders
                // and padding.
                this.Width = Metrics.MenuIconAreaWidth + consumedGraphicsArea.Width + Metrics.MenuArrowAreaWidth + 8;
                return;
            }

            Control ccGal = _galleryControl.Parent;
            // With a gallery the width is the larger of the measured width and the container plus
            // 4. The container is then widened to fill the popup. Example: a 300 px container with
            // 120 px of text gives 304.
            this.Width = Math.Max(consumedGraphicsArea.Width, ccGal.Width + 4);
            if (ccGal.Width < (this.Width - 4))
                ccGal.Width = this.Width - 4;
        }

        private Size HandleEndSeparator(Size consumedGraphicsArea)
        {
            // Remove any separator after the last item
            if (_listMenuItems.Count > 0)
            {
                MenuItem lastItem = _listMenuItems[_listMenuItems.Count - 1];
                // Only a trailing separator's gap is removed here. Separators between rows stay.
                if (lastItem.SeparatorAfter)
                {
                    lastItem.SeparatorAfter = false;
                    consumedGraphicsArea.Height -= Metrics.MenuSeparatorHeight;
                }
            }
            return consumedGraphicsArea;
        }

        private string GetShortcutText(Keys key)
        {
            // The standard Keys converter turns a key combination into display text such as
            // "Ctrl+S".
            TypeConverter conv = TypeDescriptor.GetConverter(typeof(Keys));
            return conv.ConvertToString(key);
        }



        private MenuItem GetItem(int x, int y)
        {
            // Only the y coordinate is checked, and headers are skipped. The strict comparisons
            // mean a row's first pixel Pos and the pixel at Pos+Height match no row.
            foreach (MenuItem item in _listMenuItems)
            {
                if (item.IsHeader)
                    continue;

                if (y > GetItemVerticalPosition(item) && y < GetItemVerticalPosition(item) + item.Height)
                    return item;
            }
            return null;
        }


        protected override void OnClosed(EventArgs e)
        {
            //Remove possible custom control
            foreach (CommandBarControl cbc in _commandBarPopup.Controls)
            {
                CommandBarCustomControl ccbc = cbc as CommandBarCustomControl;

                // Hosted controls are detached before the base close so they are not disposed with
                // this popup. Only those whose model is visible are removed.
                if (ccbc != null && ccbc.Control != null && ccbc.Visible)
                    this.Controls.Remove(ccbc.Control);
            }

            base.OnClosed(e);

            // The tooltip is disposed after the base close.
            _toolTip.Dispose();
        }

        protected override AccessibleObject CreateAccessibilityInstance()
        {
            return new PopupMenuAccessibleObject(this, _commandBarPopup);
        }


        #region IControlContainer Members

        public CommandBarControl GetControlAt(Point p)
        {
            // Maps a screen point to the control of the row under it. Headers, gaps and points
            // outside the rows give null.
            Point pos = this.PointToClient(p);
            MenuItem mi = GetItem(pos.X, pos.Y);
            if (mi == null)
                return null;
            return mi.Control;
        }

        #endregion

    }
}
