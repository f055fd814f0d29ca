/*
 * Exercises tool windows that are docked, tabbed, floating, dragged, auto-hidden and bound to
 * ribbon tabs, by adding them through UIEnvironment.Windows and asserting on the dock area,
 * groups, floating forms and auto-hide strips. Add builds each window, and CloseAll removes every
 * window whose id carries a test prefix, so each test leaves nothing behind. Drags run without a
 * real mouse: Left calls Control's protected handlers by reflection. Steps whose effects come in
 * later are split across several App.Do calls, and Wait sleeps while pumping so timer-driven
 * sliding can finish.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using ABB.Robotics.RobotStudio.Environment;
using Xunit;

namespace ValleTia.StudioAppFramework.Tests
{
	/// <summary>J18-J21: tool windows docked, tabbed, floating, dragged, auto-hidden and bound to ribbon tabs.</summary>
	public class ToolWindowTests
	{
		static DockArea Area => WindowManager.DockArea;

		/// <summary>
		/// Every window gets a 120x90 size, and J20 later expects the sliding panel to be 90 high.
		/// When onlyOn is set, the window is bound to that ribbon tab, as J21 uses; refWnd and tab
		/// go straight to Windows.Add.
		/// </summary>
		static ToolWindow Add(string id, DockStyle dock, ToolWindow refWnd = null, bool tab = false, bool autoHide = false, RibbonTab onlyOn = null)
		{
			var wnd = new ToolWindow(id, new ListBox(), id) { Size = new Size(120, 90), AutoHide = autoHide };
			if (onlyOn != null)
				wnd.SetTabVisibility(onlyOn, true);
			UIEnvironment.Windows.Add(wnd, dock, refWnd, tab);
			return wnd;
		}

		static void CloseAll()
		{
			// Only windows made by these tests match the prefixes. ToList copies the matches
			// first, because Close takes a window out of the collection being enumerated.
			foreach (Window wnd in UIEnvironment.Windows.Where(w => w.Id.StartsWith("J18") || w.Id.StartsWith("J19") || w.Id.StartsWith("J20") || w.Id.StartsWith("J21")).ToList())
				wnd.Close();
		}

		/// <summary>A mouse event with the left button held, as during a drag.</summary>
		static void Left(Control c, string what, Point p)
		{
			// what names the handler, such as OnMouseDown, OnMouseMove or OnMouseUp; the event
			// carries one click and a wheel delta of 0.
			typeof(Control).GetMethod(what, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(c, new object[] { new MouseEventArgs(MouseButtons.Left, 1, p.X, p.Y, 0) });
		}

		/// <summary>Centre of the caption button n places from the right (0 close, 1 pin) of a group or sliding panel.</summary>
		static Point CaptionButton(Control c, int n, int margin)
		{
			// With margin 2 and n 0, x is Width - 2 - size/2, the centre of the rightmost button;
			// n 1 moves one button width left, onto the pin.
			return new Point(c.Width - margin - Metrics.MdiButtonSize * n - Metrics.MdiButtonSize / 2, Metrics.CaptionHeight / 2);
		}

		static void Wait(int ms)
		{
			// Sleeps in 50 ms steps and pumps through App.Do after each one. For example, 300 ms
			// gives 6 steps, while anything under 50 gives none.
			for (int i = 0; i < ms / 50; i++)
			{
				Thread.Sleep(50);
				App.Do(() => { });
			}
		}

		[Fact]
		public void J18_WindowsAreDockedTabbedAndFloatedAsAdded()
		{
			App.Do(() =>
			{
				ToolWindow left = Add("J18Left", DockStyle.Left);
				// The new window is tabbed onto left, so both share one group; the tab added last
				// becomes active and left's control is hidden.
				ToolWindow tab = Add("J18Tab", DockStyle.Left, left, true);
				ToolWindow top = Add("J18Top", DockStyle.Top);
				ToolWindow joined = Add("J18Joined", DockStyle.Top, null, true);
				// DockStyle.None places the window in its own floating form.
				ToolWindow floating = Add("J18Float", DockStyle.None);

				DockTabGroup grp = Area.GetDockTabGroup(left);
				Assert.Equal(DockStyle.Left, grp.Dock);
				Assert.Same(grp, Area.GetDockTabGroup(tab));
				Assert.Same(tab, grp.ActiveTab.Window);
				Assert.True(tab.Control.Visible);
				Assert.False(left.Control.Visible);
				// a tab without a reference window joins the group on its edge
				Assert.Same(Area.GetDockTabGroup(top), Area.GetDockTabGroup(joined));
				Assert.Equal(DockStyle.Top, Area.GetDockTabGroup(top).Dock);

				FloatingToolWindow fw = Area.GetFloatingToolWindow(floating);
				Assert.True(fw.Visible);
				Assert.Same(fw, floating.Control.Parent);
				// The floating form's title follows the window's Caption.
				floating.Caption = "J18 renamed";
				Assert.Equal("J18 renamed", fw.Text);

				// Closing the last windows disposes both their group and their floating form.
				CloseAll();
				Assert.True(grp.IsDisposed);
				Assert.True(fw.IsDisposed);
			});
		}

		[Fact]
		public void J18_CloseButtonClosesOrHidesAsCloseButtonBehaviorSays()
		{
			// These are declared outside so later App.Do calls can check the effect of each click.
			ToolWindow hide = null, close = null;
			DockTabGroup grp = null;
			App.Do(() =>
			{
				hide = Add("J18Hide", DockStyle.Right);
				close = Add("J18Close", DockStyle.Right, hide, true);
				// Only close, the active tab since it was added last, is removed for good; hide
				// keeps its default behaviour and is merely hidden.
				close.CloseButtonBehavior = CloseButtonBehavior.CloseWindow;
				grp = Area.GetDockTabGroup(hide);
				// n 0 is the close button.
				App.Click(grp, CaptionButton(grp, 0, 2));
			});
			App.Do(() =>
			{
				Assert.DoesNotContain(close, UIEnvironment.Windows);
				Assert.Same(hide, grp.ActiveTab.Window);
				App.Click(grp, CaptionButton(grp, 0, 2));
			});
			App.Do(() =>
			{
				Assert.Contains(hide, UIEnvironment.Windows);
				// Hiding the group's last tab hides the group and its splitter, but the window
				// stays in Windows.
				Assert.False(hide.Visible);
				Assert.False(grp.Visible);
				Assert.False(grp.Splitter.Visible);
				CloseAll();
			});
		}

		[Fact]
		public void CalcDockRectangleIsWhereAddDockedWindowPutsTheWindow()
		{
			App.Do(() =>
			{
				ToolWindow refWnd = Add("J18Ref", DockStyle.Left);
				// Each case gives the requested edge, the reference window, the outer flag and the
				// edge the group should end up on.
				var cases = new[]
				{
					(dock: DockStyle.Top, refWnd: (ToolWindow)null, outer: true, result: DockStyle.Top),
					(dock: DockStyle.Bottom, refWnd: (ToolWindow)null, outer: false, result: DockStyle.Bottom),
					(dock: DockStyle.Left, refWnd: refWnd, outer: false, result: DockStyle.Left),
					(dock: DockStyle.Top, refWnd: refWnd, outer: false, result: DockStyle.Top),
					// pointing away from the reference group's edge: inside it, on the same edge
					(dock: DockStyle.Right, refWnd: refWnd, outer: false, result: DockStyle.Left),
				};
				foreach (var c in cases)
				{
					// The case's index keeps each id distinct.
					ToolWindow wnd = Add("J18Case" + Array.IndexOf(cases, c), DockStyle.None);
					// The rectangle is computed before docking and compared with the group's
					// bounds afterwards, so both calls must agree.
					Rectangle rc = Area.CalcDockRectangle(wnd, c.refWnd, c.dock, c.outer, -1);
					Area.AddDockedWindow(wnd, c.refWnd, c.dock, c.outer, -1);
					DockTabGroup grp = Area.GetDockTabGroup(wnd);
					Assert.Equal(c.result, grp.Dock);
					Assert.Equal(rc, grp.Bounds);
					// In the Right case docked on the Left edge, the new group must start just
					// past the reference group's splitter.
					if (c.dock != c.result)
						Assert.Equal(Area.GetDockTabGroup(refWnd).Splitter.Right, grp.Left);
				}
				CloseAll();
			});
		}

		[Fact]
		public void J19_DraggingACaptionFloatsTheWindowAndADockButtonDocksItWherePreviewed()
		{
			App.Do(() =>
			{
				ToolWindow a = Add("J19a", DockStyle.Left);
				ToolWindow b = Add("J19b", DockStyle.Left, a, true);
				DockTabGroup grp = Area.GetDockTabGroup(b);
				// A press in the caption followed by a move floats b, leaves a active in the group
				// and shows the dock buttons.
				Left(grp, "OnMouseDown", new Point(20, 5));
				Left(grp, "OnMouseMove", new Point(60, 60));
				Assert.True(Area.GetFloatingToolWindow(b).Visible);
				Assert.Same(a, grp.ActiveTab.Window);
				Assert.Contains(Application.OpenForms.OfType<DockButton>(), f => f.Visible);

				// onto the outer right dock button
				Point right = new Point(Area.Width - 10 - Metrics.DockButtonSize / 2, Area.Height / 2);
				Left(Area, "OnMouseMove", right);
				// The visible overlay previews where b would land and is compared in screen
				// coordinates.
				Rectangle preview = Application.OpenForms.OfType<TransparentOverlay>().Single(f => f.Visible).Bounds;
				Assert.Equal(Area.RectangleToScreen(Area.CalcDockRectangle(b, null, DockStyle.Right, true, -1)), preview);

				// Releasing docks b on the right exactly as previewed, drops its floating form and
				// hides every button and overlay.
				Left(Area, "OnMouseUp", right);
				DockTabGroup newGrp = Area.GetDockTabGroup(b);
				Assert.Equal(DockStyle.Right, newGrp.Dock);
				Assert.Equal(preview, Area.RectangleToScreen(newGrp.Bounds));
				Assert.Null(Area.GetFloatingToolWindow(b));
				Assert.DoesNotContain(Application.OpenForms.OfType<Form>(), f => f.Visible && (f is DockButton || f is TransparentOverlay));
				CloseAll();
			});
		}

		[Fact]
		public void J19_DoubleClickOnAFloatingCaptionDocksTheWindowBackInItsGroup()
		{
			ToolWindow a = null, b = null;
			App.Do(() =>
			{
				a = Add("J19a", DockStyle.Left);
				b = Add("J19b", DockStyle.Left, a, true);
				b.Float();
			});
			App.Do(() =>
			{
				FloatingToolWindow fw = Area.GetFloatingToolWindow(b);
				// A non-client double click on the caption is built and passed straight to WndProc
				// by reflection.
				Message m = Message.Create(fw.Handle, Win32.WM.NCLBUTTONDBLCLK, (IntPtr)Win32.HT.CAPTION, IntPtr.Zero);
				typeof(FloatingToolWindow).GetMethod("WndProc", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(fw, new object[] { m });
				Assert.Same(Area.GetDockTabGroup(a), Area.GetDockTabGroup(b));
				Assert.True(fw.IsDisposed);
			});
			// the control must keep the group's layout once the messages of the move have come in
			App.Do(() =>
			{
				Assert.Equal(a.Control.Bounds, b.Control.Bounds);
				Assert.True(b.Control.Visible);
				CloseAll();
			});
		}

		[Fact]
		public void J20_PinMovesTheWindowToAStripItSlidesOutFromAndUnpinDocksItAgain()
		{
			ToolWindow wnd = null;
			// App.Do returns the action's value here, which fetches the bottom strip.
			AutoHideArea strip = App.Do(() => App.Form.GetAutoHideArea(DockStyle.Bottom));
			App.Do(() =>
			{
				wnd = Add("J20Pin", DockStyle.Bottom);
				DockTabGroup grp = Area.GetDockTabGroup(wnd);
				// n 1 is the pin button; pinning takes the window out of its group and puts it on
				// the bottom strip.
				App.Click(grp, CaptionButton(grp, 1, 2));
			});
			SlidingWindow panel = App.Do(() =>
			{
				Assert.True(wnd.AutoHide);
				Assert.Null(Area.GetDockTabGroup(wnd));
				Assert.True(strip.Visible);
				// Clicking the strip's tab slides the panel out; Wait(300) lets the slide finish
				// before the panel's height is checked.
				App.Click(strip, new Point(5, 5));
				return strip.GetControlInfo(wnd).SlidingWindow;
			});
			Wait(300);
			App.Do(() =>
			{
				Assert.True(panel.Visible);
				Assert.Equal(90, panel.Height);
				// With the cursor moved to the screen corner, away from the panel, the panel must
				// hide itself within the 1.5 s wait.
				Cursor.Position = Point.Empty;
			});
			Wait(1500);
			App.Do(() =>
			{
				Assert.False(panel.Visible);
				App.Click(strip, new Point(5, 5));
			});
			Wait(300);
			// The sliding panel uses a caption margin of 4; its pin button docks the window back
			// on the bottom edge.
			App.Do(() => App.Click(panel, CaptionButton(panel, 1, 4)));
			App.Do(() =>
			{
				Assert.False(wnd.AutoHide);
				Assert.Equal(DockStyle.Bottom, Area.GetDockTabGroup(wnd).Dock);
				Assert.True(wnd.Control.Visible);
				Assert.False(strip.Visible);
				CloseAll();
			});
		}

		[Fact]
		public void J20_WindowAddedAutoHiddenGoesToItsStripAndDocksWhenAutoHideIsCleared()
		{
			App.Do(() =>
			{
				// A window added with autoHide goes straight to the right strip and gets no group.
				ToolWindow wnd = Add("J20Added", DockStyle.Right, autoHide: true);
				AutoHideArea strip = App.Form.GetAutoHideArea(DockStyle.Right);
				Assert.NotNull(strip.GetControlInfo(wnd));
				Assert.True(strip.Visible);
				Assert.Null(Area.GetDockTabGroup(wnd));

				// Clearing AutoHide docks the window on the same edge and empties and hides the
				// strip.
				wnd.AutoHide = false;
				Assert.Equal(DockStyle.Right, Area.GetDockTabGroup(wnd).Dock);
				Assert.Null(strip.GetControlInfo(wnd));
				Assert.False(strip.Visible);
				CloseAll();
			});
		}

		[Fact]
		public void J20_RemoveAllLeavesAnEmptyStripOfNoSize()
		{
			App.Do(() =>
			{
				using (var host = new Panel())
				{
					// The strip is built on a bare Panel host, apart from the main form.
					var strip = new AutoHideArea(DockStyle.Left, host);
					strip.AddControl(new ToolWindow("J20All", new ListBox(), "J20All"), 100);
					strip.RemoveAll();
					// The control was added with 100, yet after RemoveAll the width must be 0.
					Assert.Equal(0, strip.Width);
				}
			});
		}

		[Fact]
		public void J21_WindowsBoundToARibbonTabShowOnlyOnIt()
		{
			App.Do(() =>
			{
				// The active tab is saved here and restored at the end so other tests see it
				// unchanged.
				RibbonTab prev = UIEnvironment.ActiveRibbonTab;
				UIEnvironment.ActiveRibbonTab = App.Home;
				ToolWindow docked = Add("J21Docked", DockStyle.Left, onlyOn: App.View);
				ToolWindow floating = Add("J21Float", DockStyle.None, onlyOn: App.View);
				ToolWindow hidden = Add("J21AutoHide", DockStyle.Top, autoHide: true, onlyOn: App.View);
				DockTabGroup grp = Area.GetDockTabGroup(docked);
				FloatingToolWindow fw = Area.GetFloatingToolWindow(floating);
				AutoHideArea strip = App.Form.GetAutoHideArea(DockStyle.Top);
				// All three windows are bound to View while Home is active, so the group, floating
				// form and strip must all start hidden and then show and hide together as the tab
				// switches.
				Assert.False(grp.Visible || fw.Visible || strip.Visible);

				UIEnvironment.ActiveRibbonTab = App.View;
				Assert.True(grp.Visible && docked.Control.Visible && fw.Visible && strip.Visible);

				UIEnvironment.ActiveRibbonTab = App.Home;
				Assert.False(grp.Visible || fw.Visible || strip.Visible);
				UIEnvironment.ActiveRibbonTab = prev;
				CloseAll();
			});
		}
	}
}
