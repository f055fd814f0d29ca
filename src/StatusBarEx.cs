/*
 * Draws a status bar that lays out panes from two sources: the global status bar, and then the
 * active document window. The panes are packed against the right edge, and the global status text
 * fills the space to their left. Layout is deferred: NeedLayout sets a flag and invalidates, and
 * DoLayout does the work when called from OnPaint or from the resize, ribbon-tab and
 * document-window handlers. DoLayout rebuilds the pane list, measures widths right to left, then
 * assigns positions left to right and hosts each pane's control as a child control. Mouse clicks
 * are mapped back to panes through the stored positions.
 */
using ABB.Robotics.RobotStudio.Environment;
using ValleTia.EnvironmentAPI;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace ValleTia.StudioAppFramework
{
    internal class StatusBarEx : StatusBar
    {
        /// <summary>
        /// Visible panes in display order, global panes first and then document-window panes.
        /// DoLayout fills in Pos and Width, and painting and hit testing read them.
        /// </summary>
        private List<StatusBarPaneInfo> _panes = new List<StatusBarPaneInfo>();
        private bool _showGripper;
        /// <summary>
        /// Set by NeedLayout and ctl_Resize and cleared by DoLayout. While it is false, DoLayout
        /// returns at once, so repeated paints do not re-measure anything.
        /// </summary>
        private bool _needLayout = false;

        public StatusBarEx()
        {
          // Opaque, together with the empty OnPaintBackground, leaves all background drawing to
          // OnPaint, which fills the clip rectangle itself.
          this.SetStyle(
           ControlStyles.AllPaintingInWmPaint |
           ControlStyles.UserPaint |
           ControlStyles.DoubleBuffer |
           ControlStyles.Opaque |
           ControlStyles.ResizeRedraw |
           ControlStyles.SupportsTransparentBackColor,
           true);

            BackColor = Color.Transparent;
            Height = Metrics.StatusBarHeight;
            _showGripper = false;
            Name = "StatusBar";

            // The two static events are unsubscribed in Dispose. Resize is this control's own
            // event and needs no unsubscribing.
            UIEnvironment.ActiveRibbonTabChanged += new EventHandler(UIEnvironment_ActiveRibbonTabChanged);
            DocumentWindow.ActiveDocumentWindowChanged += new EventHandler(DocumentWindow_ActiveDocumentWindowChanged);
            Resize += new EventHandler(StatusBarEx_Resize);
        }

        void StatusBarEx_Resize(object sender, EventArgs e)
        {
            NeedLayout();
            DoLayout();
        }

        void DocumentWindow_ActiveDocumentWindowChanged(object sender, EventArgs e)
        {
            NeedLayout();
            DoLayout();
        }

        void UIEnvironment_ActiveRibbonTabChanged(object sender, EventArgs e)
        {
            NeedLayout();
            DoLayout();
        }

        /// <summary>
        /// Static events hold a reference to this control, so without these removals a disposed bar
        /// would keep receiving layout calls.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                UIEnvironment.ActiveRibbonTabChanged -= new EventHandler(UIEnvironment_ActiveRibbonTabChanged);
                DocumentWindow.ActiveDocumentWindowChanged -= new EventHandler(DocumentWindow_ActiveDocumentWindowChanged);
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Only a real change marks the layout dirty. The gripper reserves 20 pixels at the right
        /// edge in DoLayout.
        /// </summary>
        public void ShowGripper(bool bShow)
        {
            if (bShow != _showGripper)
            {
                _showGripper = bShow;
                NeedLayout();
            }
        }

        /// <summary>
        /// Repaints only the strip of one pane, without a relayout. It does nothing if the pane is
        /// not in the current layout.
        /// </summary>
        public void NeedLayout(StatusBarPane pane)
        {
            var panePos = _panes.FirstOrDefault(p => p.Pane == pane);
            if (panePos != null)
                Invalidate(new Rectangle(panePos.Pos, 0, panePos.Width, Height));
        }

        public void NeedLayout()
        {
            _needLayout = true;
            Invalidate();
        }

        /// <summary>
        /// Returns early when there is no window manager or no layout is pending. The flag is
        /// cleared before the disposal check, so a disposed bar never retries.
        /// </summary>
        public void DoLayout()
        {
            if (ValleTia.EnvironmentAPI.Setup.WindowManager == null)
                return;

            if (!_needLayout)
                return;

            _needLayout = false;

            if (IsDisposed)
            {
                return;
            }

            // Old infos are kept so that a pane still shown reuses its info object, including the
            // width it had last time.
            var oldPanes = _panes.ToList();
            _panes.Clear();

            // Starts from every current child control. Controls still in use are struck off during
            // the forward pass, and whatever remains is detached at the end.
            List<Control> oldControls = new List<Control>();
            foreach (Control ctl in Controls)
                oldControls.Add(ctl);

            foreach (StatusBarPane pane in UIEnvironment.StatusBar.Panes)
            {
                if (IsPaneVisible(pane))
                    _panes.Add(oldPanes.FirstOrDefault(p => p.Pane == pane) ?? new StatusBarPaneInfo(pane));
            }

            if (DocumentWindow.ActiveDocumentWindow != null)
            {
                foreach (StatusBarPane pane in DocumentWindow.ActiveDocumentWindow.StatusBarPanes)
                {
                    if (IsPaneVisible(pane))
                        _panes.Add(oldPanes.FirstOrDefault(p => p.Pane == pane) ?? new StatusBarPaneInfo(pane));
                }
            }

            // Start at the right edge, less the gripper. For example, with Width 800, the gripper
            // shown and panes of 100 and 60, cur becomes 780 − 160 = 620. The panes then sit at
            // 620 and 720 and end at 780.
            int cur = Width - (_showGripper ? 20 : 0);

            // Iterate backwards to figure out the total width we need
            using (Graphics g = CreateGraphics())
            {
                // The right-to-left pass computes each width and subtracts it from cur. Afterwards
                // cur is the left edge of the first pane, which can be negative if the panes are
                // wider than the bar.
                for (int i = _panes.Count - 1; i >= 0; i--)
                {
                    var info = _panes[i];
                    var pane = info.Pane;

                    if (pane.AutoSize)
                    {
                        int width;

                        if (pane.Control != null)
                            width = pane.Control.Width + pane.ControlOffset.X + (info.Pane.ShowBorder ? 5 * 2 : 3 * 2);
                        else
                        {
                            // Null text is measured as empty, and the measured width is truncated
                            // to an int.
                            var textWidth = (int)g.MeasureString(pane.Text ?? "", ThemeManager.Font).Width;
                            width = textWidth + (info.Pane.ShowBorder ? 5 * 2 : 3 * 2);
                        }

                        // MatchChildControl follows the measured width both ways, while other
                        // modes only grow. For example, a pane at 80 whose text now measures 50
                        // stays at 80.
                        if (pane.AutoSizeMode == StatusBarPaneAutoSizeMode.MatchChildControl)
                        {
                            info.Width = width;
                        }
                        else if (width > info.Width)
                        {
                            info.Width = width;
                        }
                    }
                    else
                    {
                        info.Width = pane.Width;
                    }

                    cur -= info.Width;
                }
            }

            // Iterate forwards and set position info and add/remove child controls
            foreach (var info in _panes)
            {
                // The forward pass starts from the left edge found above and advances by each
                // width.
                info.Pos = cur;

                var ctl = info.Pane.Control;
                if (ctl != null)
                {
                    oldControls.Remove(ctl);

                    // Dock and Anchor are cleared so the container's own layout does not override
                    // the bounds set here.
                    ctl.Dock = DockStyle.None;
                    ctl.Anchor = AnchorStyles.None;
                    // Insets the control inside the pane. With a border it is 5 pixels left and 3
                    // top, and loses 10 in width and 5 in height; without one it is 3 and 2,
                    // losing 6 and 3. ControlOffset is added to the left and top.
                    ctl.Bounds = new Rectangle(
                        cur + info.Pane.ControlOffset.X + (info.Pane.ShowBorder ? 5 : 3),
                        info.Pane.ControlOffset.Y + (info.Pane.ShowBorder ? 3 : 2),
                        info.Width - info.Pane.ControlOffset.X - (info.Pane.ShowBorder ? 5 * 2 : 3 * 2),
                        Height - info.Pane.ControlOffset.Y - (info.Pane.ShowBorder ? 5 : 3));

                    // The Resize handler is attached only when the control is first added, which
                    // avoids duplicate subscriptions.
                    if (!Controls.Contains(ctl))
                    {
                        ctl.Resize += new EventHandler(ctl_Resize);
                        Controls.Add(ctl);
                    }
                }

                cur += info.Width;
            }

            // Remove old child controls
            foreach (var ctl in oldControls)
            {
                // Detaches the handler attached when the control was added, so a removed control
                // no longer marks layout.
                ctl.Resize -= new EventHandler(ctl_Resize);
                Controls.Remove(ctl);
            }
        }

        /// <summary>
        /// Only marks the layout as pending, and the next paint lays it out.
        /// </summary>
        private void ctl_Resize(object sender, EventArgs e)
        {
            _needLayout = true;
            Invalidate();
        }

        /// <summary>
        /// A pane is shown only if it is visible for the active non-contextual ribbon tab. Tab
        /// changes trigger a relayout through UIEnvironment_ActiveRibbonTabChanged.
        /// </summary>
        private bool IsPaneVisible(StatusBarPane pane)
        {
            return pane.GetTabVisibility(UIEnvironment.ActiveNonContextualRibbonTab);
        }

        /// <summary>
        /// Skips drawing at zero size. Otherwise it applies any pending layout first, so the
        /// positions used below are current.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            if (Width == 0 || Height == 0)
                return;

            DoLayout();
            
            // Draw background
            Graphics g = e.Graphics;
            Rectangle r = new Rectangle(0, 0, Width, Height);

            // The gradient spans the whole bar, but only the clip rectangle is filled, since the
            // background is not painted elsewhere.
            Brush gradientBrush = Draw.GetGradientBrush(r, ThemeColors.StatusBarBlend, new float[]{0, 1});
            
            g.FillRectangle(gradientBrush, e.ClipRectangle);
            gradientBrush.Dispose();

            // Draw text
            if (!string.IsNullOrEmpty(UIEnvironment.StatusBar.Text))
            {
                // The global text is limited to the space left of the first pane, then inset by 8
                // pixels horizontally and 2 vertically and moved down 1 pixel.
                if (_panes.Any())
                    r.Width = _panes[0].Pos;

                StringFormat sf = new StringFormat();
                sf.LineAlignment = StringAlignment.Center;
                sf.FormatFlags = StringFormatFlags.NoWrap;

                r.Inflate(-8, -2);
                r.Y++;

                g.DrawString(UIEnvironment.StatusBar.Text, ThemeManager.Font, ThemeColors.StatusBarTextBrush, r, sf);
                sf.Dispose();
            }

            // Draw panes
            foreach (var info in _panes)
            {
                // Skips panes wholly outside the clip rectangle, as happens when NeedLayout(pane)
                // invalidates a single pane.
                if (info.Pos + info.Width < e.ClipRectangle.Left)
                    continue;
                if (info.Pos > e.ClipRectangle.Right)
                    continue;

                r = new Rectangle(info.Pos, 0, info.Width, Height);
                r.Inflate(-4, -2);

                // Back colour is drawn only for panes without a hosted control. The outline sits
                // one pixel outside, in the same colour at alpha 90.
                if (info.Pane.Control == null && info.Pane.BackColor != Color.Empty)
                {
                    using (SolidBrush backBrush = new SolidBrush(info.Pane.BackColor))
                        g.FillRectangle(backBrush, r);

                    Rectangle backOutline = new Rectangle(r.X - 1, r.Y - 1, r.Width + 1, r.Height + 1);
                    using (Pen backPen = new Pen(Color.FromArgb(90, info.Pane.BackColor)))
                        g.DrawRectangle(backPen, backOutline);
                }

                if (info.Pane.ShowBorder)
                    using (Pen borderPen = new Pen(Color.FromArgb(140, ThemeColors.BorderPen.Color)))
                        g.DrawRectangle(borderPen, r);

                if (info.Pane.Control == null && info.Pane.Text != null)
                {
                    // The shared theme brush is not disposed; only a brush created here is
                    // disposed, under the same condition further down.
                    Brush textBrush = info.Pane.ForeColor != Color.Empty ? new SolidBrush(info.Pane.ForeColor) : ThemeColors.StatusBarTextBrush;
                    // Undoes the 4-pixel horizontal inset so the text uses the full pane width.
                    r.Inflate(4, 0);
                    r.Y++;

                    StringFormat sf = new StringFormat();
                    sf.Alignment =
                        (info.Pane.TextAlignment == HorizontalAlignment.Left ? StringAlignment.Near : (
                        info.Pane.TextAlignment == HorizontalAlignment.Center ? StringAlignment.Center : StringAlignment.Far));
                    sf.LineAlignment = StringAlignment.Center;

                    g.DrawString(info.Pane.Text, ThemeManager.Font, textBrush, r, sf);
                    sf.Dispose();
                    if (info.Pane.ForeColor != Color.Empty)
                        textBrush.Dispose();
                }

                // Draws a two-pixel separator at the pane's left edge: the shadow line, then the
                // light line to its right.
                g.DrawLine(ThemeColors.SeparatorShadowPen, info.Pos, 0, info.Pos, Height);
                g.DrawLine(ThemeColors.SeparatorPen, info.Pos + 1, 0, info.Pos + 1, Height);
            }

            // The light dots are drawn first, then darker dots one pixel up and to the left,
            // giving an embossed look.
            if (_showGripper)
            {
                DrawGripper(g, Width - 10, Height - 10, ControlPaint.Light(ThemeColors.StatusBarBlend[0]));
                DrawGripper(g, Width - 11, Height - 11, ControlPaint.Dark(ThemeColors.StatusBarBlend[0], 0.15f));
            }
        }

        /// <summary>
        /// Six 2×2 dots, 4 pixels apart, arranged in a triangle pointing to the lower-right corner.
        /// </summary>
        private void DrawGripper(Graphics g, int x, int y, Color color)
        {
            SolidBrush brush = new SolidBrush(color);

            DrawGripperRect(g, x + 8, y, brush);
            DrawGripperRect(g, x + 4, y + 4, brush);
            DrawGripperRect(g, x + 8, y + 4, brush);
            DrawGripperRect(g, x, y + 8, brush);
            DrawGripperRect(g, x + 4, y + 8, brush);
            DrawGripperRect(g, x + 8, y + 8, brush);
            brush.Dispose();
        }

        private void DrawGripperRect(Graphics g, int x, int y, SolidBrush brush)
        {
            g.FillRectangle(brush, x, y, 2, 2);
        }

        protected override void OnPaintBackground(PaintEventArgs pevent)
        {
            // Do not paint background
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            if (e.Button == MouseButtons.Left)
            {
                var info = PaneFromPoint(e.X);
                if (info != null)
                    EventDispatcher.RaiseClick(info.Pane);
            }
        }

        protected override void OnMouseDoubleClick(MouseEventArgs e)
        {
            base.OnMouseDoubleClick(e);
            if (e.Button == MouseButtons.Left)
            {
                var info = PaneFromPoint(e.X);
                if (info != null)
                    EventDispatcher.RaiseDoubleClick(info.Pane);
            }
        }

        /// <summary>
        /// Tests only the x coordinate, with the left edge inclusive and the right edge exclusive.
        /// Returns null over the status text area or the gripper.
        /// </summary>
        private StatusBarPaneInfo PaneFromPoint(int x)
        {
            foreach (var info in _panes)
            {
                if (x >= info.Pos && x < info.Pos + info.Width)
                {
                    return info;
                }
            }

            return null;
        }
    }
}
