using ABB.Robotics.RobotStudio.Environment;
using ValleTia.EnvironmentAPI;
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.Xml;

namespace ValleTia.StudioAppFramework
{
    /// <summary>
    /// Static entry point for the host application: Initialize, then ShowMainForm or Run, plus
    /// help, logging and customization hooks.
    /// </summary>
    public static class StudioAppFrameworkHost
    {
        private static MainForm _mainForm;
        private static bool _showMainFormCalled;
        
        private static CommandBarControl _helpCommand;

        /// <summary>
        /// Must run before ShowMainForm or Run; leaves redraw disabled until ShowMainForm turns it
        /// on again.
        /// </summary>
        public static void Initialize(string appCaption, Icon appIcon)
        {
            // Determine min screen size. To protect against dual screens we assume
            // we might not be able to determine WHICH screen the window will be
            // on when it's actually opened. If we are able to do that it's no problem
            // if we know the min size for all screens.
            Size minSize = new Size(100000, 100000);
            // The smallest width and height are taken over all screens, possibly from different
            // screens, so the window fits on any of them.
            foreach (Screen screen in Screen.AllScreens)
            {
                Rectangle r = screen.WorkingArea;
                if (r.Width < minSize.Width)
                    minSize.Width = r.Width;
                if (r.Height < minSize.Height)
                    minSize.Height = r.Height;
            }

            _mainForm = new MainForm();

            // Size to 3/4size of smallest available screen
            int size = Math.Min(minSize.Width * 3 / 4, minSize.Height);
            _mainForm.Size = new Size(size, size * 3 / 4);

            // Adjust for odd window borders and such so we end up at 3/4
            int dh = (size * 3 / 4) - _mainForm.Height;
            if (dh != 0)
                _mainForm.Height = (size * 3 / 4) + dh;

            _mainForm.StartPosition = FormStartPosition.CenterScreen;

            _mainForm.Text = appCaption;
            _mainForm.Icon = appIcon;

            WindowManager.MainForm = _mainForm;

            // The application button image is a small-image-size copy of the application icon.
            using (Icon appButtonIcon = new Icon(appIcon, Metrics.SmallImageSize, Metrics.SmallImageSize))
                AppButtonImage = appButtonIcon.ToBitmap();

            WindowManager.DisableRedraw();
            WindowManager.Initialize();
        }

        public static void ShowMainForm()
        {
            if (_mainForm == null)
                throw new Exception("Must call Initialize() first!");

            // Bug in ribbon control?
            // The RobotStudio UI lets you close the _ribbonControl, then disappear off the
            // screen (drag). When Show() is called again it is still off the screen.
            // What happens is _ribbonControl_Paint gets a completely manged e.Graphics, which
            // subsequently fails.
            // Workaround, show ribbon again, resize, and restore.

            bool wasMaximized = (_mainForm.WindowState == FormWindowState.Maximized);

            _mainForm.RibbonControl.Init();

            _mainForm.Show();

            // Restores maximized state in case showing the form dropped it.
            if (wasMaximized && _mainForm.WindowState != FormWindowState.Maximized)
                _mainForm.WindowState = FormWindowState.Maximized;

            WindowManager.EnableRedraw();
            WindowManager.MainForm.Refresh();

            _showMainFormCalled = true;
        }

        public static void Run()
        {
            if (_mainForm == null)
                throw new Exception("Must call Initialize() first!");

            // Run shows the form itself if the host has not done so.
            if (!_showMainFormCalled)
                ShowMainForm();

            _mainForm.Activate();

            // Application.Run is skipped if the form was closed while being shown.
            if (!_mainForm.IsDisposed)
                Application.Run(_mainForm);
        }

        public static void InitialCommandSetupDone()
        {
        }

        public static Form MainForm
        {
            get { return _mainForm; }
        }

        public static Control DocWindowArea
        {
            get { return _mainForm.MdiClient; }
        }

        internal static Image AppButtonImage { get; private set; }

        public static void LoadCommandCustomizations(System.Xml.XmlReader rdr)
        {
            try
            {
                Configuration.LoadCommandCustomizations(rdr);
            }
            catch (Exception ex)
            {
                // A failure while loading customizations is only reported to the exception hook,
                // so startup continues with the current commands.
                LogException(ex);
            }
        }

        public static void SaveCommandCustomizations(XmlWriter wr)
        {
            Configuration.SaveCommandCustomizations(wr);
        }

        public static void SetDefaultLayout()
        {
            StandardCommands.SetDefaultLayout();
        }

        public class HelpEventArgs : EventArgs
        {
            internal HelpEventArgs(string helpId)
            {
                HelpId = helpId;
            }

            public string HelpId { get; set; }
            public bool IdExists { get; set; }
        }

        public static event EventHandler<HelpEventArgs> CanShowHelp;

        internal static bool RaiseCanShowHelp(string helpId)
        {
            // With no handler, every help id is treated as not existing.
            if (CanShowHelp == null)
                return false;

            HelpEventArgs args = new HelpEventArgs(helpId);
            // Handlers say the id exists by setting IdExists; with several handlers, the last
            // value set wins.
            CanShowHelp(null, args);

            return args.IdExists;
        }

        public static event EventHandler<HelpEventArgs> ShowHelp;
        
        internal static void RaiseShowHelp(string helpId)
        {
            if (ShowHelp != null)
                ShowHelp(null, new HelpEventArgs(helpId));
        }

        public static CommandBarControl HelpCommand
        {
            get { return _helpCommand; }
            set { _helpCommand = value; }
        }

        public static void ShowFullScreenButton(bool show)
        {
            if (WindowManager.FullScreenWindow != null)
                WindowManager.FullScreenWindow.FullScreenButtonVisible = show;
        }

        /// <summary>
        /// An exception occurred. This can be overriden to implement custom logging (e.g.
        /// creating a stacktrace). By default this is not used, but the output method is
        /// used to write "short" error message to
        /// </summary>
        public static Action<Exception, bool> OnException { get; set; }
        /// <summary>
        /// Log an exception if it has not been logged before
        /// </summary>
        /// <param name="ex">Thrown exception</param>
        /// <param name="toOutput">If set true, a short message is printed to output window</param>
        public static Action<Exception, bool> OnExceptionOnce { get; set; }

        /// <summary>
        /// These hooks do nothing unless the host assigns a delegate.
        /// </summary>
        internal static void LogException(Exception ex, bool toOutput = false)
        {
            if (OnException != null)
                OnException(ex, toOutput);
        }

        internal static void LogExceptionOnce(Exception ex, bool toOutput=false)
        {
            if (OnExceptionOnce != null)
                OnExceptionOnce(ex, toOutput);
        }

        /// <summary>
        /// Log random info: i.e. this user clicked a button, selected a menu item etc.
        /// This can be overriden (default is nothing is logged).
        /// </summary>
        public static Action<string> OnLogInformation { get; set; }

        internal static void LogInformation(string info)
        {
            if (OnLogInformation != null)
                OnLogInformation(info);
        }

        /// <summary>
        /// Windows messages that should be passed onto this application from another external application
        /// </summary>
        public static Action<IntPtr> OnCopyData { get; set; }

        internal static void CopyData(IntPtr lParam)
        {
            if (OnCopyData != null)
                OnCopyData(lParam);
        }
    }
}
