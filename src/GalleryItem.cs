/*
 * Plain data for one gallery entry: its command bar control, group tag, texts, image, layout
 * rectangle and column, plus enabled, checked and header flags.
 */
using System.Drawing;
using System.Windows.Forms;
using ABB.Robotics.RobotStudio.Environment;

namespace ValleTia.StudioAppFramework
{
	class GalleryItem
	{
		public CommandBarControl Control;
		public object GroupTag;
		public string Text;
		public string SubText;
		public System.Drawing.Image Image;
		public Rectangle Rect;
		public int Column;
		public bool Enabled;
		public bool Checked;
		public bool IsHeader;

		public GalleryItem()
		{}
	}
}
