/*
 * Shows a borderless pop-up tip, either for a command bar control or, in simple form, as one line
 * of text. The control constructor asks the event dispatcher for the current caption, enabled
 * state, help text and any disabled reason. AdjustSize then sizes the form with the same
 * measurements OnPaint draws with: the bold title and shortcut, the help text beside an optional
 * image, and a lower area for the disabled reason and an F1 hint. ShowNoActivate shows the tip and
 * starts a 20 second timer that fades it out in eight steps and then closes it.
 */
using System;
using System.Windows.Forms;
using ABB.Robotics.RobotStudio.Environment;
using System.Drawing;
using ValleTia.EnvironmentAPI;
using System.Drawing.Drawing2D;

namespace ValleTia.StudioAppFramework
{
    internal class ScreenTip : Form
    {
        /// <summary>
        /// Null for a simple tip. Image, help ids and shortcuts are read from it only on the
        /// non-simple path.
        /// </summary>
        CommandBarControl _control;
        string _caption;
        string _text;
        string _disabledReason;
        /// <summary>
        /// The y position of the separator above the lower area, set by AdjustSize and read by
        /// OnPaint.
        /// </summary>
        int _bottomAreaPos;
        int _boldTextLineHeight;
        bool _simple;
        Timer _closeTimer;

        /// <summary>
        /// The tip most recently shown with ShowNoActivate. OnClosed clears it only if it still
        /// points at the closing tip, so a newer tip stays recorded.
        /// </summary>
        static ScreenTip _activeToolTip;

        public ScreenTip(CommandBarControl ctl)
        {
            // The width depends on whether an image column is needed; AdjustSize replaces the
            // height of 50.
            Init(ctl.ScreenTipImage != null ? Metrics.ScreenTipWidthImage : Metrics.ScreenTipWidthNoImage, 50);
            _control = ctl;

            bool enable = true;
            bool visible = true;

            // Buttons take their caption from update-UI handlers. When none supplies one, _caption
            // stays null and the control's own caption is used.
            if (ctl is CommandBarButton)
                EventDispatcher.RaiseUpdateUI((CommandBarButton)ctl, out enable, out visible, out _caption, out visible);

            if (_caption == null)
                _caption = ctl.Caption;

            // Strips ampersands and ellipses, so "Save &As..." becomes "Save As".
            _caption = _caption.Replace("&", "").Replace("...", "");
            if (string.IsNullOrEmpty(_caption))
                _caption = ctl.Caption; // If caption is just an ampersand

            _text = ctl.HelpText;

            // A popup's enabled state comes from the command bar manager rather than from the
            // update-UI event.
            if (ctl is CommandBarPopup)
                enable = CommandBarManager.IsPopupEnabled((CommandBarPopup)ctl);

            // Handlers may replace the help text and set a disabled reason; a non-empty reason
            // adds the lower area.
            EventDispatcher.RaiseTrackCommandBarControl(ctl, null, ctl.Tag, enable, ref _text, ref _disabledReason);

            AdjustSize();
        }

        void Init(int width, int height)
        {
            SetStyle(ControlStyles.AllPaintingInWmPaint, true);
            SetStyle(ControlStyles.UserPaint, true);
            SetStyle(ControlStyles.OptimizedDoubleBuffer, true);

            this.SuspendLayout();

            // The form stays hidden and parked off-screen until the caller sets Location and
            // ShowNoActivate shows it.
            Visible = false;

            this.StartPosition = FormStartPosition.Manual;
            this.ShowInTaskbar = false;
            this.FormBorderStyle = FormBorderStyle.None;
            this.Size = new Size(width, height);
            this.Location = new Point(-1000, -1000);

            this.ResumeLayout(false);
        }

        /// <summary>
        /// Simple tip sized to one line of caption plus padding; it has no control, so it has no
        /// image and no help.
        /// </summary>
        public ScreenTip(string caption)
        {
            int width;
            // The caption is measured before Init, so the form's width is the text width plus 8
            // scaled pixels of padding.
            Graphics graphics = this.CreateGraphics();
            width = (int)graphics.MeasureString(caption, ThemeManager.Font, 9999, StringFormat.GenericDefault).Width;
            graphics.Dispose();

            Init(width + Metrics.AdjustForDpi(8), Metrics.AdjustForDpi(21));
            _simple = true;
            _caption = caption;
        }

        internal static ScreenTip ActiveToolTip
        {
            get { return _activeToolTip; }
        }

