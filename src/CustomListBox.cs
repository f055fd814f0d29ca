/*
 * Lays out a vertical list of header and ordinary items, paints them itself, and turns mouse and
 * keyboard input into hover, press and selection states. Build gives every item a Rect in content
 * coordinates and sets the scroll height. OnPaint and ItemFromPoint run Build when _needBuild is
 * set, and OnKeyDown runs it on every key. Three references (tracked, pressed and selected) decide
 * which highlight each item gets, and each change to them invalidates the control. Headers are
 * skipped by hit-testing and keyboard stepping, so the mouse and keys never track, press or select
 * them.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.Drawing.Drawing2D;
using System.Windows.Forms.Layout;

namespace ValleTia.StudioAppFramework
{
    /// <summary>
    /// A list box with header style separators.
    /// </summary>
    public class CustomListBox : ScrollableControl
    {
        public CustomListBox()
        {
            // UserPaint, AllPaintingInWmPaint and OptimizedDoubleBuffer make OnPaint the single,
            // flicker-free drawing path; Selectable and TabStop let the control take focus for
            // arrow keys.
            SetStyle(ControlStyles.UserPaint, true);
            SetStyle(ControlStyles.ResizeRedraw, true);
            SetStyle(ControlStyles.AllPaintingInWmPaint, true);
            SetStyle(ControlStyles.OptimizedDoubleBuffer, true);
            SetStyle(ControlStyles.Selectable, true);

            BackColor = Color.White;
            AutoScroll = true;
            Enabled = true;
            TabStop = true;
        }

        /// <summary>
        /// Tracked follows the mouse or arrow keys, pressed holds the item under a mouse-down until
        /// mouse-up, and selected is the committed choice.
        /// </summary>
        private CustomListBoxItem _trackedItem;
        private CustomListBoxItem _pressedItem;
        private CustomListBoxItem _selectedItem;
        /// <summary>
        /// Lets OnMouseMove drop repeated events at an unchanged point.
        /// </summary>
        private Point _lastMouseMovePoint;

        private List<CustomListBoxItem> _items = new List<CustomListBoxItem>();

        public List<CustomListBoxItem> Items
        {
            get
            {
                // Returns the live list, so callers add items directly; once the first layout has
                // run, those changes take effect only when Build runs again, for example on a key
                // press.
                return _items;
            }
        }


        /// <summary>
        /// Gets or sets the currently selected item.
        /// </summary>
        public CustomListBoxItem SelectedItem
        {
            get
            {
                return _selectedItem;
            }
            set
            {
                // Acts only on a real change, so assigning the current item raises no event;
                // EnsureItemVisible reads item.Rect, so it relies on Build having run.
                if (_selectedItem != value)
                {
                    _selectedItem = value;
                    if (_selectedItem != null)
                    {
                        EnsureItemVisible(_selectedItem);
                    }

                    Invalidate();
                    if (SelectedItemChanged != null)
                    {
                        SelectedItemChanged(this, EventArgs.Empty);
                    }
                }
            }
        }

        /// <summary>
        /// Raised when the selected item is changed.
        /// </summary>
        public event EventHandler SelectedItemChanged;

        /// <summary>
        /// Raised when a list item is double-clicked.
        /// </summary>
        public event EventHandler ItemDoubleClick;

        /// <summary>
        /// Cleared by Build; nothing here sets it again.
        /// </summary>
        private bool _needBuild = true;

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);

            // Rebuild internal representation if needed.
            if (_needBuild)
            {
                Build();
            }

            Graphics g = e.Graphics;

            g.SmoothingMode = SmoothingMode.AntiAlias;
            // AutoScrollPosition is zero or negative, so translating lets every Rect be drawn in
            // content coordinates; scrolled 50 px down, an item at Y=60 lands at client Y=10.
            g.TranslateTransform(AutoScrollPosition.X, AutoScrollPosition.Y);

            g.FillRectangle(SystemBrushes.Window, ClientRectangle);

            StringFormat format = new StringFormat(StringFormatFlags.NoWrap);
            format.LineAlignment = StringAlignment.Center;
            format.Alignment = StringAlignment.Near;
            format.Trimming = StringTrimming.EllipsisPath;

            foreach (CustomListBoxItem item in _items)
            {
                if (item is CustomListBoxHeaderItem)
                {
                    CustomListBoxHeaderItem hdrItem = (CustomListBoxHeaderItem)item;

                    Rectangle itemRect = item.Rect;

                    // Draw text in header
                    itemRect.X += 2;
                    // Header text is inset 2 px and shortened 8 px, and by the scrollbar width
                    // while one shows, so the caption stays clear of it.
                    itemRect.Width -= 8;

                    if (VScroll)
                    {
                        itemRect.Width -= SystemInformation.VerticalScrollBarWidth;
                    }

                    // Build sets ShowEmptyText and adds 40 px to a header with no items after it;
                    // with a header at Y=5 and height 60, the empty text band spans Y=29 to 61,
                    // then the rect is cut back to the top 20 px for the separator and caption.
                    if (hdrItem.ShowEmptyText)
                    {
                        // Draw empty section text.
                        itemRect.Y = item.Rect.Bottom - (40 - 4);
                        itemRect.Height = 32;
                        g.DrawString(hdrItem.EmptyText, ThemeManager.Font, ThemeColors.DisabledTextBrush, itemRect, format);

                        itemRect.Y = item.Rect.Top;
                        itemRect.Height = item.Rect.Height - 40;
                    }

                    // Draw separator line at bottom of item.
                    using (Pen pen = new Pen(Color.FromArgb(60, ThemeColors.TextColor)))
                        g.DrawLine(pen, itemRect.X, itemRect.Bottom - 2, itemRect.Right, itemRect.Bottom - 2);

                    // Draw item text.
                    itemRect.Y++;
                    g.DrawString(item.Caption, ThemeManager.BoldFont, ThemeColors.TextBrush, itemRect, format);
                }
                else
                {
                    // Only items in one of the three states get a highlight; the selected look is
                    // suppressed while any item is pressed, so a press never shows beside the old
                    // selection.
                    if (item == _selectedItem || item == _trackedItem || item == _pressedItem)
                    {
                        Rectangle itemRect = item.Rect;
                        if (VScroll)
                        {
                            itemRect.Width -= SystemInformation.VerticalScrollBarWidth;
                        }

                        bool selected = item == _selectedItem && _pressedItem == null;
                        Draw.DrawControlHighlight(g, itemRect, item == _trackedItem, selected, item == _pressedItem, false);
                    }

                    int textXOffset = 0;

                    // Draw image, if available.
                    if (item.Image != null)
                    {
                        // The image sits 1 px in from the left and vertically centred, and the
                        // text shifts right by its width plus a 5 px gap.
                        textXOffset = item.Image.Width + 5;
                        Rectangle imgRect = new Rectangle(item.Rect.X + 1, item.Rect.Y + ((item.Rect.Height - item.Image.Height) / 2), item.Image.Width, item.Image.Height);
                        g.DrawImage(item.Image, imgRect);
                    }

                    // Draw text
                    Rectangle textRect = item.Rect;
                    textRect.X += textXOffset;
                    textRect.Width -= textXOffset;
                    textRect.Y++;

                    if (item.Text == null)
                    {
                        g.DrawString(item.Caption, ThemeManager.Font, ThemeColors.TextBrush, textRect, format);
                    }
                    else
                    {
                        // With secondary Text the rect is split in half: caption above, Text below
                        // in the disabled colour, so a 32 px item gets two 16 px lines.
                        textRect.Height /= 2;
                        g.DrawString(item.Caption, ThemeManager.Font, ThemeColors.TextBrush, textRect, format);
                        textRect.Y += textRect.Height;
                        g.DrawString(item.Text, ThemeManager.Font, ThemeColors.DisabledTextBrush, textRect, format);
                    }
                }
            }

            format.Dispose();
        }

        /// <summary>
        /// Stacks items top-down from y=2 with a 2 px gap after each and 3 px extra above headers;
        /// if nothing is selected, the first ordinary item is selected here, which raises
        /// SelectedItemChanged during layout or painting.
        /// </summary>
        public void Build()
        {
            _needBuild = false;

            CustomListBoxHeaderItem prevHeader = null;

            int textHeight = ThemeManager.Font.Height;

            int y = 2;
            foreach (CustomListBoxItem item in _items)
            {
                if (item is CustomListBoxHeaderItem)
                {
                    // A header directly after another means the earlier section is empty, so that
                    // header grows 40 px and everything below moves down.
                    if (prevHeader != null)
                    {
                        // Allow space for empty section text.
                        Rectangle prevHdrRect = prevHeader.Rect;
                        prevHdrRect.Height += 40;
                        prevHeader.Rect = prevHdrRect;
                        y += 40;

                        prevHeader.ShowEmptyText = true;
                    }

                    y += 3;
                    // Widths use Width, not the client width, which is why OnPaint subtracts the
                    // scrollbar width.
                    item.Rect = new Rectangle(1, y, Width - 2, Metrics.MenuItemHeight);
                }
                else
                {
                    if (_selectedItem == null)
                    {
                        SelectedItem = item;
                    }

                    int imgHeight = item.Image != null ? item.Image.Height : 0;

                    int textsHeight = textHeight;
                    // Caption line plus either a second line and 2 px or 6 px of padding, unless
                    // the image is taller; with font height 15 that gives 21, or 32 with Text, or
                    // 48 for a 48 px image.
                    textsHeight += item.Text != null ? textHeight + 2 : 6;

                    item.Rect = new Rectangle(2, y, Width - 5, Math.Max(imgHeight, textsHeight));
                }

                // A 21 px item starting at y=2 moves y to 25.
                y += item.Rect.Height + 2;

                prevHeader = item as CustomListBoxHeaderItem;
            }

            // Allow space for empty section text at end.
            if (prevHeader != null)
            {
                Rectangle prevHdrRect = prevHeader.Rect;
                prevHdrRect.Height += 40;
                prevHeader.Rect = prevHdrRect;

                prevHeader.ShowEmptyText = true;
            }

            // Width 1 means only vertical scrolling; the height is the full stacked content.
            AutoScrollMinSize = new Size(1, y);
        }


        /// <summary>
        /// Repaints only when hover actually moves to another item.
        /// </summary>
        private void SetTrackedItem(CustomListBoxItem item)
        {
            if (item != _trackedItem)
            {
                _trackedItem = item;
                Invalidate();
            }
        }

        /// <summary>
        /// Gets the menu item at the specified position.
        /// </summary>
        private CustomListBoxItem ItemFromPoint(int x, int y)
        {
            if (_needBuild)
            {
                Build();
            }
            // Converts client y to content y by undoing the negative scroll offset; x is used
            // unchanged.
            y -= AutoScrollPosition.Y;

            foreach (CustomListBoxItem item in _items)
            {
                // First match in list order wins, and headers never match.
                if (item.Rect.Contains(x, y) && !(item is CustomListBoxHeaderItem))
                {
                    return item;
                }
            }
            return null;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);

            // Work around bugs in Microsoft's framework
            Point last = new Point(e.X, e.Y);
            // Ignores repeated move events at the same point, so an item tracked by the keyboard
            // is not replaced until the mouse truly moves.
            if (_lastMouseMovePoint == last) return;
            _lastMouseMovePoint = last;

            CustomListBoxItem item = ItemFromPoint(e.X, e.Y);
            SetTrackedItem(item);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);

            // Takes focus so later arrow keys reach OnKeyDown.
            Focus();

            CustomListBoxItem item = ItemFromPoint(e.X, e.Y);

            if (item != _pressedItem)
            {
                // Null when the press is on empty space or a header.
                _pressedItem = item;
                Invalidate();
            }
        }

        protected override void OnMouseDoubleClick(MouseEventArgs e)
        {
            base.OnMouseDoubleClick(e);

            CustomListBoxItem item = ItemFromPoint(e.X, e.Y);
            // Selects directly, even null, and Refresh paints the pressed state synchronously
            // before ItemDoubleClick runs; the event fires even when no item was hit.
            SelectedItem = item;

            if (item != _pressedItem)
            {
                _pressedItem = item;
                Refresh();
            }

            if (ItemDoubleClick != null)
            {
                ItemDoubleClick(this, EventArgs.Empty);
            }
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            SetTrackedItem(null);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);

            CustomListBoxItem item = ItemFromPoint(e.X, e.Y);

            // Selection is committed only when the release lands on the pressed item, so dragging
            // off cancels; the pressed state is always cleared.
            if (_pressedItem != null)
            {
                if (item == _pressedItem)
                {
                    SelectedItem = item;
                }

                _pressedItem = null;
                Invalidate();
            }
        }

        protected override bool IsInputKey(Keys keyData)
        {
            // Without this, Up and Down would be used for focus navigation and never reach
            // OnKeyDown.
            if (keyData == Keys.Up || keyData == Keys.Down)
            {
                return true;
            }
            else
            {
                return base.IsInputKey(keyData);
            }
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            // Relays out first so Rects match the current items and width before stepping or
            // scrolling.
            Build();

            if (e.KeyCode == Keys.Down)
            {
                OffsetTrackedItem(1);
                return;
            }
            else if (e.KeyCode == Keys.Up)
            {
                OffsetTrackedItem(-1);
                return;
            }
            else if (e.KeyCode == Keys.Space || e.KeyCode == Keys.Return)
            {
                if (_trackedItem != null)
                {
                    SelectedItem = _trackedItem;
                }
            }
        }

        private void OffsetTrackedItem(int dir)
        {
            int idx = _items.IndexOf(_trackedItem);
            if (idx == -1)
            {
                // With no tracked item, or one no longer in the list, start just outside the list
                // so Down reaches the first item and Up the last.
                idx = dir > 0 ? -1 : _items.Count;
            }

            // Skips headers and leaves tracking unchanged past either end; in [H, A, H, B] with A
            // tracked, Down passes index 2 and tracks B.
            do
            {
                idx += dir;
                if (idx < 0)
                {
                    return;
                }
                if (idx >= _items.Count)
                {
                    return;
                }
            } while (_items[idx] is CustomListBoxHeaderItem);

            SetTrackedItem(_items[idx]);
            EnsureItemVisible(_trackedItem);
        }


        /// <summary>
        /// Scrolls the specified item into view.
        /// </summary>
        private void EnsureItemVisible(CustomListBoxItem item)
        {
            // Content coordinates: the visible band runs from -AutoScrollPosition.Y down for
            // Height pixels.
            int top = item.Rect.Top;
            int bottom = item.Rect.Bottom;

            if (top < -AutoScrollPosition.Y)
            {
                // Scroll up
                AutoScrollPosition = new Point(-AutoScrollPosition.X, top);
                AdjustFormScrollbars(true);
            }
            else if (bottom > Height - AutoScrollPosition.Y)
            {
                // Scroll down
                AutoScrollPosition = new Point(-AutoScrollPosition.X, -Height + bottom);
                AdjustFormScrollbars(true);
            }
        }
    }
}
