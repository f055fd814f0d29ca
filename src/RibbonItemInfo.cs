using System.Drawing;
using ABB.Robotics.RobotStudio.Environment;

namespace ValleTia.StudioAppFramework
{
	/// <summary>
	/// One laid-out item of a ribbon group. Rect is relative to the group and is a field because
	/// the builder changes it in place.
	/// </summary>
	internal class RibbonItemInfo
	{
		/// <summary>Null for a subgroup frame (RibbonItemType.Group).</summary>
		public CommandBarControl Control;
		public Rectangle Rect;
		public RibbonItemType Type;
		public string Text;
		/// <summary>Row in a triplet column or small group, from the top.</summary>
		public int Row;
		/// <summary>Width of a combo box's text field.</summary>
		public int ComboWidth;
		public bool NoImage;
		/// <summary>The InlineGalleryState of an inline gallery.</summary>
		public object Tag;

		public RibbonItemInfo(CommandBarControl control, Rectangle rect, RibbonItemType type, string text = null)
		{
			Control = control;
			Rect = rect;
			Type = type;
			Text = text;
		}
	}
}
