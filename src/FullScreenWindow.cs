/*
 * Shows a document window's control alone in a borderless form covering a whole screen, preferring
 * a screen other than the one holding the main form. ShowFullScreen moves the control into this
 * form, adds a restore button in the top-right corner and hooks the Escape key. Both the button
 * and Escape set the document window's FullScreen to false, and OnClosed unhooks the key handler.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

using ABB.Robotics.RobotStudio.Environment;

namespace ValleTia.StudioAppFramework
{
	internal class FullScreenWindow : Form
	{
		Button _closeButton;
		DocumentWindow _window;

		internal FullScreenWindow(DocumentWindow wnd)
			: base()
		{
			this.FormBorderStyle = FormBorderStyle.None;
			this.Text = "FullScreenWindow";
			this.MinimizeBox = false;
			this.MaximizeBox = false;
			this.ControlBox = false;
			this.ShowInTaskbar = false;

			_closeButton = new Button();
			_closeButton.Size = new Size(24, 24);
			Bitmap bmp = new Bitmap(typeof(FullScreenWindow), "Images.MdiRestore.bmp");
			bmp.MakeTransparent(Color.White);
			_closeButton.Image = bmp;
			_closeButton.Click += new EventHandler(_closeButton_Click);

			_window = wnd;
		}

		protected override void OnClosed(EventArgs e)
		{
			base.OnClosed(e);
			_window.Control.KeyDown -= new KeyEventHandler(Control_KeyDown);
		}

		void _closeButton_Click(object sender, EventArgs e)
		{
			_window.FullScreen = false;
		}

		internal DocumentWindow Window { get { return _window; } }
		internal bool FullScreenButtonVisible { get { return _closeButton.Visible; } set { _closeButton.Visible = value; } }

		internal void ShowFullScreen()
		{
			// Get screen and App position.
			Screen s = Screen.FromControl(WindowManager.MainForm);
			Screen[] allScreens = Screen.AllScreens;
			Screen otherScreen = null;
			foreach (Screen screen in allScreens)
			{
				// A screen counts as other only if both its device name and its bounds differ from
				// the main form's screen.
				if (screen.DeviceName != s.DeviceName && screen.Bounds != s.Bounds)
				{
					otherScreen = screen;
					break;
				}
			}

			// If there are no other screen or if the App is on multiple screens, display full screen at the main screen.
			if (otherScreen == null)
			{
				otherScreen = s;
			}

			// Set the window position, etc.
			this.Controls.Add(_window.Control);
			_window.Control.Dock = DockStyle.Fill;
			// The form is shown owned by the main window before its bounds are set to the chosen
			// screen.
			this.Show(UIEnvironment.MainWindow);

			this.Bounds = otherScreen.Bounds;

			this.Controls.Add(_closeButton);
			// The button sits 8 pixels from the top and right edges. BringToFront keeps it above
			// the document control, which was added first and fills the form.
			_closeButton.Location = new Point(this.ClientRectangle.Right - _closeButton.Width - 8, 8);
			_closeButton.BringToFront();

			// Add key down listener so we can close with esc key.
			_window.Control.KeyDown += new KeyEventHandler(Control_KeyDown);
		}

		void Control_KeyDown(object sender, KeyEventArgs e)
		{
			if (e.KeyCode == Keys.Escape)
				_window.FullScreen = false;
		}
	}
}
