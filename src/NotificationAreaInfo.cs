/*
 * Holds the image, text, popup menu, help id and hover flag of one notification area entry. Its
 * visibility can be tied to a document window's ribbon tab.
 */
using System.Drawing;
using System.Windows.Forms;
using System.Drawing.Drawing2D;
using ABB.Robotics.RobotStudio;
using ABB.Robotics.RobotStudio.Environment;
using ValleTia.EnvironmentAPI;
#pragma warning disable 1591

namespace ValleTia.StudioAppFramework
{
	internal class NotificationAreaInfo
	{

		public Image Image;

		public string Text;

		public CommandBarPopup Popup;

		public string HelpId;

		/// <summary>
		/// Not set by the constructor, so a new entry starts as not tracked.
		/// </summary>
		public bool Tracked;

		public DocumentWindow AssociatedWindow;

		public NotificationAreaInfo(Image image, string text, CommandBarPopup menuPopup, string helpId, DocumentWindow associatedWindow)
		{
			Image = image;
			Text = text;
			Popup = menuPopup;
			HelpId = helpId;
			AssociatedWindow = associatedWindow;
		}

		public bool IsVisible()
		{
			// Otherwise the entry follows the window's visibility for the currently active ribbon
			// tab.
			if (AssociatedWindow == null)           //No associated ==> always visible
				return true;

			return AssociatedWindow.GetTabVisibility(UIEnvironment.ActiveRibbonTab);
		}

	}
}
