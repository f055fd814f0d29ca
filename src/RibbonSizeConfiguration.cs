using System.Collections.Generic;
using ABB.Robotics.RobotStudio.Environment;

namespace ValleTia.StudioAppFramework
{
	/// <summary>The size of every group of a tab at one compacting step, and the width it takes.</summary>
	internal class RibbonSizeConfiguration
	{
		public Dictionary<RibbonGroup, RibbonGroupSize> GroupSizes;
		public int Width;
	}
}
