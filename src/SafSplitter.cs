/*
 * Shows a splitter in the theme's splitter colour, recolours it when the theme changes, and fixes
 * its thickness at 4 pixels across the dock direction.
 */
using ABB.Robotics.RobotStudio.Environment;
using System;
using System.Windows.Forms;

namespace ValleTia.StudioAppFramework
{
    internal class SafSplitter : Splitter
    {
        public SafSplitter() : base()
        {
            base.BackColor = ThemeColors.SplitterColor;

            UIEnvironment.VisualStyle.ThemeChanged += new EventHandler(VisualStyle_ThemeChanged);
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            // Unsubscribing from the environment-wide theme event stops it from calling into this
            // splitter after disposal. A new delegate for the same method and instance matches the
            // one added.
            UIEnvironment.VisualStyle.ThemeChanged -= new EventHandler(VisualStyle_ThemeChanged);
        }

        void VisualStyle_ThemeChanged(object sender, EventArgs e)
        {
            base.BackColor = ThemeColors.SplitterColor;
        }

        public override DockStyle Dock
        {
            get
            {
                return base.Dock;
            }
            set
            {
                base.Dock = value;
                if (value == DockStyle.Left || value == DockStyle.Right)
                    Width = 4;
                else
                    Height = 4;
            }
        }
    }
}
