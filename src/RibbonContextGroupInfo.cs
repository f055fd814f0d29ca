using ABB.Robotics.RobotStudio.Environment;

namespace ValleTia.StudioAppFramework
{
	/// <summary>Place of a contextual tab group's coloured caption above its tabs.</summary>
	internal class RibbonContextGroupInfo
	{
		public RibbonContextualTabGroup Group;
		public int Pos;
		public int Width;
	}
}
