/*
 * Lays out command-bar items as a grid inside a popup, paints them, follows the item under the
 * mouse or keyboard, and runs an item's command when it is clicked. Build walks the popup's
 * gallery controls, fills the item list with rectangles, column numbers and enabled or checked
 * state, and sets the control's Width and Height. OnPaint, hit-testing and keyboard navigation all
 * read that list, so Build has to run again whenever the gallery's controls or item size change.
 * Every change of tracking goes through the TrackedItem setter, which notifies the parent menu,
 * refreshes the tooltip and repaints. A left press is stored in _pressedItem, and the command runs
 * on release only if the pointer is still over that same item.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using System.Threading.Tasks;
using ABB.Robotics.RobotStudio.Environment;
using ValleTia.EnvironmentAPI;

namespace ValleTia.StudioAppFramework {
    internal class GalleryControl : Control {
        /// <summary>
        /// Items appear in display order, with headers included. ChangeTrackedItem steps through
        /// neighbouring items by their index, so the order of this list decides how keyboard moves
        /// go.
        /// </summary>
        private readonly List<GalleryItem> _items = new List<GalleryItem>();
        private readonly CommandBarGalleryPopup _galleryPopup;
        private readonly PopupMenu _popupMenu;
        /// <summary>
        /// The highlighted item, set by hover or by keyboard. It is null when nothing is
        /// highlighted.
        /// </summary>
        private GalleryItem _trackedItem;
        /// <summary>
        /// The enabled item on which the left button went down. It is cleared on mouse up and on
        /// double click.
        /// </summary>
        private GalleryItem _pressedItem;
        /// <summary>
        /// Build sets this when any button or popup item has an image. Group entries do not set it.
        /// When it is false in Right text layout, the text is pulled in next to the left border.
        /// </summary>
        private bool _hasImages;
        /// <summary>
        /// Shared by all instances and loaded once from an embedded resource in PopupMenu's
        /// assembly. It is drawn for popup items in Right text layout.
        /// </summary>
        private static Bitmap _rightArrow;
        private ToolTip _toolTip;

        static GalleryControl() {
            _rightArrow = new Bitmap(typeof(PopupMenu), "Images.MenuRightArrow.png");
        }

        /// <summary>
        /// parentMenu is checked for null before tracking notifications and before child popups are
        /// shown from ExecuteItemCommand.
        /// </summary>
        public GalleryControl(CommandBarGalleryPopup galleryPopup, PopupMenu parentMenu) {
            _galleryPopup = galleryPopup;
            _popupMenu = parentMenu;

            // DoubleBuffered will move controls around while being dragged
            SetStyle(ControlStyles.UserPaint, true);
            SetStyle(ControlStyles.AllPaintingInWmPaint, true);
            SetStyle(ControlStyles.ResizeRedraw, true);
            SetStyle(ControlStyles.OptimizedDoubleBuffer, true);
            SetStyle(ControlStyles.UserMouse, true);
            // The control never takes focus. Navigation comes in through ChangeTrackedItem
            // instead.
            SetStyle(ControlStyles.Selectable, false);

            Dock = DockStyle.Top;
            BackColor = SystemColors.Window;

            Name = AccessibleName = "Gallery";

            // The tooltip starts inactive. The TrackedItem setter turns it on after it fills in
            // the text.
            _toolTip = new ToolTip() {
                ShowAlways = true,
                Active = false,
                AutomaticDelay = 500
            };
            // Registers the control with empty text, so that later SetToolTip calls only replace
            // the text.
            _toolTip.SetToolTip(this, "");
        }

        /// <summary>
        /// The tooltip is disposed whatever the value of disposing is.
        /// </summary>
        protected override void Dispose(bool disposing) {
            _toolTip.Dispose();
            base.Dispose(disposing);
        }

        internal GalleryItem TrackedItem {
            get { return _trackedItem; }
            // The body runs only when the value actually changes, so repeated mouse moves over the
            // same item raise no extra events and cause no repaint.
            set {
                if (_trackedItem != value) {
                    _trackedItem = value;
                    _popupMenu?.OnGalleryItemTracked(_trackedItem);

                    // The tooltip is switched off while its title, icon and text are replaced,
                    // then switched back on at the end.
                    _toolTip.Active = false;
                    string lineText = string.Empty;
                    string titleText = string.Empty;
                    ToolTipIcon icon = ToolTipIcon.None;
                    if (_trackedItem != null && _trackedItem.Control != null) {
                        // The control's help text becomes the tip line only when the control is
                        // not listed in the popup's GalleryControls. Either way, the event below
                        // may rewrite the line by ref.
                        if (!_galleryPopup.GalleryControls.Contains(_trackedItem.Control))
                            lineText = _trackedItem.Control.HelpText;
                        string overrideReason = null;
                        // Handlers can change lineText and can supply overrideReason through the
                        // ref parameters. A null lineText returned from the event is turned into
                        // an empty string on the next line.
                        EventDispatcher.RaiseTrackCommandBarControl(_trackedItem.Control, _galleryPopup, _trackedItem.GroupTag, _trackedItem.Enabled, ref lineText, ref overrideReason);
                        lineText = lineText ?? string.Empty;
                        // With an empty line and reason R, the tip gets the CommandDisabled title,
                        // a warning icon and the text "R". With line "Help" it becomes "Help", a
                        // newline, then "R", with no title or icon.
                        if (!string.IsNullOrEmpty(overrideReason)) {
                            if (lineText == string.Empty) {
                                titleText = Properties.Resources.CommandDisabled;
                                icon = ToolTipIcon.Warning;
                            }
                            else
                                lineText += Environment.NewLine;
                            lineText += overrideReason;
                        }
                    }

                    _toolTip.ToolTipTitle = titleText;
                    _toolTip.ToolTipIcon = icon;
                    _toolTip.SetToolTip(this, lineText);
                    _toolTip.Active = true;
                    Invalidate();
                }
            }
        }

        /// <summary>
        /// Returns the live list that Build fills, not a snapshot of it.
        /// </summary>
        internal List<GalleryItem> Items {
            get {
                return _items;
            }
        }

        // Calculate layout
        public void Build() {
            // Rebuilds the whole layout on each call. The item size is the configured size scaled
            // by the DPI factor and the custom factor, plus padding on both sides. For example,
            // 48x48 with factors 1.5 and 1 and padding 4 gives 72+8 = 80x80.
            _items.Clear();
            Point pt = new Point(0, 0);
            Size itemSize = _galleryPopup.GalleryItemSize;
            itemSize.Height = (int)(Metrics.DpiFactor * Metrics.CustomScaleFactor * itemSize.Height);
            itemSize.Width = (int)(Metrics.DpiFactor * Metrics.CustomScaleFactor * itemSize.Width);
            itemSize.Width += Metrics.GalleryPadding * 2;
            itemSize.Height += Metrics.GalleryPadding * 2;
            // Counts the items already placed in the current row. Zero means the next item starts
            // a new row.
            int column = 0;

            // Height builds up as one header height per header plus one item height per row. The
            // row height is added when the row's first item is placed.
            Height = 0;
            _hasImages = false;

            foreach (CommandBarControl control in _galleryPopup.GalleryControls) {
                if (!control.Visible)
                    continue;

                // Start a new row if there is a header
                CommandBarHeader header = control as CommandBarHeader;
                // Closing a partly filled row only moves pt.Y down, because that row's height was
                // already added to Height when its first item was placed.
                if (header != null) {
                    if (column > 0) {
                        column = 0;
                        pt.X = 0;
                        pt.Y += itemSize.Height;
                    }

                    GalleryItem newItem = new GalleryItem();
                    newItem.IsHeader = true;
                    newItem.Text = control.Caption;
                    // A header spans the full width of all columns and has a fixed height taken
                    // from the menu item metric.
                    newItem.Rect = new Rectangle(pt, new Size(itemSize.Width * _galleryPopup.NumberOfColumns, Metrics.MenuItemHeight - 2));
                    newItem.Enabled = true;
                    _items.Add(newItem);
                    pt.Y += newItem.Rect.Height;
                    Height += newItem.Rect.Height;
                }

                // Force a new row if there is a separator
                CommandBarSeparator separator = control as CommandBarSeparator;
                if (separator != null) {
                    // A partly filled row is closed, as for a header; the separator is then laid
                    // out below as a button in column 0.
                    if (column > 0) {
                        column = 0;
                        pt.X = 0;
                        pt.Y += itemSize.Height;
                    }
                    // Note: Don't continue here since a CommandBarSeparator is a CommandBarButton
                }

                CommandBarPopup popup = control as CommandBarPopup;
                CommandBarButton button = control as CommandBarButton;
                
                // Buttons are always laid out as cells. Popups become cells only in a single
                // column with the text on the right. Any other popup is left out of the layout.
                if (button != null || (popup != null && _galleryPopup.GalleryTextPosition == GalleryTextPosition.Right && _galleryPopup.NumberOfColumns == 1)) {
                    GalleryItem newItem = new GalleryItem();
                    newItem.Control = control;
                    // The "&" mnemonic markers are removed so they do not show up in the painted
                    // caption.
                    newItem.Text = control.Caption.Replace("&", "");
                    newItem.SubText = control.HelpText;
                    // use large image if defined
                    newItem.Image = (control.LargeImage != null ? control.LargeImage : control.Image);
                    if (newItem.Image != null)
                        _hasImages = true;
                    newItem.Rect = new Rectangle(pt, itemSize);
                    newItem.Column = column;
                    bool enabled, check;
                    CommandBarManager.GetControlState(control, out enabled, out check);
                    newItem.Enabled = enabled;
                    newItem.Checked = check;

                    column++;
                    pt.X += itemSize.Width;

                    // With 3 columns of width 80, the items land at X = 0, 80 and 160. Height
                    // grows only with the first item. After the third item the column goes back to
                    // 0 and Y moves down by 80.
                    if (column == 1)
                        Height += itemSize.Height;

                    if (column == _galleryPopup.NumberOfColumns) {
                        column = 0;
                        pt.X = 0;
                        pt.Y += itemSize.Height;
                    }
                    _items.Add(newItem);
                }

                // Handle a command bar button group
                CommandBarButtonGroup group = control as CommandBarButtonGroup;
                if (group != null) {
                    // The group's entries are requested from the event on every Build, so they can
                    // differ from one build to the next.
                    CommandBarButtonGroupItem[] groupItems = EventDispatcher.RaiseDisplayCommandGroup(group);
                    foreach (CommandBarButtonGroupItem item in groupItems) {
                        if (item.IsHeader) {
                            // Insert a header if there is one
                            if (column > 0) {
                                column = 0;
                                pt.X = 0;
                                pt.Y += itemSize.Height;
                            }

                            GalleryItem newItem = new GalleryItem();
                            newItem.IsHeader = true;
                            newItem.Text = item.Caption;
                            newItem.Rect = new Rectangle(pt, new Size(itemSize.Width * _galleryPopup.NumberOfColumns, Metrics.MenuItemHeight - 2));
                            newItem.Enabled = true;
                            _items.Add(newItem);
                            pt.Y += newItem.Rect.Height;
                            Height += newItem.Rect.Height;
                        }
                        else {
                            GalleryItem newItem = new GalleryItem();
                            // Every entry in a group points at the group itself. GroupTag tells
                            // apart which entry was chosen when it is tracked or clicked.
                            newItem.Control = control;
                            newItem.Text = item.Caption.Replace("&", "");
                            newItem.SubText = item.HelpText;
                            newItem.Image = item.Image;
                            newItem.Rect = new Rectangle(pt, itemSize);
                            newItem.GroupTag = item.Tag;
                            newItem.Column = column;
                            // When the tag is a button and the group does not handle buttons
                            // itself, the state comes from that button and is written back into
                            // the group item's fields.
                            if (item.Tag is CommandBarButton && !group.HandleButtons)
                                CommandBarManager.GetControlState((CommandBarButton)item.Tag, out item.IsEnabled, out item.IsChecked);
                            newItem.Enabled = item.IsEnabled;
                            newItem.Checked = item.IsChecked;

                            column++;
                            pt.X += itemSize.Width;

                            if (column == 1)
                                Height += itemSize.Height;

                            if (column == _galleryPopup.NumberOfColumns) {
                                column = 0;
                                pt.X = 0;
                                pt.Y += itemSize.Height;
                            }
                            _items.Add(newItem);
                        }
                    }
                }
            }

            // The width is always the number of columns times the padded item width, even when the
            // last row is only partly filled.
            Width = _galleryPopup.NumberOfColumns * itemSize.Width;

            // No visible cells or headers. The height is set to two text lines plus padding, which
            // leaves room for the "(Empty)" text that OnPaint draws.
            if (Height == 0) {
                // Default "Empty" text will be drawn here
                Height = (int)ThemeManager.Font.GetHeight() * 2 + Metrics.GalleryPadding * 2;
            }
            else {
                // Adds two pixels below the last row.
                Height += 2;
            }
        }

        /// <summary>
        /// Headers are drawn as bordered bands with bold text. Each other item gets an optional
        /// highlight, an image scaled down to fit, and text placed according to
        /// GalleryTextPosition.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e) {
            base.OnPaint(e);
            Graphics g = e.Graphics;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

            Font font = ThemeManager.Font;
            Font boldFont = ThemeManager.BoldFont;
            int padding = Metrics.GalleryPadding;
            // One pixel less than the font height. The same line height sizes the text area in
            // Bottom mode and the caption line in Right mode.
            int lineHeight = (int)font.GetHeight(g) - 1;

            int textLines = _galleryPopup.NumberOfTextLines;

            // LineLimit shows only whole lines, and long text ends in an ellipsis. The text is
            // centred under the image in Bottom mode and starts at the left otherwise.
            StringFormat sf = new StringFormat(StringFormatFlags.FitBlackBox | StringFormatFlags.LineLimit);
            sf.Alignment = (_galleryPopup.GalleryTextPosition == GalleryTextPosition.Bottom) ? StringAlignment.Center : StringAlignment.Near;
            sf.LineAlignment = StringAlignment.Center;
            sf.Trimming = StringTrimming.EllipsisCharacter;

            Font hdrFont = ThemeManager.BoldFont;
            StringFormat sfHdr = new StringFormat();
            sfHdr.Alignment = StringAlignment.Near;
            sfHdr.LineAlignment = StringAlignment.Center;

            foreach (GalleryItem item in _items) {
                if (item.IsHeader) {
                    Rectangle rect = item.Rect;
                    g.FillRectangle(ThemeColors.MenuHeaderBackgroundBrush, item.Rect);
                    g.DrawLine(ThemeColors.PopupInnerBorderPen, rect.Left, rect.Top, rect.Right, rect.Top);
                    g.DrawLine(ThemeColors.PopupBorderShadowPen, rect.Left, rect.Top + 1, rect.Right, rect.Top + 1);
                    g.DrawLine(ThemeColors.PopupInnerBorderPen, rect.Left, rect.Bottom - 1, rect.Right, rect.Bottom - 1);
                    g.DrawLine(ThemeColors.PopupBorderShadowPen, rect.Left, rect.Bottom, rect.Right, rect.Bottom);
                    g.DrawString(item.Text, hdrFont, ThemeColors.TextBrush, rect, sfHdr);
                }
                else {
                    // Draw highlight for selected items
                    if (item == _trackedItem || item == _pressedItem || item.Checked) {
                        Rectangle rect = Rectangle.Inflate(item.Rect, -1, -1);
                        if (item.Enabled)
                            Draw.DrawControlHighlight(g, rect, item == _trackedItem, item.Checked, item == _pressedItem, false);
                        else
                            g.DrawPath(Pens.LightGray, Draw.GetRectPath(rect));
                    }
                    // Choose what image to use
                    Image image = item.Image;
                    // Falls back from the item's image to the default large image, and then to a
                    // 1x1 bitmap. That bitmap is created just for this item and disposed right
                    // after drawing.
                    if (image == null)
                        image = CommandBarManager.LargeDefaultImage;
                    Bitmap blankImage = null;
                    if (image == null)
                        image = blankImage = new Bitmap(1, 1);
                    Size imageSize = image.Size;
                    if (Metrics.ScaleImages)
                        imageSize = Metrics.AdjustForDpi(imageSize);

                    // Adjust rect so we have padding
                    Rectangle imageRect = item.Rect;
                    imageRect.X += padding;
                    imageRect.Width -= padding * 2;
                    imageRect.Y += padding;
                    imageRect.Height -= padding * 2;

                    // In Bottom mode the text lines are reserved below the image. For example, an
                    // 80 pixel cell with padding 4 leaves 72; two lines of height 14 plus 4
                    // padding leave 40 pixels for the image.
                    if (_galleryPopup.GalleryTextPosition == GalleryTextPosition.Bottom) {
                        // Fit image above text area
                        imageRect.Height -= textLines * lineHeight + Metrics.GalleryPadding;
                    }
                    else if (_galleryPopup.GalleryTextPosition == GalleryTextPosition.Right) {
                        // In Right mode the image area takes the image's aspect ratio at the full
                        // available height. A 40 pixel height and a 32x16 image give a factor of
                        // 1.25 and a width of 20.
                        float factor = (float)imageRect.Height / imageSize.Height;
                        imageRect.Width = (int)(factor * imageSize.Width);
                    }

                    // These two steps only ever shrink the image and keep its aspect ratio. For
                    // example, an area of 40x30 and an image of 64x32 give factor 0.625 and a size
                    // of 40x20; the height 20 already fits within 30.
                    if (imageRect.Width < imageSize.Width) {
                        float factor = (float)imageRect.Width / imageSize.Width;
                        imageSize.Height = (int)(factor * imageSize.Height);
                        imageSize.Width = imageRect.Width;
                    }

                    if (imageRect.Height < imageSize.Height) {
                        float factor = (float)imageRect.Height / imageSize.Height;
                        imageSize.Width = (int)(factor * imageSize.Width);
                        imageSize.Height = imageRect.Height;
                    }

                    // Draw the image itself
                    Draw.DrawImage(g, image, imageRect, imageSize, item.Enabled);
                    if (blankImage != null)
                        blankImage.Dispose();

                    // Draw text
                    Brush textBrush = item.Enabled ? ThemeColors.TextBrush : ThemeColors.DisabledTextBrush;

                    if (_galleryPopup.GalleryTextPosition == GalleryTextPosition.Bottom) {
                        var textRect = new Rectangle(imageRect.Left, imageRect.Bottom + Metrics.GalleryPadding, imageRect.Width, lineHeight * textLines + Metrics.GalleryPadding);
                        g.DrawString(item.Text, font, textBrush, textRect, sf);
                    }
                    else if (_galleryPopup.GalleryTextPosition == GalleryTextPosition.Right) {

                        // This only affects the text position, which is taken from imageRect after
                        // the image has been drawn.
                        if (!_hasImages) {
                            // fit the main text close to the border regardless of the icon width
                            imageRect.Width = 4;
                        }

                        // Three paddings are subtracted: the one on the left of the image, the gap
                        // before the text and the one on the right edge.
                        int textWidth = item.Rect.Width - imageRect.Width - padding * 3;

                        if (item.Control is CommandBarPopup) {
                            // The arrow width is scaled for DPI and made odd, so 12 becomes 11.
                            // The text is narrowed by the arrow plus 3 pixels. The arrow sits
                            // against the control's right edge and is centred using the bitmap's
                            // own height.
                            int arrWidth = Metrics.AdjustForDpi(_rightArrow.Width);
                            if (arrWidth % 2 == 0)
                                --arrWidth;
                            textWidth -= arrWidth + 3;
                            int arrLeft = this.Width - (arrWidth + 3);
                            int arrTop = item.Rect.Top + (item.Rect.Height - _rightArrow.Height) / 2;
                            if (item.Enabled)
                                g.DrawImage(_rightArrow, arrLeft, arrTop, arrWidth, arrWidth);
                            else
                                Draw.DrawImageDisabled(g, _rightArrow, arrLeft, arrTop, new Size(arrWidth, arrWidth));
                        }

                        // Images up to 32 pixels tall get a single caption in the regular font.
                        // Taller images get a bold caption, with an optional help-text line under
                        // it.
                        if (imageRect.Height <= 32) {
                            var textRect = new Rectangle(imageRect.Right + padding, imageRect.Top, textWidth, imageRect.Height);
                            g.DrawString(item.Text, font, textBrush, textRect);
                        }
                        else {
                            bool hasSubLine = !string.IsNullOrEmpty(item.SubText);
                            // The sub line is measured at the text width and capped so that
                            // caption, sub line and 2 pixels fit the cell. vOffset centres the
                            // pair: a cell of 80, a line of 14 and a sub line of 28 give (80-44)/2
                            // = 18.
                            int subLineHeight = hasSubLine ? (int)g.MeasureString(item.SubText, font, textWidth).Height : 0;
                            if (subLineHeight > item.Rect.Height - lineHeight - 2)
                                subLineHeight = item.Rect.Height - lineHeight - 2;
                            int vOffset = (item.Rect.Height - (subLineHeight + lineHeight + 2)) / 2;
                            // A copy of sf is used so that NoWrap applies only to the caption.
                            StringFormat sft = new StringFormat(sf);
                            Rectangle textRect;
                            if (hasSubLine) {
                                sft.FormatFlags = StringFormatFlags.NoWrap;
                                textRect = new Rectangle(imageRect.Right + padding, imageRect.Top + vOffset, textWidth, lineHeight + 2);
                            }
                            else {
                                textRect = new Rectangle(imageRect.Right + padding, imageRect.Top, textWidth, item.Rect.Height - 2);
                            }
                            g.DrawString(item.Text, boldFont, textBrush, textRect, sft);
                            sft.Dispose();
                            if (hasSubLine) {
                                textRect = new Rectangle(imageRect.Right + padding, imageRect.Top + lineHeight + 1 + vOffset, textWidth, subLineHeight + 1);
                                g.DrawString(item.SubText, font, textBrush, textRect, sf);
                            }
                        }
                    }
                }
            }
            // Empty text, where Build sized the control for it
            if (_items.Count == 0) {
                Rectangle rect = ClientRectangle;
                rect.Inflate(-Metrics.GalleryPadding, -Metrics.GalleryPadding);
                g.DrawString("(Empty)", ThemeManager.Font, ThemeColors.DisabledTextBrush, rect, sf);
            }
            sf.Dispose();
            sfHdr.Dispose();
        }

        /// <summary>
        /// Points outside the client area return null, and headers are never hit. The first item in
        /// list order whose rectangle contains the point is returned.
        /// </summary>
        private GalleryItem ItemFromPoint(int x, int y) {
            if (!ClientRectangle.Contains(x, y))
                return null;
            foreach (GalleryItem item in _items) {
                if (!item.IsHeader && item.Rect.Contains(x, y))
                    return item;
            }
            return null;
        }

        /// <summary>
        /// Follows the pointer. Over a header or an empty gap the item is null, which clears the
        /// highlight.
        /// </summary>
        protected override void OnMouseMove(MouseEventArgs e) {
            base.OnMouseMove(e);
            GalleryItem item = ItemFromPoint(e.X, e.Y);
            TrackedItem = item;
        }

        protected override void OnMouseLeave(EventArgs e) {
            base.OnMouseLeave(e);
            TrackedItem = null;
        }

        /// <summary>
        /// Only a left press on an enabled item is recorded.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e) {
            base.OnMouseDown(e);
            if (e.Button != MouseButtons.Left)
                return;
            GalleryItem item = ItemFromPoint(e.X, e.Y);
            if (item != null && item.Enabled) {
                _pressedItem = item;
                Invalidate();
            }
        }

        /// <summary>
        /// The command runs only when the release happens over the pressed item. Releasing anywhere
        /// else just clears the press.
        /// </summary>
        protected override void OnMouseUp(MouseEventArgs e) {
            base.OnMouseUp(e);
            if (_pressedItem != null) {
                if (_pressedItem == _trackedItem)
                    ExecuteItemCommand(_pressedItem);
                _pressedItem = null;
                Invalidate();
            }
        }

        /// <summary>
        /// Clears the press so that the mouse up which ends a double click finds no pressed item
        /// and runs nothing a second time.
        /// </summary>
        protected override void OnMouseDoubleClick(MouseEventArgs e) {
            _pressedItem = null;
            base.OnMouseDoubleClick(e);
        }

        /// <summary>
        /// Buttons close every popup and then raise the execute event. Groups close every popup,
        /// take the clicked entry's text as their caption and report the entry's tag. Popups open
        /// their child popup in the parent menu.
        /// </summary>
        internal void ExecuteItemCommand(GalleryItem item) {
            var popup = item.Control as CommandBarPopup;
            var button = item.Control as CommandBarButton;
            var group = item.Control as CommandBarButtonGroup;

            if (button != null) {
                var manager = PopupManager.FromControl(this);
                if (manager != null)
                    manager.CloseAllPopups(false);

                Task<bool> result = EventDispatcher.RaiseExecuteCommandAsync(button, ExecuteCommandReason.Button, _galleryPopup.Id);
            }
            else if (group != null) {
                var manager = PopupManager.FromControl(this);
                if (manager != null)
                    manager.CloseAllPopups(false);

                group.Caption = item.Text;
                EventDispatcher.RaiseCommandGroupClick(group, item.GroupTag);
            }
            else if (popup != null && _popupMenu != null) {
                _popupMenu.ShowChildPopupForGalleryItem(item);
            }
        }

        /// <summary>
        /// Moving right on a tracked popup item opens its child popup. A vertical move stays in the
        /// same column and skips headers; if nothing is found, tracking stays the same. Only a
        /// forward horizontal move past the last item clears tracking and returns false; every
        /// other case returns true.
        /// </summary>
        internal bool ChangeTrackedItem(int xDir, int yDir) {
            if (TrackedItem != null && TrackedItem.Control is CommandBarPopup && xDir == 1 && yDir == 0) {
                _popupMenu.ShowChildPopupForGalleryItem(TrackedItem);
                return true;
            }
            else if (yDir != 0) {
                int col = TrackedItem != null ? TrackedItem.Column : 0;
                // With nothing tracked, the search starts just outside the list, so the first step
                // lands on the first or the last item.
                int yStart = TrackedItem != null ? _items.IndexOf(TrackedItem) : (yDir > 0 ? -1 : _items.Count);
                do {
                    yStart += yDir;
                    if (yStart < 0)
                        return true;
                    else if (yStart >= _items.Count)
                        return true;
                } while (!IsTrackable(_items[yStart]) || _items[yStart].Column != col);
                TrackedItem = _items[yStart];
                EnsureTrackedItemVisible();
                return true;
            }
            else if (xDir != 0) {
                int xStart = TrackedItem != null ? _items.IndexOf(TrackedItem) : (xDir > 0 ? -1 : _items.Count);
                do {
                    xStart += xDir;
                    if (xStart < 0) {
                        // No previous gallery item
                        if (xDir < 0)
                            return true;
                        else {
                            TrackedItem = null;
                            return false;
                        }
                    }
                    else if (xStart >= _items.Count) {
                        // No next gallery item
                        TrackedItem = null;
                        return false;
                    }
                } while (!IsTrackable(_items[xStart]));
                TrackedItem = _items[xStart];
                EnsureTrackedItemVisible();
                return true;
            }
            return true;
        }

        /// <summary>
        /// Works only when the parent is an auto-scrolling ContainerControl. AutoScrollPosition is
        /// read back as negative and set as positive. For example, with height 200 and a scroll of
        /// 100, an item whose bottom is at 350 scrolls the view to 150.
        /// </summary>
        private void EnsureTrackedItemVisible() {
            ContainerControl container = Parent as ContainerControl;
            if (container == null || !container.AutoScroll || _trackedItem == null)
                return;

            int top = _trackedItem.Rect.Top;
            int bottom = _trackedItem.Rect.Bottom;

            if (top < -container.AutoScrollPosition.Y)
                container.AutoScrollPosition = new Point(-container.AutoScrollPosition.X, top);
            else if (bottom > container.Height - container.AutoScrollPosition.Y)
                container.AutoScrollPosition = new Point(-container.AutoScrollPosition.X, -container.Height + bottom);
        }

        /// <summary>
        /// Headers are the only items that keyboard moves skip.
        /// </summary>
        private bool IsTrackable(GalleryItem galleryItem) {
            return (!galleryItem.IsHeader);
        }

        protected override System.Windows.Forms.AccessibleObject CreateAccessibilityInstance() {
            return new GalleryControlAccessibleObject(this);
        }

    }
}