        /// <summary>
        /// F1 help is offered only for control tips. It uses the control's HelpId, falling back to
        /// its Id when that is null.
        /// </summary>
        internal bool CanHandleF1()
        {
            return _control != null && StudioAppFrameworkHost.RaiseCanShowHelp(_control.HelpId ?? _control.Id);
        }

        internal bool HandleF1()
        {
            StudioAppFrameworkHost.RaiseShowHelp(_control.HelpId ?? _control.Id);
            return true;
        }

        /// <summary>
        /// Sizes the form so everything OnPaint draws fits. The height is the bold title line, an
        /// 18 scaled pixel gap, the body (the taller of help text and image), 10 pixels, and the
        /// lower area. The lower area starts 5 pixels below the body with a 6 scaled pixel
        /// separator band. Each of its strings adds its measured height plus 1, as DrawString
        /// advances, and 4 more scaled pixels separate the disabled reason from the F1 hint.
        /// </summary>
        void AdjustSize()
        {
            Graphics g = this.CreateGraphics();

            _boldTextLineHeight = (int)ThemeManager.BoldFont.GetHeight(g) + 1;

            SizeF size = g.MeasureString(_text, ThemeManager.Font, Metrics.ScreenTipTextWidth, _sf);
            int textHeight = (int)size.Height;
            if ((_control.ScreenTipImage != null) && (_control.ScreenTipImage.Height > textHeight))
                textHeight = _control.ScreenTipImage.Height;

            bool needDisabledReason = !string.IsNullOrEmpty(_disabledReason);

            bool needF1Hint = CanHandleF1();

            int bottomAreaHeight = 0;
            if (needDisabledReason || needF1Hint)
            {
                _bottomAreaPos = _boldTextLineHeight + Metrics.AdjustForDpi(18) + textHeight + 5;
                bottomAreaHeight = Metrics.AdjustForDpi(6);
                if (needDisabledReason)
                {
                    size = g.MeasureString(Properties.Resources.CommandDisabled, ThemeManager.BoldFont, this.Width - Metrics.AdjustForDpi(32), _sf);
                    bottomAreaHeight += (int)size.Height + 1;

                    size = g.MeasureString(_disabledReason, ThemeManager.Font, this.Width - Metrics.AdjustForDpi(32), _sf);
                    bottomAreaHeight += (int)size.Height + 1;
                }
                if (needDisabledReason && needF1Hint)
                {
                    bottomAreaHeight += Metrics.AdjustForDpi(4);
                }
                if (needF1Hint)
                {
                    size = g.MeasureString(Properties.Resources.PressF1, ThemeManager.BoldFont, this.Width - Metrics.AdjustForDpi(32), _sf);
                    bottomAreaHeight += (int)size.Height + 1;
                }
            }

            string title = _caption.Replace("&", "").Replace("...", "");
            if (_control is CommandBarButton && ((CommandBarButton)_control).KeyboardShortcuts != null
                && ((CommandBarButton)_control).KeyboardShortcuts.Length != 0)
            {
                // The first shortcut is turned into text by the Keys type converter, in a form
                // such as "Ctrl+S".
                string keyString = System.ComponentModel.TypeDescriptor.GetConverter(typeof(Keys)).ConvertToString(((CommandBarButton)_control).KeyboardShortcuts[0]);
                title += " (" + keyString + ")";
            }
            size = g.MeasureString(title, ThemeManager.BoldFont, new Point(), _sf);
            // Widens the form when the title with its shortcut is wider than the form minus 16
            // scaled pixels of margin. For example, with a width of 300 and a 16 pixel margin, a
            // 290.3 pixel title rounds up to 291, which widens the form by 7 to 307.
            int widthDiff = (Convert.ToInt32(Math.Ceiling(size.Width))) - (this.Width - Metrics.AdjustForDpi(16));
            if (widthDiff > 0)
            {
                this.Width = this.Width + widthDiff;
            }
            this.Height = _boldTextLineHeight + Metrics.AdjustForDpi(18) + textHeight + 10 + bottomAreaHeight;

            g.Dispose();
        }

