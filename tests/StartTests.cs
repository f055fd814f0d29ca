/*
 * Checks through App.Do that the main window opens visible with its ribbon and status bar, hosts
 * the document area, and hides the ribbon when made narrow.
 */
using System.Drawing;
using System.Linq;
using Xunit;

namespace ValleTia.StudioAppFramework.Tests
{
	public class StartTests
	{
		[Fact]
		public void MainWindowShowsRibbonTabsFromTheApi()
		{
			App.Do(() =>
			{
				Assert.True(App.Form.Visible);
				Assert.Same(App.Form.MdiClient, StudioAppFrameworkHost.DocWindowArea);
				// the File (backstage) tab, then the API's tabs in order
				var tabs = App.Form.RibbonControl.RibbonTabs;
				Assert.True(tabs[0].IsBackstageTab);
				Assert.Equal(new[] { "Home", "View" }, tabs.Skip(1).Select(t => t.Text).ToArray());
				Assert.True(App.Form.RibbonControl.Visible);
				Assert.True(App.Form.StatusBar.Visible);
			});
		}

		[Fact]
		public void SmallWindowHidesTheRibbonAndLargerShowsIt()
		{
			App.Do(() =>
			{
				Size old = App.Form.Size;
				// A width of 290 must hide the ribbon and 600 must show it again; the old size is
				// restored afterwards so later tests see the window unchanged.
				App.Form.Size = new Size(290, 400);
				Assert.False(App.Form.RibbonControl.Visible);
				App.Form.Size = new Size(600, 400);
				Assert.True(App.Form.RibbonControl.Visible);
				App.Form.Size = old;
			});
		}
	}
}
