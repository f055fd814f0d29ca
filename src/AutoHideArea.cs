/*
 * Shows a strip along one edge of a dock area, with a tab for each auto-hidden window, and slides
 * that window out on demand. AddControl wraps each window in a SlidingWindow and keeps it in a
 * list. DoLayout gives each visible entry a position and a length along the strip from its
 * measured caption, and both OnPaint and the hit test read those values. A dirty flag is set
 * whenever windows, visibility or size change, and it delays layout until the next paint or hit
 * test. Hovering over a tab highlights it, and hovering on it or pressing it expands its sliding
 * window.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using ABB.Robotics.RobotStudio.Environment;
using System.Drawing;
using ValleTia.EnvironmentAPI;

namespace ValleTia.StudioAppFramework
{
    /// <summary>
    /// Pairs an auto-hidden window with its sliding panel and holds the layout of its tab along the
    /// strip.
    /// </summary>
    internal class AutoHideWindowInfo
    {
        public Window Window;
        /// <summary>
        /// Pos and Size are pixel offsets along the strip's long axis, written by DoLayout; both
        /// are 0 while the window is hidden.
        /// </summary>
        public int Pos = 0;
        public int Size = 0;
        public SlidingWindow SlidingWindow;

        public AutoHideWindowInfo(Window wnd, SlidingWindow slidWnd)
        {
            Window = wnd;
            this.SlidingWindow = slidWnd;
        }
    }

    internal class AutoHideArea : Control
    {
        /// <summary>
        /// Tabs are laid out and painted in the order of this list.
        /// </summary>
        List<AutoHideWindowInfo> _listWindows = new List<AutoHideWindowInfo>();
        /// <summary>
        /// Set by any change that can move tabs; DoLayout clears it when it recomputes positions.
        /// </summary>
        bool _needLayout = false;
        Control _dockArea;
        /// <summary>
        /// The entry under the mouse: it is drawn highlighted and is expanded on hover or click. It
        /// is null when the cursor is off every tab.
        /// </summary>
        AutoHideWindowInfo _trackedItem;

        /// <summary>
        /// The strip starts with zero size and only gets a thickness when its first window is
        /// added.
        /// </summary>
        public AutoHideArea(DockStyle dockStyle, Control dockArea): base()
        {
            SetStyle(ControlStyles.AllPaintingInWmPaint, true);
            SetStyle(ControlStyles.UserPaint, true);
            SetStyle(ControlStyles.DoubleBuffer, true);
            SetStyle(ControlStyles.ResizeRedraw, true);

            _dockArea = dockArea;

            Dock = dockStyle;

            Width = 0;
            Height = 0;

            Name = "AutoHideArea_" + dockStyle.ToString();
        }

        /// <summary>
        /// Shows the strip only while at least one of its windows is visible. It also collapses the
        /// sliding panel of each hidden window straight away, so no panel stays open for a tab that
        /// is no longer drawn.
        /// </summary>
        public void UpdateAreaVisibility()
        {
            Visible = _listWindows.Any(ci => WindowManager.IsWindowVisible(ci.Window));
            if (Visible)
            {
                _needLayout = true;
                this.Invalidate();
            }

            foreach (AutoHideWindowInfo info in _listWindows.Where(ci => !WindowManager.IsWindowVisible(ci.Window)))
                info.SlidingWindow.CollapseNow();
        }

        /// <summary>
        /// Iterates over a copy because RemoveControl removes entries from the list being walked.
        /// </summary>
        internal void RemoveAll()
        {
            // Each window goes through RemoveControl, which disposes its sliding panel and leaves
            // the emptied strip with no size.
            foreach (AutoHideWindowInfo info in _listWindows.ToArray())
                RemoveControl(info.Window);
            _listWindows.Clear();
            _trackedItem = null;
            _needLayout = true;
        }

        public void AddControl(Window wnd, int size)
        {
            // The first window gives the empty strip its thickness across the dock edge: height
            // for a top or bottom strip, width for a left or right one.
            if (_listWindows.Count == 0)
            {
                if (Dock == DockStyle.Top || Dock == DockStyle.Bottom)
                    Height = Metrics.AutoHideAreaWidth;
                else
                    Width = Metrics.AutoHideAreaWidth;
            }

            // The sliding panel gets the window, the same dock edge, the dock area it slides over
            // and the requested size.
            SlidingWindow slidWnd = new SlidingWindow(wnd, Dock, _dockArea, size);
            AutoHideWindowInfo info = new AutoHideWindowInfo(wnd, slidWnd);

            _listWindows.Add(info);

            _needLayout = true;
            UpdateAreaVisibility();

            this.Invalidate();
        }

        public void RemoveControl(Window wnd)
        {
            AutoHideWindowInfo info = GetControlInfo(wnd);
            // The entry is removed before the visibility update, so the strip hides if this was
            // its last visible window.
            _listWindows.Remove(info);

            // With no windows left, the strip shrinks back to nothing.
            if (_listWindows.Count == 0)
            {
                Width = 0;
                Height = 0;
            }

            UpdateAreaVisibility();

            // The window's control is detached before the panel is disposed. Disposing a WinForms
            // control also disposes its child controls, so leaving it attached would destroy the
            // window's content.
            if (info.SlidingWindow.Controls.Contains(wnd.Control))
                info.SlidingWindow.Controls.Remove(wnd.Control);

            info.SlidingWindow.Dispose();

            _needLayout = true;
            this.Invalidate();
        }

        internal AutoHideWindowInfo GetControlInfo(Window wnd)
        {
            foreach (AutoHideWindowInfo info in _listWindows)
                if (info.Window == wnd)
                    return info;

            return null;
        }

        /// <summary>
        /// Hit test in client coordinates. It lays out first, so positions are current even before
        /// any paint, then compares the coordinate along the strip's axis with each visible tab.
        /// The bounds are strict, so a point on a tab's first or last pixel, or in a 4 pixel gap,
        /// matches nothing.
        /// </summary>
        internal AutoHideWindowInfo GetControlInfo(int x, int y)
        {
            if (!ClientRectangle.Contains(x, y))
                return null;

            DoLayout();

            int pos = IsVertical ? y : x;

            foreach (AutoHideWindowInfo info in _listWindows)
                if (WindowManager.IsWindowVisible(info.Window))
                    if (pos > info.Pos && pos < info.Pos + info.Size)
                        return info;
            return null;
        }

        public void ReplaceControl(Window wnd, Control oldCtl, Control newCtl)
        {
            AutoHideWindowInfo info = GetControlInfo(wnd);
            info.SlidingWindow.ReplaceControl(oldCtl, newCtl);
        }

        /// <summary>
        /// Each visible tab gets its caption's measured length plus 6 pixels, starting at 2, with 4
        /// pixel gaps. For captions measuring 50 and 70, the tabs get Pos 2 Size 56 and Pos 62 Size
        /// 76, which leaves pos at 142. On a strip 120 long, the 22 pixel overflow is split 11 each
        /// and the tabs are repacked from 4: Pos 4 Size 45 and Pos 53 Size 65.
        /// </summary>
        private void DoLayout()
        {
            if (!_needLayout)
                return;
            _needLayout = false;

            Graphics g = this.CreateGraphics();
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;

            int pos = 2;
            int count = 0;
            foreach (AutoHideWindowInfo info in _listWindows)
            {
                if (WindowManager.IsWindowVisible(info.Window))
                {
                    int size;
                    // Vertical strips measure the caption in vertical direction, so its height is
                    // its length along the strip; the large layout width keeps the text from
                    // wrapping.
                    if (IsVertical)
                        size = (int)g.MeasureString(info.Window.Caption, ThemeManager.Font, 9999, new StringFormat(StringFormatFlags.DirectionVertical | StringFormatFlags.NoWrap)).Height;
                    else
                        size = (int)g.MeasureString(info.Window.Caption, ThemeManager.Font, 9999, new StringFormat(StringFormatFlags.NoWrap)).Width;

                    info.Pos = pos;
                    info.Size = size + 6;

                    pos += info.Size + 4;

                    count++;
                }
                else
                {
                    info.Pos = 0;
                    info.Size = 0;
                }
            }

            int maxPixels = IsVertical ? this.Height : this.Width;

            if (pos > maxPixels)
            {
                // Integer division spreads the overflow evenly; any remainder is left unspread.
                int reduceEachBy = (pos - maxPixels) / count;

                int newPos = 4;
                foreach (AutoHideWindowInfo info in _listWindows)
                {
                    if (WindowManager.IsWindowVisible(info.Window))
                    {
                        info.Pos = newPos;
                        info.Size -= reduceEachBy;
                        newPos += info.Size + 4;
                    }
                }

            }

            g.Dispose();
        }

        /// <summary>
        /// Left and right strips run vertically, so their tabs are placed by y instead of x.
        /// </summary>
        public bool IsVertical
        {
            get { return Dock == DockStyle.Left || Dock == DockStyle.Right; }
        }

        /// <summary>
        /// Fills the whole strip with the theme's auto-hide background before the tabs are drawn
        /// over it.
        /// </summary>
        protected override void OnPaintBackground(PaintEventArgs pevent)
        {
            Graphics g = pevent.Graphics;
            g.FillRectangle(ThemeColors.AutoHideBackBrush, this.ClientRectangle);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            DoLayout();

            Graphics g = e.Graphics;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;

            foreach (AutoHideWindowInfo info in _listWindows)
            {
                if (WindowManager.IsWindowVisible(info.Window))
                {
                    Rectangle rc;
                    // Each tab spans Pos to Pos+Size along the strip and is 2 pixels thinner than
                    // the strip. Any other dock style throws.
                    switch (Dock)
                    {
                        case DockStyle.Top:
                            // Tabs hug the strip's outer edge, leaving a 2 pixel margin on the side
                            // that adjoins the content.
                            rc = new Rectangle(info.Pos, 0, info.Size, Metrics.AutoHideAreaWidth - 2);
                            break;
                        case DockStyle.Bottom:
                            rc = new Rectangle(info.Pos, 2, info.Size, Metrics.AutoHideAreaWidth - 2);
                            break;
                        case DockStyle.Left:
                            rc = new Rectangle(0, info.Pos, Metrics.AutoHideAreaWidth - 2, info.Size);
                            break;
                        case DockStyle.Right:
                            rc = new Rectangle(2, info.Pos, Metrics.AutoHideAreaWidth - 2, info.Size);
                            break;
                        default:
                            throw new Exception();
                    }

                    // The hovered tab uses the highlight style; the other tabs get the inactive
                    // gradient fill and a border.
                    if (info == _trackedItem)
                        Draw.DrawControlHighlight(g, rc, true, false, false, false);
                    else
                    {
                        g.FillRectangle(Draw.GetGradientBrush(rc, ThemeColors.TabInactiveBlend, !IsVertical, ThemeColors.TabBlendPositions), rc);
                        g.DrawRectangle(ThemeColors.BorderPen, rc);
                    }

                    // Captions are centred in the tab, drawn vertically on side strips, and cut
                    // with an ellipsis when a compressed tab is shorter than its text.
                    StringFormat sf = new StringFormat(StringFormatFlags.NoWrap | (this.IsVertical ? StringFormatFlags.DirectionVertical : 0));
                    sf.LineAlignment = StringAlignment.Center;
                    sf.Alignment = StringAlignment.Center;
                    sf.Trimming = StringTrimming.EllipsisCharacter;

                    g.DrawString(info.Window.Caption, ThemeManager.Font, ThemeColors.TextBrush, rc, sf);
                }
            }
        }

        /// <summary>
        /// Tab compression depends on the strip's length, so a resize forces a fresh layout before
        /// the repaint.
        /// </summary>
        protected override void OnResize(EventArgs e)
        {
            _needLayout = true;
            base.OnResize(e);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);

            // Repaints only when the hovered tab changes, so moving within one tab causes no
            // redraw.
            AutoHideWindowInfo info = GetControlInfo(e.X, e.Y);
            if (info != _trackedItem)
            {
                _trackedItem = info;
                this.Invalidate();
            }
        }

        /// <summary>
        /// Leaving the strip clears the highlight.
        /// </summary>
        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);

            if (_trackedItem != null)
            {
                _trackedItem = null;
                this.Invalidate();
            }
        }

        /// <summary>
        /// Expands the tab that OnMouseMove last tracked under the cursor.
        /// </summary>
        protected override void OnMouseHover(EventArgs e)
        {
            base.OnMouseHover(e);

            if (_trackedItem != null)
            {
                _trackedItem.SlidingWindow.Expand();
            }
        }

        /// <summary>
        /// A press expands the tracked tab just as hovering does.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);

            if (_trackedItem != null)
            {
                _trackedItem.SlidingWindow.Expand();
            }
        }
    }
}