        /// <summary>
        /// Shows the tip without taking focus, records it as the active tip, and starts the
        /// auto-close countdown.
        /// </summary>
        public void ShowNoActivate()
        {
            // Auto-close after 20 seconds
            _closeTimer = new Timer();
            _closeTimer.Interval = 20000;
            _closeTimer.Tick += new EventHandler(_closeTimer_Tick);

            // The NOACTIVATE and SHOWWINDOW flags show the window without activating it; NOSIZE
            // and NOMOVE leave its size and position as already set.
            Win32.SetWindowPos(Handle, new IntPtr(-1), 0, 0, 0, 0,
                Win32.SWP.NOSIZE | Win32.SWP.NOMOVE | Win32.SWP.NOACTIVATE | Win32.SWP.SHOWWINDOW);
            Visible = true;

            _activeToolTip = this;
            _closeTimer.Start();
        }

        void _closeTimer_Tick(object sender, EventArgs e)
        {
            FadeClose();
        }

        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams cp = base.CreateParams;
                // Gives windows of this class a drop shadow.
                cp.ClassStyle |= Win32.CS_DROPSHADOW;
                // CS_SAVEBITS, set alongside the drop shadow as PopupBase also does.
                cp.ClassStyle |= 0x800;
                return cp;
            }
        }

        /// <summary>
        /// Draws a vertical gradient background and a border path. It then draws either the centred
        /// caption of a simple tip or the full layout that AdjustSize measured.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);

            Graphics g = e.Graphics;

            Color topColor = Color.FromArgb(254, 254, 254);
            Color bottomColor = Color.FromArgb(201, 217, 239);
            Brush backBrush = new LinearGradientBrush(this.ClientRectangle, topColor, bottomColor, LinearGradientMode.Vertical);
            g.FillRectangle(backBrush, this.ClientRectangle);
            backBrush.Dispose();

            GraphicsPath path = Draw.GetRectPath(new Rectangle(0, 0, this.Width - 1, this.Height - 1));
            using (Pen borderPen = new Pen(Color.FromArgb(118, 118, 118)))
                g.DrawPath(borderPen, path);
            path.Dispose();

            if (_simple)
            {
                StringFormat sf2 = new StringFormat(StringFormat.GenericDefault);
                sf2.LineAlignment = StringAlignment.Center;
                sf2.Alignment = StringAlignment.Center;
                g.DrawString(_caption, ThemeManager.Font, ThemeColors.ToolTipTextBrush, this.ClientRectangle, sf2);
                sf2.Dispose();
            }
            else
            {
                string title = _caption.Replace("&", "").Replace("...", "");
                if (_control is CommandBarButton && ((CommandBarButton)_control).KeyboardShortcuts != null
                    && ((CommandBarButton)_control).KeyboardShortcuts.Length != 0)
                {
                    string keyString = System.ComponentModel.TypeDescriptor.GetConverter(typeof(Keys)).ConvertToString(((CommandBarButton)_control).KeyboardShortcuts[0]);
                    title += " (" + keyString + ")";
                }
                g.DrawString(title, ThemeManager.BoldFont, ThemeColors.ToolTipTextBrush, new RectangleF(Metrics.AdjustForDpi(8), 10, this.Width - Metrics.AdjustForDpi(16), _boldTextLineHeight), _sf);

                if (_text != null && _text != "")
                {
                    SizeF size = g.MeasureString(_text, ThemeManager.Font, Metrics.ScreenTipTextWidth, _sf);
                    // The help text is right-aligned in a column ScreenTipTextWidth wide, which
                    // leaves the left side for the image.
                    RectangleF textRect = new RectangleF(this.Width - Metrics.ScreenTipTextWidth - Metrics.AdjustForDpi(8), _boldTextLineHeight + Metrics.AdjustForDpi(18), Metrics.ScreenTipTextWidth, size.Height + 1);

                    g.DrawString(_text, ThemeManager.Font, ThemeColors.ToolTipTextBrush, textRect, _sf);
                }

                Image img = _control.ScreenTipImage;
                if (img != null)
                {
                    // Centres the image in a 100 scaled pixel column that starts 8 scaled pixels
                    // from the left. A 64 pixel image with unscaled metrics lands at 8 + 18 = 26.
                    g.DrawImage(img, Metrics.AdjustForDpi(8) + (Metrics.AdjustForDpi(100) - img.Width) / 2, _boldTextLineHeight + Metrics.AdjustForDpi(18));
                }

                // Calculate appearance of lower area
                bool needDisabledReason = !string.IsNullOrEmpty(_disabledReason);
                bool needF1Hint = CanHandleF1();

                if (needDisabledReason || needF1Hint)
                {
                    // Starts at the separator position from AdjustSize; a coloured line over a
                    // white line forms the divider.
                    int y = _bottomAreaPos;
                    using (Pen linePen = new Pen(Color.FromArgb(158, 187, 221)))
                        g.DrawLine(linePen, 5, y, this.Width - 5, y);
                    g.DrawLine(Pens.White, 5, y + 1, this.Width - 5, y + 1);

                    y += Metrics.AdjustForDpi(6);

                    if (needDisabledReason)
                    {
                        // Centres the icon vertically on the bold first line. The warning image is
                        // drawn at the help image's size, and the static constructor makes both
                        // the same size.
                        int yoffset = ((int)ThemeManager.BoldFont.GetHeight() - _helpBitmap.Height) / 2;
                        g.DrawImage(_warningBitmap, Metrics.AdjustForDpi(8), y + yoffset, _helpBitmap.Width, _helpBitmap.Height);

                        DrawString(g, Properties.Resources.CommandDisabled, ThemeManager.BoldFont, ref y);

                        DrawString(g, _disabledReason, ThemeManager.Font, ref y);
                    }

                    if (needDisabledReason && needF1Hint)
                    {
                        y += Metrics.AdjustForDpi(4);
                    }
                    if (needF1Hint)
                    {
                        int yoffset = ((int)ThemeManager.BoldFont.GetHeight() - _helpBitmap.Height) / 2;
                        g.DrawImage(_helpBitmap, Metrics.AdjustForDpi(8), y + yoffset, _helpBitmap.Width, _helpBitmap.Height);

                        DrawString(g, Properties.Resources.PressF1, ThemeManager.BoldFont, ref y);
                    }
                }
            }
        }

        /// <summary>
        /// Draws text indented 28 scaled pixels, past the icon column, wrapped to the width minus
        /// 32 scaled pixels. It then advances y by the measured height plus 1, the same step
        /// AdjustSize reserves.
        /// </summary>
        void DrawString(Graphics g, string text, Font font, ref int y)
        {
            SizeF size = g.MeasureString(text, font, this.Width - Metrics.AdjustForDpi(32), _sf);
            RectangleF rc = new RectangleF(Metrics.AdjustForDpi(28), y, this.Width - Metrics.AdjustForDpi(32), size.Height + 1);
            g.DrawString(text, font, ThemeColors.ToolTipTextBrush, rc, _sf);

            y += (int)size.Height + 1;
        }

        /// <summary>
        /// Clips the form to a rectangle with rounded corners. The region's right and bottom edges
        /// are exclusive, which is why each gets an extra pixel.
        /// </summary>
        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);

            IntPtr hRegion = Win32.CreateRoundRectRgn(0, 0, this.Width + 1, this.Height + 1, 5, 5);
            Win32.SetWindowRgn(Handle, hRegion, 1);
        }

        /// <summary>
        /// Stops the auto-close timer and clears the active-tip record if it points at this tip.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            _closeTimer.Stop();

            if (_activeToolTip == this)
                _activeToolTip = null;

            base.OnClosed(e);
        }

        /// <summary>
        /// Fades the tip out over eight ticks of 15 milliseconds instead of closing it at once. The
        /// countdown is stopped first so it cannot start a second fade.
        /// </summary>
        public void FadeClose()
        {
            _closeTimer.Stop();

            Timer timer = new Timer();
            timer.Interval = 15;
            timer.Tag = 0;
            timer.Tick += new EventHandler(fadeTimer_Tick);
            timer.Start();
        }

        void fadeTimer_Tick(object sender, EventArgs e)
        {
            Timer timer = (Timer)sender;

            // The timer's Tag counts ticks. Opacity steps from 7/8 after the first tick down to 0
            // on the eighth, when the timer is disposed and the form closes.
            int count = (int)timer.Tag;
            count++;
            timer.Tag = count;

            Opacity = (8 - count) / 8.0;
            if (count == 8)
            {
                timer.Stop();
                timer.Dispose();
                Close();
            }
        }

        /// <summary>
        /// Sets up what all tips share: one StringFormat for measuring and drawing, so sizes match,
        /// and the help and warning images scaled to the small image size.
        /// </summary>
        static ScreenTip()
        {
            _sf = new StringFormat(StringFormat.GenericDefault);
            _sf.LineAlignment = StringAlignment.Near;

            Size size = new Size(Metrics.SmallImageSize, Metrics.SmallImageSize);
            _helpBitmap = new Bitmap(Images.Help, size);
            _warningBitmap = new Bitmap(Images.Warning, size);
        }

        static StringFormat _sf;
        static Bitmap _helpBitmap;
        static Bitmap _warningBitmap;
    }
}
