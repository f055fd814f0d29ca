using System.IO;
using ABB.Robotics.RobotStudio.Environment;
using ValleTia.StudioAppFramework.Properties;

namespace ValleTia.StudioAppFramework
{
	/// <summary>
	/// The commands the framework's own menus name by id. Those the framework can carry out run
	/// here; the host handles ConfigureCommands and ViewControlBars.
	/// </summary>
	internal static class StandardCommands
	{
		/// <summary>
		/// The window layout saved when the main window was first shown.
		/// </summary>
		private static string _defaultLayout;

		public static void AddStandardCommands()
		{
			Add("FileExit", Resources.FileExit).ExecuteCommand += (s, e) => WindowManager.MainForm.Close();
			Add("ConfigureCommands", Resources.CustomizeCommands);
			Add("Options", Resources.Options).ExecuteCommand += (s, e) => UIEnvironment.ApplicationMenu.LaunchOptionsPage("");
			Add("ViewDefaultLayout", Resources.DefaultLayout).ExecuteCommand += (s, e) => SetDefaultLayout();

			CommandBarButton minimize = Add("MinimizeRibbon", Resources.MinimizeRibbon);
			minimize.ExecuteCommand += (s, e) => UIEnvironment.RibbonMinimized = !UIEnvironment.RibbonMinimized;
			minimize.UpdateCommandUI += (s, e) => e.Checked = UIEnvironment.RibbonMinimized;

			Add("ViewControlBars", Resources.MenuWindows);

			WindowManager.MainForm.Shown += (s, e) =>
			{
				StringWriter writer = new StringWriter();
				Configuration.Save(writer);
				_defaultLayout = writer.ToString();
			};
		}

		/// <summary>
		/// Brings the windows back to the layout they had when the main window was first shown.
		/// </summary>
		public static void SetDefaultLayout()
		{
			if (_defaultLayout != null)
				Configuration.Load(new StringReader(_defaultLayout));
		}

		private static CommandBarButton Add(string id, string caption)
		{
			return new CommandBarButton(id, caption) { DefaultEnabled = true };
		}
	}
}
