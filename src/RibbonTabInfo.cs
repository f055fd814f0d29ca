using System.Collections.Generic;
using ABB.Robotics.RobotStudio.Environment;

namespace ValleTia.StudioAppFramework
{
	/// <summary>
	/// Layout of one ribbon tab: its place in the tab row, its groups (built the first time the tab
	/// is selected) and the size configurations, widest first.
	/// </summary>
	internal class RibbonTabInfo
	{
		/// <summary>Null for the File (backstage) tab.</summary>
		public RibbonTab RibbonTab;
		public string Text;
		public int Pos;
		public int Width;
		public int PreferredPos;
		public int PreferredWidth;
		public bool IsBackstageTab;
		/// <summary>The contextual group the tab belongs to, or null.</summary>
		public RibbonContextGroupInfo ContextGroup;
		public int FlashAnim;
		public int FlashDelta;
		public int ScrollPos;
		public List<RibbonGroupInfo> Groups;
		public List<RibbonSizeConfiguration> SizeConfigs;
		public RibbonSizeConfiguration ActiveSizeConfig;
		/// <summary>Tab text drawn once with desktop composition; cleared when its look changes.</summary>
		public DrawThemeTextExWrapper.CachedBitmap TextBitmap;

		public void InvalidateTextBitmap()
		{
			if (TextBitmap != null)
				TextBitmap.Dispose();
			TextBitmap = null;
		}

		public RibbonGroupInfo FindGroup(RibbonGroup group)
		{
			return Groups == null ? null : Groups.Find(g => g.RibbonGroup == group);
		}
	}
}
