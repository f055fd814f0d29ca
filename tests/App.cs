using System;
using System.Drawing;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using ABB.Robotics.RobotStudio.Environment;

namespace ValleTia.StudioAppFramework.Tests
{
	/// <summary>
	/// Starts the framework once for all tests, as a host does (Initialize, content through the API,
	/// Run) on its own UI thread; tests run their steps on that thread through Do.
	/// </summary>
	static class App
	{
		internal static RibbonTab Home, View;
		internal static RibbonGroup Clipboard;
		internal static CommandBarButton Paste;
		internal static int PasteCount;
		static Exception _startError;
		static bool _started;

		/// <summary>Not a static constructor: the UI thread sets this class's fields while it waits.</summary>
		static void Start()
		{
			if (_started)
				return;
			_started = true;
			var ready = new ManualResetEvent(false);
			var thread = new Thread(() =>
			{
				try
				{
					StudioAppFrameworkHost.Initialize("Test host", SystemIcons.Application);
					Home = new RibbonTab("Home", "Home");
					View = new RibbonTab("View", "View");
					Clipboard = new RibbonGroup("Clipboard", "Clipboard");
					Paste = new CommandBarButton("Paste", "Paste") { DefaultEnabled = true };
					Paste.ExecuteCommand += (s, e) => PasteCount++;
					Clipboard.Controls.Add(Paste);
					Home.Groups.Add(Clipboard);
					UIEnvironment.RibbonTabs.Add(Home);
					UIEnvironment.RibbonTabs.Add(View);
					StudioAppFrameworkHost.ShowMainForm();
					Application.Idle += Started;
					void Started(object s, EventArgs e) { Application.Idle -= Started; ready.Set(); }
					StudioAppFrameworkHost.Run();
				}
				catch (Exception ex)
				{
					_startError = ex;
					ready.Set();
				}
			});
			thread.SetApartmentState(ApartmentState.STA);
			thread.IsBackground = true;
			thread.Start();
			if (!ready.WaitOne(60000))
				_startError = new TimeoutException("the main window did not start");
		}

		internal static MainForm Form => (MainForm)StudioAppFrameworkHost.MainForm;

		/// <summary>Runs f on the UI thread, after the messages waiting there.</summary>
		internal static T Do<T>(Func<T> f)
		{
			Start();
			if (_startError != null)
				throw new InvalidOperationException("start failed", _startError);
			return (T)Form.Invoke(new Func<T>(() => { Application.DoEvents(); return f(); }));
		}

		internal static void Do(Action a) => Do(() => { a(); return 0; });

		/// <summary>A mouse press and release as the control receives them from Windows Forms.</summary>
		internal static void Click(Control c, Point p, int clicks = 1)
		{
			Mouse(c, "OnMouseMove", p, 0);
			Mouse(c, "OnMouseDown", p, clicks);
			Mouse(c, "OnMouseUp", p, clicks);
			if (clicks == 2)
				Mouse(c, "OnMouseDoubleClick", p, 2);
		}

		internal static void Mouse(Control c, string what, Point p, int clicks)
		{
			var args = new MouseEventArgs(what == "OnMouseMove" ? MouseButtons.None : MouseButtons.Left, clicks, p.X, p.Y, 0);
			typeof(Control).GetMethod(what, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(c, new object[] { args });
		}
	}
}
