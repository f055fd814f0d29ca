using System.Drawing;
using ABB.Robotics.RobotStudio.Environment;
using Xunit;

namespace ValleTia.StudioAppFramework.Tests
{
	public class ThemeTests
	{
		[Theory]
		[InlineData(Theme.Blue, 0xbf, 0xdb, 0xff)]
		[InlineData(Theme.Black, 0x53, 0x53, 0x53)]
		[InlineData(Theme.Silver, 0xd0, 0xd4, 0xdd)]
		public void EachThemeSetsItsOwnPalette(Theme theme, int r, int g, int b)
		{
			Theme old = UIEnvironment.VisualStyle.Theme;
			try
			{
				UIEnvironment.VisualStyle.Theme = theme;
				ThemeColors.ApplyCurrentTheme();
				Assert.Equal(Color.FromArgb(r, g, b), ThemeColors.RibbonBackground);
				// shared values are set before the theme's own, which may override them
				Assert.Equal(Color.White, ThemeColors.RibbonTabBackstageTextColor);
			}
			finally
			{
				UIEnvironment.VisualStyle.Theme = old;
				ThemeColors.ApplyCurrentTheme();
			}
		}
	}
}
