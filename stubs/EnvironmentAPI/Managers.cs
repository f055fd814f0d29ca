// Stand-in for the host's add-in API (outside code that can't be had here): the bridges through
// which the API tells the framework's window and status bar managers what changed, and the small
// interfaces framework controls implement.
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using ABB.Robotics.RobotStudio.Environment;

namespace ValleTia.EnvironmentAPI
{
	public interface IWindowManager
	{
		void ShowNotificationArea(Image image, string text, CommandBarPopup menuPopup, string helpId, DocumentWindow associatedWindow);
		void HideNotificationArea();
		void ActivateWindow(Window wnd, bool focus);
		Form GetMainForm();
		void ControlChanged(Window wnd, Control prevControl);
		void WindowRemoved(Window wnd);
		void WindowAdded(Window wnd, DockStyle dockStyle, ToolWindow refWindow, bool tab);
		void VisibleChanged(Window wnd);
		void AutoHideChanged(ToolWindow wnd);
		void DockWindow(ToolWindow wnd, DockStyle dockStyle, ToolWindow referenceWindow);
		void DockWindowTabbed(ToolWindow wnd, ToolWindow referenceWindow);
		void FloatWindow(ToolWindow wnd);
		void CaptionChanged(Window wnd);
		void ToolTipChanged(Window wnd);
		void WindowSizeChanged(ToolWindow wnd);
		void ThemeChanged();
		void FullScreenChanged(DocumentWindow wnd);
		Window GetActiveWindow();
		DocumentWindow GetActiveDocumentWindow();
		/// <summary>Runs on idle.</summary>
		void UpdateUI();
		void LoadWindowConfiguration(TextReader reader);
		void SaveWindowConfiguration(TextWriter writer);
		void LaunchOptionsPage(string pageID);
	}

	public interface IStatusBarManager
	{
		void AppearanceChanged(StatusBarPane pane);
		void PaneRemoved(StatusBarPane pane);
		void PaneAdded(StatusBarPane pane);
		void ControlChanged(StatusBarPane pane);
		/// <summary>pane is null for the status bar's own text.</summary>
		void TextChanged(StatusBarPane pane);
		void SizeChanged(StatusBarPane pane);
	}

	/// <summary>A toolbar made by the framework's command-bar manager.</summary>
	public interface IToolbarControl
	{
	}

	/// <summary>A framework control that shows command bar controls.</summary>
	public interface IControlContainer
	{
	}

	/// <summary>An item of a CommandBarButtonGroup; a null Caption stands for a separator.</summary>
	public class CommandBarButtonGroupItem
	{
		public string Caption;
		public string HelpText;
		public Image Image;
		public bool IsHeader;
		public object Tag;
		public bool IsEnabled;
		public bool IsChecked;
	}
}
