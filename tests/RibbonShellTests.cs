/*
 * Drives the ribbon shell of the one shared application form through the App helpers. Tests click
 * at points computed from the ribbon's own layout data, and they feed synthetic window messages
 * straight into the command bar manager's message filter to play keyboard and mouse input. The
 * tests cover a minimized ribbon that pops out, the quick access toolbar and its customize menu,
 * keytips, the backstage behind the File tab and the modal options dialog. Most tests undo what
 * they add to the shared environment in finally blocks, because later tests run against the same
 * form.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using ABB.Robotics.RobotStudio.Environment;
using ValleTia.EnvironmentAPI;
using Xunit;

namespace ValleTia.StudioAppFramework.Tests
{
	/// <summary>J11-J13, J16, J17: minimized ribbon, quick access toolbar, keytips, backstage, options dialog.</summary>
	public class RibbonShellTests
	{
		/// <summary>
		/// Standard Win32 message ids: key down, system key down and up (sent while Alt is held),
		/// and left mouse button down.
		/// </summary>
		const int WM_KEYDOWN = 0x100, WM_SYSKEYDOWN = 0x104, WM_SYSKEYUP = 0x105, WM_LBUTTONDOWN = 0x201;

		static RibbonControl Ribbon => App.Form.RibbonControl;
		/// <summary>
		/// Expected height of an expanded ribbon: title bar, tab strip and content area plus 3
		/// pixels. The minimized ribbon is compared against TitleAndRibbonTabHeight alone.
		/// </summary>
		static int FullHeight => Metrics.TitleAndRibbonTabHeight + Metrics.RibbonContentAreaHeight + 3;
		/// <summary>
		/// Single throws unless the ribbon has exactly one quick access host control, so a
		/// duplicated host fails the test at once.
		/// </summary>
		static CommandBarPopup CustomizeMenu => Ribbon.Controls.OfType<QACHostControl>().Single().Button.Popup;

		/// <summary>
		/// Click point at the middle of the first tab that matches, halfway down the tab strip
		/// below the title bar. For example, a tab at Pos 100 with Width 40 gives x = 120.
		/// </summary>
		static Point Tab(Func<RibbonTabInfo, bool> which)
		{
			RibbonTabInfo tab = Ribbon.RibbonTabs.First(which);
			return new Point(tab.Pos + tab.Width / 2, Metrics.TitleBarHeight + Metrics.RibbonTabAreaHeight / 2);
		}

		static Point HomeTab => Tab(t => t.RibbonTab == App.Home);
		static Point FileTab => Tab(t => t.IsBackstageTab);

		/// <summary>A message as the application's message filter sees it.</summary>
		static bool Filter(IntPtr hwnd, int msg, Keys key = Keys.None)
		{
			// The key code travels in WParam, as in a real key message. PreFilterMessage is called
			// directly, so no other registered filter sees the message, and true means the manager
			// swallowed it.
			Message m = Message.Create(hwnd, msg, (IntPtr)(int)key, IntPtr.Zero);
			return CommandBarManager.Instance.PreFilterMessage(ref m);
		}

		static bool Key(Keys key) => Filter(App.Form.Handle, WM_KEYDOWN, key);

		/// <summary>
		/// A press and release of Alt (Keys.Menu) with nothing in between is what makes the keytips
		/// appear in the J13 tests.
		/// </summary>
		static void Alt()
		{
			Filter(App.Form.Handle, WM_SYSKEYDOWN, Keys.Menu);
			Filter(App.Form.Handle, WM_SYSKEYUP, Keys.Menu);
		}

		/// <summary>
		/// Keytips are shown as Label children of the ribbon, so their texts are the keytips
		/// currently displayed.
		/// </summary>
		static string[] Keytips => Ribbon.Controls.OfType<Label>().Select(l => l.Text).ToArray();

		static void Press(Control c, Keys key)
		{
			// Calls the protected OnKeyDown by reflection, so the key reaches the control whether
			// or not it has focus.
			typeof(Control).GetMethod("OnKeyDown", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(c, new object[] { new KeyEventArgs(key) });
		}

		/// <summary>
		/// Depth-first list of every descendant, each child followed by its own children; c itself
		/// is not included.
		/// </summary>
		static IEnumerable<Control> All(Control c) => c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(All(x)));

		[Fact]
		public void J11_DoubleClickedTabMinimizesRibbonWhichPopsOutOnTabClickAndClosesOnCommand()
		{
			App.Do(() =>
			{
				UIEnvironment.ActiveRibbonTab = App.Home;
				// A click count of 2 is a double click on the active Home tab, which minimizes the
				// ribbon to its tab strip.
				App.Click(Ribbon, HomeTab, 2);
				Assert.Equal(Metrics.TitleAndRibbonTabHeight, Ribbon.Height);
				App.Click(Ribbon, HomeTab);
				// floats over the content at full height
				Assert.Equal(DockStyle.None, Ribbon.Dock);
				Assert.Equal(FullHeight, Ribbon.Height);

				// The count is taken first, so the check that follows is relative to whatever
				// earlier tests pasted.
				int pasted = App.PasteCount;
				// The controller's layout gives Paste's rectangle in ribbon coordinates, which
				// App.Click takes relative to the ribbon.
				Rectangle paste = Ribbon.Controller.GetLayout().First(l => l.Item1 == App.Paste).Item2;
				App.Click(Ribbon, new Point(paste.X + paste.Width / 2, paste.Y + paste.Height / 2));
				Assert.Equal(pasted + 1, App.PasteCount);
				Assert.Equal(DockStyle.Top, Ribbon.Dock);
				Assert.Equal(Metrics.TitleAndRibbonTabHeight, Ribbon.Height);

				// the quick access toolbar menu's item shows the state and restores the ribbon
				CommandBarButton minimize = CustomizeMenu.Controls.OfType<CommandBarButton>().Single(c => c.Id == "MinimizeRibbon");
				bool enabled, check;
				// The check state mirrors RibbonMinimized, so the item reads as checked while the
				// ribbon is minimized.
				CommandBarManager.GetControlState(minimize, out enabled, out check);
				Assert.True(check);
				// Running the item turns minimizing off, so this test leaves the ribbon expanded
				// for the tests that follow.
				EventDispatcher.RaiseExecuteCommandAsync(minimize);
				Assert.False(UIEnvironment.RibbonMinimized);
				Assert.Equal(FullHeight, Ribbon.Height);
			});
		}

		[Fact]
		public void J11_ClickOutsideClosesPoppedOutRibbonToFullWidthButClickOnItDoesNot()
		{
			App.Do(() =>
			{
				// An auto-hide tool window docked right adds an auto-hide strip at the form's
				// edge, which the full-width assertion below depends on.
				var pinned = new ToolWindow("J11Pinned", new ListBox(), "J11Pinned") { AutoHide = true };
				UIEnvironment.Windows.Add(pinned, DockStyle.Right);
				// showing the backstage brings it to the front, which changes the child order
				UIEnvironment.BackstageVisible = true;
				UIEnvironment.BackstageVisible = false;
				UIEnvironment.ActiveRibbonTab = App.Home;
				UIEnvironment.RibbonMinimized = true;
				try
				{
					App.Click(Ribbon, HomeTab);
					// A click on the popped-out ribbon itself passes through (false) and keeps it
					// floating.
					Assert.False(Filter(Ribbon.Handle, WM_LBUTTONDOWN));
					Assert.Equal(DockStyle.None, Ribbon.Dock);
					// swallowed, so it does not act on what lies under it
					Assert.True(Filter(App.Form.MdiClient.Handle, WM_LBUTTONDOWN));
					Assert.Equal(DockStyle.Top, Ribbon.Dock);
					// docked above the auto-hide strip, not beside it
					Assert.Equal(App.Form.ClientSize.Width, Ribbon.Width);
				}
				finally
				{
					// Restored in finally, so a failed assertion does not leave the ribbon
					// minimized or the tool window open.
					UIEnvironment.RibbonMinimized = false;
					pinned.Close();
				}
			});
		}

		[Fact]
		public void J12_CustomizeMenuTogglesACandidateOnTheQuickAccessToolbar()
		{
			App.Do(() =>
			{
				ToolBar qat = Ribbon.QuickAccessToolbar;
				Control customize = Ribbon.Controls.OfType<QACHostControl>().Single();
				// The customize menu holds exactly one button group, which lists the quick access
				// candidates.
				CommandBarButtonGroup candidates = CustomizeMenu.Controls.OfType<CommandBarButtonGroup>().Single();
				var undo = new CommandBarButton("J12Undo", "Undo") { DefaultEnabled = true };
				// Raises DisplayCommandGroup to get the listed items and reads the check mark of
				// the one tagged with undo. Single throws if undo is not listed exactly once.
				Func<bool> listedChecked = () => EventDispatcher.RaiseDisplayCommandGroup(candidates).Single(i => i.Tag == undo).IsChecked;
				UIEnvironment.QuickAccessCandidates.Add(undo);
				try
				{
					// The width is recorded before the toggle, so the toolbar can be shown to grow
					// and then shrink back to exactly this value.
					int width = qat.PreferredWidth;
					Assert.False(listedChecked());
					// A click on the candidate adds it to the toolbar, and the customize button
					// moves to sit one pixel past the toolbar's right edge.
					EventDispatcher.RaiseCommandGroupClick(candidates, undo);
					Assert.True(listedChecked());
					Assert.Contains(qat.Items, i => i.Control == undo);
					Assert.True(qat.PreferredWidth > width);
					Assert.Equal(qat.Right + 1, customize.Left);

					EventDispatcher.RaiseCommandGroupClick(candidates, undo);
					Assert.False(listedChecked());
					Assert.DoesNotContain(qat.Items, i => i.Control == undo);
					Assert.Equal(width, qat.PreferredWidth);
				}
				finally
				{
					// Cleanup removes undo from both collections whether or not the assertions
					// passed.
					UIEnvironment.QuickAccessToolBar.Controls.Remove(undo);
					UIEnvironment.QuickAccessCandidates.Remove(undo);
				}
			});
		}

		[Fact]
		public void J12_AToolBarReEnabledDrawsItsItemsEnabledAndAVerticalOneDividesInTheGap()
		{
			App.Do(() =>
			{
				var bar = new CommandBar("J12bar");
				int ran = 0;
				var off = new CommandBarButton("J12off", "Off");
				off.ExecuteCommand += (s, e) => ran++;
				// Item order: a header, a button with no DefaultEnabled (so disabled), a separator
				// and an enabled button. The indexes used below rely on this order.
				bar.Controls.Add(new CommandBarHeader("Head"));
				bar.Controls.Add(off);
				bar.Controls.Add(new CommandBarSeparator());
				bar.Controls.Add(new CommandBarButton("J12on", "On") { DefaultEnabled = true });
				using (var toolBar = (ToolBar)CommandBarManager.Instance.CreateStandAloneToolBar(bar))
				{
					// Each change is followed by UpdateUI, so the toolbar goes through both the
					// disabled and the re-enabled state before item 0 is checked.
					bar.Enabled = false;
					CommandBarManager.Instance.UpdateUI();
					bar.Enabled = true;
					CommandBarManager.Instance.UpdateUI();
					Assert.True(toolBar.Items[0].Enabled);

					// a disabled button does not run when clicked
					App.Click(toolBar, new Point(toolBar.Items[1].X + 5, 10));
					Assert.Equal(0, ran);

					// vertically the divider lies in the gap below its item, across the bar
					toolBar.Size = new Size(60, 200);
					toolBar.GradientBackground = false;
					toolBar.Horizontal = false;
					using (var bmp = new Bitmap(60, 200))
					{
						using (Graphics g = Graphics.FromImage(bmp))
						{
							g.Clear(Color.White);
							// OnPaint is invoked by reflection to draw the bar onto a bitmap that
							// was cleared to white.
							typeof(Control).GetMethod("OnPaint", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(toolBar, new object[] { new PaintEventArgs(g, toolBar.ClientRectangle) });
						}
						// The gap begins at the bottom of item 1 (its Y plus the item height). If
						// Y is 30 and the height is 24, rows 54 onward, one separator width deep,
						// are searched in column 30 for a pixel that is not white.
						int gap = toolBar.Items[1].Y + Metrics.ToolBarHeight;
						Assert.Contains(Enumerable.Range(gap, Metrics.ToolBarSeparatorWidth), y => bmp.GetPixel(30, y).ToArgb() != Color.White.ToArgb());
					}
				}
			});
		}

		[Fact]
		public void J13_AltShowsTabKeytipsALetterOpensTheTabAndAnotherRunsItsControl()
		{
			App.Do(() =>
			{
				// Starting from View makes the switch to Home by H observable.
				UIEnvironment.ActiveRibbonTab = App.View;
				Alt();
				// After Alt the tab keytips are shown, including F for the File tab. H is
				// swallowed (true) and opens Home, whose controls then show their own keytips,
				// such as P.
				Assert.Contains("F", Keytips);
				Assert.True(Key(Keys.H));
				Assert.Same(App.Home, UIEnvironment.ActiveRibbonTab);
				Assert.Contains("P", Keytips);
				int pasted = App.PasteCount;
				// P runs Paste, and running a command clears every keytip.
				Assert.True(Key(Keys.P));
				Assert.Equal(pasted + 1, App.PasteCount);
				Assert.Empty(Keytips);
			});
		}

		[Fact]
		public void J13_EscStepsBackAndOtherKeysLeaveOrAreSwallowed()
		{
			App.Do(() =>
			{
				UIEnvironment.ActiveRibbonTab = App.Home;
				Alt();
				Key(Keys.H);
				// The first Esc goes back from Home's control keytips to the tab keytips. The
				// second Esc leaves keytip mode.
				Assert.True(Key(Keys.Escape));
				Assert.Contains("H", Keytips);
				Assert.DoesNotContain("P", Keytips);
				Assert.True(Key(Keys.Escape));
				Assert.Empty(Keytips);

				// a letter without a keytip is swallowed; another key leaves and passes on
				Alt();
				// Q has no keytip but is still swallowed, and the keytips stay. Left is not
				// swallowed (false) and ends keytip mode.
				Assert.True(Key(Keys.Q));
				Assert.NotEmpty(Keytips);
				Assert.False(Key(Keys.Left));
				Assert.Empty(Keytips);

				// Alt released after another key shows nothing
				Filter(App.Form.Handle, WM_SYSKEYDOWN, Keys.Menu);
				Filter(App.Form.Handle, WM_SYSKEYDOWN, Keys.F4);
				Filter(App.Form.Handle, WM_SYSKEYUP, Keys.Menu);
				Assert.Empty(Keytips);
			});
		}

		/// <summary>
		/// Counts runs of the backstage Run button. InBackstage sets it to zero before each test's
		/// steps.
		/// </summary>
		static int _backstageRuns;

		/// <summary>Opens the File tab with a button and two pages, runs the steps, removes them again.</summary>
		static void InBackstage(Action<Backstage, CommandBarCustomControl, CommandBarCustomControl> steps)
		{
			App.Do(() =>
			{
				// The fresh Run button is added to the application menu first, ahead of two pages
				// that each host a Panel. The arrow-key tests rely on this order.
				var run = new CommandBarButton("J16Run", "Run") { DefaultEnabled = true };
				run.ExecuteCommand += (s, e) => _backstageRuns++;
				var info = new CommandBarCustomControl("J16Info", "Info", new Panel());
				var more = new CommandBarCustomControl("J16More", "More", new Panel());
				CommandBarControl[] added = { run, info, more };
				foreach (CommandBarControl c in added)
					UIEnvironment.ApplicationMenu.Controls.Add(c);
				_backstageRuns = 0;
				try
				{
					App.Click(Ribbon, FileTab);
					// Single throws unless exactly one Backstage is a child of the form once File
					// has been clicked.
					steps(App.Form.Controls.OfType<Backstage>().Single(), info, more);
				}
				finally
				{
					foreach (CommandBarControl c in added)
						UIEnvironment.ApplicationMenu.Controls.Remove(c);
					// The active page is cleared and the backstage hidden, so the next test opens
					// the backstage from a clean state.
					UIEnvironment.ApplicationMenu.ActiveBackstageControl = null;
					UIEnvironment.BackstageVisible = false;
				}
			});
		}

		static Point Item(Backstage backstage, string id)
		{
			BackstageItem item = backstage.Items.Single(i => i.Control.Id == id);
			// Click point in the middle of the backstage's left item column, at the vertical
			// centre of the item with that id.
			return new Point(Metrics.BackstageTabAreaWidth / 2, item.Pos + item.Height / 2);
		}

		static CommandBarControl ActivePage => UIEnvironment.ApplicationMenu.ActiveBackstageControl;

		[Fact]
		public void J16_FileShowsBackstageWhereButtonsRunPagesOpenArrowsMoveAndAnotherTabLeaves()
		{
			InBackstage((backstage, info, more) =>
			{
				Assert.True(backstage.Visible);
				Assert.True(Ribbon.SelectedTab.IsBackstageTab);
				// Clicking a page makes it the active page and puts its control into the
				// backstage.
				App.Click(backstage, Item(backstage, "J16Info"));
				Assert.Same(info, ActivePage);
				Assert.Same(backstage, info.Control.Parent);
				App.Click(backstage, Item(backstage, "J16Run"));
				Assert.Equal(1, _backstageRuns);
				// Down moves from Info to More. Only the active page's control stays parented, so
				// Info's control loses its parent.
				Press(backstage, Keys.Down);
				Assert.Same(more, ActivePage);
				Assert.Same(backstage, more.Control.Parent);
				Assert.Null(info.Control.Parent);

				// Clicking a normal tab leaves the backstage and selects that tab.
				App.Click(Ribbon, HomeTab);
				Assert.False(UIEnvironment.BackstageVisible);
				Assert.False(backstage.Visible);
				Assert.Same(App.Home, Ribbon.SelectedTab.RibbonTab);
			});
		}

		[Fact]
		public void J16_ArrowsStopAtTheEndsAndOnlyFocusButtonsAndFileAgainLeaves()
		{
			InBackstage((backstage, info, more) =>
			{
				App.Click(backstage, Item(backstage, "J16More"));
				// More is the last item, so Down keeps it. Up goes to Info.
				Press(backstage, Keys.Down);
				Assert.Same(more, ActivePage);
				Press(backstage, Keys.Up);
				Assert.Same(info, ActivePage);
				// A second Up stays on Info instead of moving to or running the Run button above
				// it, so the run count remains zero.
				Press(backstage, Keys.Up);
				Assert.Same(info, ActivePage);
				Assert.Equal(0, _backstageRuns);

				// Clicking File again while the backstage is open closes it.
				App.Click(Ribbon, FileTab);
				Assert.False(UIEnvironment.BackstageVisible);
			});
		}

		/// <summary>
		/// Stub options page that counts calls to Apply, Reset and SetDefault. Apply and Reset
		/// clear Modified, the Errors field is what HasErrors reports, and Caption and Description
		/// repeat the id.
		/// </summary>
		class Page : IOptionsPage
		{
			public Page(string id, string group)
			{
				Id = id;
				GroupCaption = group;
			}

			public string Id { get; }
			public string Caption => Id;
			public string GroupCaption { get; }
			public string Description => Id;
			public Control PageControl { get; } = new UserControl();
			public bool Modified { get; set; }
			public bool Errors;
			public int Applied, Resets, Defaults;
			public bool HasErrors() => Errors;
			public void Apply() { Applied++; Modified = false; }
			public void Reset() { Resets++; Modified = false; }
			public void SetDefault() => Defaults++;
		}

		/// <summary>
		/// Opens the modal options dialog at the page and runs the steps on it from inside its
		/// message loop; closes it if the steps did not.
		/// </summary>
		static void InOptions(string id, Action<OptionsForm> steps, params Page[] pages)
		{
			App.Do(() =>
			{
				// Pages are registered before the dialog opens and removed in finally once it has
				// closed.
				foreach (Page p in pages)
					UIEnvironment.ApplicationMenu.OptionsPages.Add(p);
				Exception error = null;
				// LaunchOptionsPage blocks in the modal dialog's message loop, so the steps are
				// posted first with BeginInvoke and run once that loop pumps. Exceptions are
				// caught inside the loop and kept in error.
				App.Form.BeginInvoke(new Action(() =>
				{
					OptionsForm form = Application.OpenForms.OfType<OptionsForm>().Single();
					try
					{
						steps(form);
					}
					catch (Exception ex)
					{
						error = ex;
					}
					// The dialog is closed if the steps left it open, so LaunchOptionsPage can
					// return.
					if (form.Visible)
						form.Close();
				}));
				try
				{
					UIEnvironment.ApplicationMenu.LaunchOptionsPage(id);
				}
				finally
				{
					foreach (Page p in pages)
						UIEnvironment.ApplicationMenu.OptionsPages.Remove(p);
				}
				// A failure inside the dialog is rethrown here, after the dialog has closed, with
				// the original exception kept as the inner exception.
				if (error != null)
					throw new Exception("in the options dialog", error);
			});
		}

		/// <summary>
		/// Finds the button by its Name among all descendants of the form and clicks it in code.
		/// Single throws if the name is missing or duplicated.
		/// </summary>
		static void Click(Form form, string button) => All(form).OfType<Button>().Single(b => b.Name == button).PerformClick();

		[Fact]
		public void J17_LaunchOptionsPageShowsPagesByGroupAtTheNamedOneAndOkAppliesModified()
		{
			Page a = new Page("J17A", "J17 One"), b = new Page("J17B", "J17 Two"), c = new Page("J17C", "J17 One"), bad = new Page("J17Bad", "J17 Two");
			InOptions("J17B", form =>
			{
				CustomListBox list = All(form).OfType<CustomListBox>().Single();
				// Pages are listed under their group header. Groups appear in the order their
				// first page was added, and pages keep the order they were added, so C follows A
				// under the first group.
				Assert.Equal(new[] { "J17 One", "J17A", "J17C", "J17 Two", "J17B", "J17Bad" }, list.Items.Select(i => i.Caption).ToArray());
				// The dialog opens on the named page, and that page's control is hosted in the
				// dialog.
				Assert.Same(b, list.SelectedItem.Tag);
				Assert.NotNull(b.PageControl.Parent);
				c.Modified = true;
				// bad is modified but reports errors, so OK applies only C. The counts are read
				// after InOptions returns.
				bad.Modified = bad.Errors = true;
				Click(form, "buttonOK");
			}, a, b, c, bad);
			Assert.Equal(1, c.Applied);
			Assert.Equal(0, a.Applied + b.Applied + bad.Applied);
		}

		[Fact]
		public void J17_ModifiedPageIsMarkedItsButtonsCallItAndCancelDoesNotApply()
		{
			Page a = new Page("J17D", "J17 Three"), b = new Page("J17E", "J17 Three");
			InOptions("J17D", form =>
			{
				CustomListBox list = All(form).OfType<CustomListBox>().Single();
				Button apply = All(form).OfType<Button>().Single(x => x.Name == "buttonApply");
				// Opening the dialog on a page resets that page once, and Apply stays disabled
				// while nothing is modified.
				Assert.Equal(1, a.Resets);
				Assert.False(apply.Enabled);
				a.Modified = true;
				// Raising Idle updates the marks. Items[1] is page D because Items[0] is its group
				// header, and a modified page gets a trailing asterisk in the list and in the
				// dialog's title.
				Application.RaiseIdle(EventArgs.Empty);
				Assert.Equal("J17D*", list.Items[1].Caption);
				Assert.EndsWith("*", form.Text);
				Assert.True(apply.Enabled);

				// Reset calls the page's Reset a second time. After Idle the asterisk is gone and
				// Apply is disabled again.
				Click(form, "buttonReset");
				Assert.Equal(2, a.Resets);
				Application.RaiseIdle(EventArgs.Empty);
				Assert.Equal("J17D", list.Items[1].Caption);
				Assert.False(apply.Enabled);
				Click(form, "buttonDefault");
				Assert.Equal(1, a.Defaults);

				a.Modified = b.Modified = true;
				Application.RaiseIdle(EventArgs.Empty);
				// With both pages modified, Apply applies the page being shown and not B. Cancel
				// then closes without applying B, as the assertion after the dialog confirms.
				Click(form, "buttonApply");
				Assert.Equal(1, a.Applied);
				Assert.Equal(0, b.Applied);
				Click(form, "buttonCancel");
			}, a, b);
			Assert.Equal(0, b.Applied);
		}
	}
}
