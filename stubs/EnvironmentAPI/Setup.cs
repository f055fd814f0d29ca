// Stand-in for the host's add-in API (outside code that can't be had here): where the framework
// plugs its managers into the API, and the idle loop that drives command updates.
using System;
using System.Drawing;
using System.Windows.Forms;
using ABB.Robotics.RobotStudio.Environment;

namespace ValleTia.EnvironmentAPI
{
	public static class Setup
	{
		private static IWindowManager _windowManager;
		private static bool _idleHooked;

		public static UIEnvironment UIEnvironmentInstance { get; } = new UIEnvironment();

		/// <summary>Set by the framework; from then on the API runs UpdateUI and UIEnvironment.Idle on idle.</summary>
		public static IWindowManager WindowManager
		{
			get { return _windowManager; }
			set
			{
				_windowManager = value;
				if (value != null && !_idleHooked)
				{
					_idleHooked = true;
					Application.Idle += Application_Idle;
				}
			}
		}

		public static IStatusBarManager StatusBarManager { get; set; }
		public static ICommandBarManager CommandBarManager { get; set; }

		/// <summary>The framework hands over its theme's key colours.</summary>
		public static void SetVisualStyle(Color[] colors)
		{
			UIEnvironment.VisualStyle.Colors = colors;
		}

		private static void Application_Idle(object sender, EventArgs e)
		{
			_windowManager?.UpdateUI();
			UIEnvironment.RaiseIdle();
		}
	}
}
