using System;
using System.Collections.Generic;
using ABB.Robotics.RobotStudio.Environment;

namespace ValleTia.StudioAppFramework
{
	/// <summary>
	/// Layout of one ribbon group at each size. Items is the list of the size in use; item
	/// rectangles are relative to the group's Pos plus ControlOffset.
	/// </summary>
	internal class RibbonGroupInfo
	{
		public RibbonGroup RibbonGroup;
		public string Text;
		public int Pos;
		public int Width;
		public int LargeWidth;
		public int MediumWidth;
		public int SmallWidth;
		public int CollapsedWidth;
		public int PreferredMinWidth;
		public int ControlOffset;
		/// <summary>Hover glow step, 0 to 8; -1 when idle.</summary>
		public int TrackedAnim = -1;
		public List<RibbonItemInfo> Items;
		public List<RibbonItemInfo> ItemsLarge = new List<RibbonItemInfo>();
		public List<RibbonItemInfo> ItemsMedium = new List<RibbonItemInfo>();
		public List<RibbonItemInfo> ItemsSmall = new List<RibbonItemInfo>();
		public List<RibbonItemInfo> ItemsCollapsed = new List<RibbonItemInfo>();

		/// <summary>
		/// A copy set to large size, widened to its caption with the items centred, as the
		/// ribbon does; the item lists are shared.
		/// </summary>
		public RibbonGroupInfo CreateLargeCopy()
		{
			RibbonGroupInfo copy = (RibbonGroupInfo)MemberwiseClone();
			copy.Items = ItemsLarge;
			copy.Width = Math.Max(LargeWidth, PreferredMinWidth);
			copy.ControlOffset = (copy.Width - LargeWidth) / 2;
			copy.TrackedAnim = -1;
			return copy;
		}
	}
}
