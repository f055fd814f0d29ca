using System.Collections.Generic;
using ABB.Robotics.RobotStudio.Environment;

namespace ValleTia.StudioAppFramework
{
	/// <summary>
	/// Scroll and hover state of a gallery shown inside a ribbon group: one row of NumItems items
	/// and the up, down and "more" buttons (indexes 0, 1, 2). -1 means none.
	/// </summary>
	internal class InlineGalleryState
	{
		int _firstRow;

		public List<CommandBarButton> ChildControls = new List<CommandBarButton>();
		public bool[] ButtonEnabled = { false, false, true };
		public int TrackedButton = -1;
		public int PressedButton = -1;
		public int TrackedChildControl = -1;
		public int PressedChildControl = -1;

		public int NumItems
		{
			get { return 3; }
		}

		/// <summary>The item shown at position index of the visible row, or null.</summary>
		public CommandBarButton GetControl(int index)
		{
			int i = _firstRow * NumItems + index;
			return i < ChildControls.Count ? ChildControls[i] : null;
		}

		/// <summary>Moves the visible row up (-1) or down (1) and updates the buttons.</summary>
		public void Scroll(int rows)
		{
			_firstRow += rows;
			if (_firstRow < 0 || _firstRow * NumItems >= ChildControls.Count)
				_firstRow -= rows;
			ButtonEnabled[0] = _firstRow > 0;
			ButtonEnabled[1] = (_firstRow + 1) * NumItems < ChildControls.Count;
		}
	}
}
