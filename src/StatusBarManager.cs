/*
 * Relays pane change notifications and main-form resizes to the StatusBarEx owned by the main
 * form. Most notifications only mark the layout pending, so the work happens on the next paint.
 * The gripper is shown only while the form is not maximized.
 */
using ABB.Robotics.RobotStudio.Environment;
using ValleTia.EnvironmentAPI;
using System;
using System.Windows.Forms;

namespace ValleTia.StudioAppFramework
{
    internal class StatusBarManager : IStatusBarManager
    {
        private StatusBarEx _statusBar;
        private Form _mainForm;

        public StatusBarManager(MainForm mainForm)
        {
            _mainForm = mainForm;

            _statusBar = mainForm.StatusBar;

            _mainForm.Resize += new EventHandler(_mainForm_Resize);

            bool bShowGripper = _mainForm.WindowState != FormWindowState.Maximized;
            _statusBar.ShowGripper(bShowGripper);

            _statusBar.DoLayout();
        }

        #region IStatusBarManager Members

        public void AppearanceChanged(StatusBarPane pane)
        {
            _statusBar.NeedLayout();
        }

        public void PaneRemoved(StatusBarPane pane)
        {
            _statusBar.NeedLayout();
        }

        /// <summary>
        /// Unlike the other notifications, adding a pane lays out immediately.
        /// </summary>
        public void PaneAdded(StatusBarPane pane)
        {
            _statusBar.NeedLayout();
            _statusBar.DoLayout();
        }

        public void ControlChanged(StatusBarPane pane)
        {
            _statusBar.NeedLayout();
        }

        /// <summary>
        /// A fixed-width pane keeps its width when its text changes, so only that pane is
        /// repainted. Auto-sized panes or a null pane need a full relayout.
        /// </summary>
        public void TextChanged(StatusBarPane pane)
        {
            if (pane == null || pane.AutoSize)
                _statusBar.NeedLayout();
            else
                _statusBar.NeedLayout(pane);
        }

        public void SizeChanged(StatusBarPane pane)
        {
            _statusBar.NeedLayout();
        }

        #endregion

        /// <summary>
        /// Showing or hiding the gripper changes the usable width by 20 pixels, so a relayout is
        /// requested.
        /// </summary>
        void _mainForm_Resize(object sender, System.EventArgs e)
        {
            bool bShowGripper = _mainForm.WindowState != FormWindowState.Maximized;
            _statusBar.ShowGripper(bShowGripper);
            _statusBar.NeedLayout();
        }
    }

}
