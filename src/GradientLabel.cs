/*
 * Label that fills its background with a vertical gradient from light grey at the top to white at
 * the bottom. It draws its text on a single line, starting at the left and centred vertically. The
 * constructor uses an 11-point font from the theme font's family when one exists, and from the
 * label's current family otherwise.
 */
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace ValleTia.StudioAppFramework {
    public class GradientLabel : Label {
        public GradientLabel() {
            // DoubleBuffered will move controls around while being dragged
            SetStyle(ControlStyles.UserPaint, true);
            SetStyle(ControlStyles.ResizeRedraw, true);
            SetStyle(ControlStyles.AllPaintingInWmPaint, true);
            SetStyle(ControlStyles.OptimizedDoubleBuffer, true);
            if(ThemeManager.Font != null) {
                this.Font = new Font(ThemeManager.Font.FontFamily, 11F);
            }
            else
                this.Font = new Font(Font.FontFamily, 11F);
        }
        
        protected override void OnPaint(PaintEventArgs e) {
            Graphics g = e.Graphics;
            Rectangle rect = this.ClientRectangle;
            var gradient = new LinearGradientBrush(rect, Color.FromArgb(220, 220, 220), Color.White, LinearGradientMode.Vertical);
            g.FillRectangle(gradient, rect);
            gradient.Dispose();
            // The text area is inset by 4 pixels at the sides and 2 at the top and bottom, then
            // moved up 2 pixels.
            rect.Inflate(-4, -2);
            rect.Y -= 2;
            StringFormat format = new StringFormat(StringFormatFlags.NoWrap);
            format.LineAlignment = StringAlignment.Center;
            format.Alignment = StringAlignment.Near;
            g.DrawString(this.Text, this.Font, ThemeColors.TextBrush, rect, format);
            format.Dispose();
        }
    }
}
