/*
 * Exercises the ribbon through the UIEnvironment API. Tests add tabs, groups and commands, call
 * Idle to run the update pass that rebuilds what changed, and then read the result from the ribbon
 * controller's layout and states or click at the centre of a control's rectangle. Keys and mouse
 * messages go through Application.FilterMessage. Private fields such as the ribbon's scroll and
 * caption buttons are reached by reflection. Dispose runs after every test: it closes popups,
 * removes the tabs and the contextual group the tests added, selects Home again and pumps the
 * message loop, so each test starts from the same ribbon.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using ABB.Robotics.RobotStudio.Environment;
using ValleTia.EnvironmentAPI;
using Xunit;
using static ABB.Robotics.RobotStudio.Environment.RibbonControlLayout;

namespace ValleTia.StudioAppFramework.Tests
{
	/// <summary>Ribbon (J3-J10, J14, J15): tabs, groups, commands, menus, galleries, combo boxes, hosted controls, screen tips, help and caption buttons.</summary>
	public class RibbonTests : IDisposable
	{
		/// <summary>
		/// Flags for reading private instance fields by reflection.
		/// </summary>
		const BindingFlags Any = BindingFlags.Instance | BindingFlags.NonPublic;

		public void Dispose()
		{
			App.Do(() =>
			{
				Popups.CloseAllPopups(false);
				// Matches ids of J followed by 3 to 9 or by 10, with at most one non-digit after
				// that, so "J4b", "J3f" and "J10" are removed but "J12" is not.
				foreach (RibbonTab t in UIEnvironment.RibbonTabs.Where(t => Regex.IsMatch(t.Id, @"^J([3-9]|10)\D?$")).ToList())
					UIEnvironment.RibbonTabs.Remove(t);
				foreach (RibbonContextualTabGroup g in UIEnvironment.RibbonContextualTabGroups.Where(g => g.Caption == "J3 tools").ToList())
				{
					// The group is hidden before it is removed, and hiding is what takes its tabs
					// off the ribbon.
					g.Visible = false;
					UIEnvironment.RibbonContextualTabGroups.Remove(g);
				}
				UIEnvironment.ActiveRibbonTab = App.Home;
				// Idle rebuilds after the removals, and Settle lets closing popups finish fading
				// before the next test.
				Idle();
				Settle();
			});
		}

		static RibbonControl Ribbon => App.Form.RibbonControl;

		static PopupManager Popups => PopupManager.FromForm(App.Form);

		static PopupMenu Menu => (PopupMenu)Popups.ActivePopup;

		/// <summary>What the API runs on idle: command states, and a rebuild of what changed.</summary>
		static void Idle() => Setup.WindowManager.UpdateUI();

		/// <summary>
		/// Enabled by default. The help id is the id plus "Help", which the F1 test expects back. A
		/// blank 16 by 16 image is set, and a handler is hooked up only when run is given.
		/// </summary>
		static CommandBarButton Button(string id, Action run = null)
		{
			var b = new CommandBarButton(id, id) { DefaultEnabled = true, HelpId = id + "Help", Image = new Bitmap(16, 16) };
			if (run != null)
				b.ExecuteCommand += (s, e) => run();
			return b;
		}

		/// <summary>Adds a tab with one group holding the controls and makes it the active tab.</summary>
		static RibbonGroup Tab(string id, params CommandBarControl[] controls)
		{
			// The group id is the tab id plus "Group". The group is returned so callers can set
			// control layouts on it.
			var group = new RibbonGroup(id + "Group", id);
			foreach (CommandBarControl c in controls)
				group.Controls.Add(c);
			var tab = new RibbonTab(id, id);
			tab.Groups.Add(group);
			UIEnvironment.RibbonTabs.Add(tab);
			UIEnvironment.ActiveRibbonTab = tab;
			return group;
		}

		/// <summary>
		/// An empty rectangle means the control is not laid out, for example after it is hidden.
		/// </summary>
		static Rectangle Rect(CommandBarControl c) => Ribbon.Controller.GetControlRect(c);

		static void Click(CommandBarControl c, int dx = 0, int dy = 0)
		{
			Rectangle r = Rect(c);
			// The check comes first, so a missing control fails the test instead of clicking
			// whatever lies at an empty point. dx and dy shift the point from the centre, which
			// the split popup test uses.
			Assert.False(r.IsEmpty);
			App.Click(Ribbon, new Point(r.X + r.Width / 2 + dx, r.Y + r.Height / 2 + dy));
		}

		static ControlState State(CommandBarControl c) => Ribbon.Controller.ControlStates[c];

		/// <summary>
		/// Returns null when the tab has no tab info, as for a hidden tab or a tab of a hidden
		/// contextual group.
		/// </summary>
		static RibbonTabInfo TabInfo(RibbonTab t) => Ribbon.RibbonTabs.SingleOrDefault(i => i.RibbonTab == t);

		/// <summary>A message as the message loop hands it to the filters first; true when one swallowed it.</summary>
		static bool Send(Control to, int msg, Keys key = Keys.None)
		{
			// Unlike PreFilterMessage on a single manager, FilterMessage passes the message to
			// every registered filter.
			Message m = Message.Create(to.Handle, msg, (IntPtr)key, IntPtr.Zero);
			return Application.FilterMessage(ref m);
		}

		/// <summary>
		/// 0x100 is WM_KEYDOWN, sent to the main form.
		/// </summary>
		static bool Key(Keys key) => Send(App.Form, 0x100, key);

		/// <summary>Moves over the menu item with the text and releases the left button there.</summary>
		static void Choose(PopupMenu menu, string text)
		{
			// Takes the first item with exactly this text, hovers at x = 30 on its middle row,
			// then sends 0x202 (WM_LBUTTONUP) to the menu.
			MenuItem item = menu.Items.First(i => i.Text == text);
			App.Mouse(menu, "OnMouseMove", new Point(30, item.Pos + item.Height / 2), 0);
			Send(menu, 0x202);
		}

		/// <summary>
		/// Reads one of the ribbon's private InertButton fields by name, such as its scroll, help
		/// or close buttons.
		/// </summary>
		static InertButton RibbonButton(string field) => (InertButton)typeof(RibbonControl).GetField(field, Any).GetValue(Ribbon);

		static void Click(InertButton b) => App.Click(Ribbon, new Point(b.Rect.X + b.Rect.Width / 2, b.Rect.Y + b.Rect.Height / 2));

		/// <summary>Lets fading popups finish closing (their timers run on the message loop).</summary>
		static void Settle()
		{
			// Thirty rounds of a 10 ms sleep and DoEvents pump the loop for about 300 ms.
			for (int i = 0; i < 30; i++)
			{
				Thread.Sleep(10);
				Application.DoEvents();
			}
		}

		/// <summary>Gives the window this size; a second set makes up for height the window takes off a set.</summary>
		static void Resize(Size size)
		{
			App.Form.Size = size;
			// For example, asking for 600 and getting 580 sets 620, which ends at 600 if the same
			// 20 pixels are taken again.
			App.Form.Size = new Size(size.Width, 2 * size.Height - App.Form.Height);
		}

		/// <summary>
		/// Compares the group's current item list by reference with its size variants: L for large,
		/// M for medium, S for small, and C for any other list, the collapsed one.
		/// </summary>
		static string Size(RibbonGroupInfo g) => g.Items == g.ItemsLarge ? "L" : g.Items == g.ItemsMedium ? "M" : g.Items == g.ItemsSmall ? "S" : "C";

		[Fact]
		public void TabsFollowTheApiAndAClickSwitchesThem()
		{
			App.Do(() =>
			{
				// new tabs (not the hidden one), and a contextual group's tabs with its header once it is visible
				var tools = new RibbonContextualTabGroup("J3 tools", Color.Orange);
				var format = new RibbonTab("J3f", "Format");
				tools.RibbonTabs.Add(format);
				UIEnvironment.RibbonContextualTabGroups.Add(tools);
				RibbonTab a = new RibbonTab("J3a", "Alpha"), hidden = new RibbonTab("J3h", "Hidden") { Visible = false };
				UIEnvironment.RibbonTabs.Add(a);
				UIEnvironment.RibbonTabs.Add(hidden);
				tools.Visible = true;
				Idle();
				// A tab with Visible false gets no tab info.
				Assert.Null(TabInfo(hidden));
				Assert.Same(tools, TabInfo(format).ContextGroup.Group);
				// showing the group again rebuilds only the contextual tabs; the others still count
				var builder = (RibbonBuilder)typeof(RibbonControl).GetField("_ribbonBuilder", Any).GetValue(Ribbon);
				int minWidth = builder.MinTabsWidth;
				tools.Visible = false;
				tools.Visible = true;
				Assert.Equal(minWidth, builder.MinTabsWidth);

				var changes = new List<string>();
				// Records each change of the active tab, so a single click must produce exactly
				// one change, to J3a.
				EventHandler changed = (s, e) => changes.Add(UIEnvironment.ActiveRibbonTab.Id);
				UIEnvironment.ActiveRibbonTabChanged += changed;
				RibbonTabInfo tab = TabInfo(a);
				// 8 pixels below the title bar falls inside the tab strip.
				App.Click(Ribbon, new Point(tab.Pos + tab.Width / 2, Metrics.TitleBarHeight + 8));
				UIEnvironment.ActiveRibbonTabChanged -= changed;
				Assert.Equal(new[] { "J3a" }, changes);
				Assert.Same(a, Ribbon.SelectedTab.RibbonTab);

				a.Caption = "Beta";
				a.Flash = true;
				// The caption change and the flash request reach the tab info only after Idle.
				Idle();
				Assert.Equal("Beta", TabInfo(a).Text);
				Assert.Equal(1, TabInfo(a).FlashDelta);
				a.Flash = false;

				// hiding the group takes its tabs away, and the selection off them
				UIEnvironment.ActiveRibbonTab = format;
				tools.Visible = false;
				Assert.Null(TabInfo(format));
				Assert.Same(a, Ribbon.SelectedTab.RibbonTab);

				// narrow, the tabs give up width
				a.Caption = "J3 a tab with a caption long enough to squeeze the others";
				Idle();
				Size size = App.Form.Size;
				// At 420 pixels wide, at least one tab must be narrower than its preferred width.
				// The old size is restored afterwards.
				Resize(new Size(420, size.Height));
				Assert.Contains(Ribbon.RibbonTabs, t => t.Width < t.PreferredWidth);
				Resize(size);
			});
		}

		[Fact]
		public void GroupsShrinkInTheirCompactingOrderAsTheWindowNarrows()
		{
			App.Do(() =>
			{
				// nine buttons: large, three columns with text, three columns without
				RibbonGroup first = new RibbonGroup("J4first", "First"), second = new RibbonGroup("J4second", "Second");
				var tab = new RibbonTab("J4", "J4");
				foreach (RibbonGroup g in new[] { first, second })
				{
					for (int i = 0; i < 9; i++)
					{
						CommandBarButton b = Button(g.Id + i);
						g.Controls.Add(b);
						// The three layouts are given for the group's large, medium and small
						// forms.
						g.SetControlLayout(b, Large, SmallTriple, SmallTripleNoText);
					}
					tab.Groups.Add(g);
				}
				// Each entry shrinks its group by one step, so Second goes M, S, C before First
				// starts shrinking.
				tab.GroupCompactingOrder.AddRange(new[] { second, second, second, first, first, first });
				UIEnvironment.RibbonTabs.Add(tab);
				UIEnvironment.ActiveRibbonTab = tab;
				Size size = App.Form.Size;
				var seen = new List<string>();
				// The width falls from 1200 to 300 in steps of 10, and a size string is recorded
				// only when it differs from the last one.
				for (int w = 1200; w >= 300; w -= 10)
				{
					Resize(new Size(w, size.Height));
					string sizes = string.Concat(Ribbon.SelectedTab.Groups.Select(Size));
					if (seen.LastOrDefault() != sizes)
						seen.Add(sizes);
				}
				Resize(size);
				// (both collapsed needs less width than the ribbon has before it hides)
				Assert.Equal(new[] { "LL", "LM", "LS", "LC", "MC" }, seen);
			});
		}

		[Fact]
		public void ColumnControlsAfterALargeButtonFrameTheirRow()
		{
			App.Do(() =>
			{
				CommandBarButton large = Button("J4large"), left = Button("J4left"), right = Button("J4right");
				RibbonGroup group = Tab("J4c", large, left, right);
				group.SetControlLayout(left, SmallColumn, SmallColumn, SmallColumn);
				group.SetControlLayout(right, SmallColumn, SmallColumn, SmallColumn);
				Idle();
				List<RibbonItemInfo> items = Ribbon.SelectedTab.Groups[0].ItemsLarge;
				// In the large layout the two column buttons form one row item, whose right edge
				// must equal the right button's.
				RibbonItemInfo row = items.Single(i => i.Type == RibbonItemType.Group);
				Assert.Equal(items.Single(i => i.Control == right).Rect.Right, row.Rect.Right);
			});
		}

		[Fact]
		public void ACollapsedGroupOpensAsAPopupAndTooManyGroupsScroll()
		{
			App.Do(() =>
			{
				var tab = new RibbonTab("J4b", "J4b");
				int runs = 0;
				bool enabled = true;
				// Nine groups of three large buttons, which cannot all fit at 320 pixels wide. All
				// 27 buttons increment the same runs counter.
				for (int i = 0; i < 9; i++)
				{
					var g = new RibbonGroup("J4g" + i, "Group " + i);
					foreach (string id in new[] { "J4run" + i, "J4more" + i, "J4last" + i })
					{
						CommandBarButton b = Button(id, () => runs++);
						g.Controls.Add(b);
						g.SetControlLayout(b, Large, Large, Large);
					}
					tab.Groups.Add(g);
				}
				UIEnvironment.RibbonTabs.Add(tab);
				UIEnvironment.ActiveRibbonTab = tab;
				Size size = App.Form.Size;
				Resize(new Size(320, size.Height));
				RibbonGroupInfo group = Ribbon.SelectedTab.Groups[0];
				// At 320 pixels wide the first group is collapsed and uses its collapsed item
				// list.
				Assert.Same(group.ItemsCollapsed, group.Items);

				CommandBarButton run = CommandBarButton.FromID("J4run0");
				// The enabled flag drives the state of J4run0, so toggling it and calling Idle
				// shows that the popup's own controller, read by reflection, follows the updates.
				run.UpdateCommandUI += (s, e) => e.Enabled = enabled;
				Click(group.Items[0].Control);
				var popup = (RibbonGroupPopup)Popups.ActivePopup;
				var controller = (RibbonController)typeof(RibbonGroupPopup).GetField("_controller", Any).GetValue(popup);
				enabled = false;
				Idle();
				Assert.False(controller.ControlStates[run].Enabled);
				enabled = true;
				Idle();
				Rectangle r = controller.GetControlRect(run);
				// The popup's rectangle is in popup coordinates. Running the command also closes
				// the popup.
				App.Click(popup, new Point(r.X + r.Width / 2, r.Y + r.Height / 2));
				Assert.Equal(1, runs);
				Assert.Null(Popups.ActivePopup);

				// the right scroll button moves the groups left
				Rectangle last = Rect(Ribbon.SelectedTab.Groups[8].Items[0].Control);
				Click(RibbonButton("_rightRibbonScrollButton"));
				Assert.True(Ribbon.SelectedTab.ScrollPos > 0);
				Assert.True(Rect(Ribbon.SelectedTab.Groups[8].Items[0].Control).X < last.X);
				Assert.NotNull(RibbonButton("_leftRibbonScrollButton"));
				Resize(size);
			});
		}

		[Fact]
		public void ButtonsRunTheirCommandsAndShowTheirState()
		{
			App.Do(() =>
			{
				var log = new List<string>();
				bool check = false;
				CommandBarButton run = Button("J5run", () => log.Add("run")), box = Button("J5box", () => check = !check);
				// run also reports check as its state, so it shows as checked after box toggles
				// check, even though it is not a check box.
				run.UpdateCommandUI += (s, e) => e.Checked = check;
				box.DisplayAsCheckBox = true;
				box.UpdateCommandUI += (s, e) => e.Checked = check;
				RibbonGroup group = Tab("J5", run, box);
				// The group's own button runs a command like any other, with the same executing
				// and executed events around it.
				group.Button = Button("J5dialog", () => log.Add("dialog"));
				EventHandler<ExecutingCommandEventArgs> executing = (s, e) => log.Add("executing " + e.Button.Id);
				EventHandler<ExecuteCommandEventArgs> executed = (s, e) => log.Add("executed " + e.Button.Id);
				UIEnvironment.ExecutingCommand += executing;
				UIEnvironment.ExecutedCommand += executed;
				Click(run);
				Click(group.Button);
				UIEnvironment.ExecutingCommand -= executing;
				UIEnvironment.ExecutedCommand -= executed;
				Assert.Equal(new[] { "executing J5run", "run", "executed J5run", "executing J5dialog", "dialog", "executed J5dialog" }, log);

				// No Idle is called between the click and the next asserts, so the click itself
				// refreshes the states.
				Assert.False(State(box).Checked);
				Click(box);
				Assert.True(check);
				Assert.True(State(box).Checked);
				Assert.True(State(run).Checked);

				// controls and groups added, renamed or hidden at run time
				CommandBarButton late = Button("J5late"), other = Button("J5other");
				group.Controls.Add(late);
				var extra = new RibbonGroup("J5extra", "Extra");
				extra.Controls.Add(other);
				// A group added to the active tab at run time must be laid out on the next Idle.
				UIEnvironment.ActiveRibbonTab.Groups.Add(extra);
				Idle();
				Assert.False(Rect(other).IsEmpty);
				late.Caption = "Later";
				Idle();
				Assert.Equal("Later", Ribbon.SelectedTab.Groups[0].Items.Single(i => i.Control == late).Text);
				late.Visible = false;
				Idle();
				Assert.True(Rect(late).IsEmpty);
			});
		}

		[Fact]
		public void DisabledOrCancelledCommandsDoNotRun()
		{
			App.Do(() =>
			{
				int runs = 0;
				bool enabled = false;
				CommandBarButton run = Button("J5off", () => runs++);
				run.UpdateCommandUI += (s, e) => e.Enabled = enabled;
				Tab("J5b", run);
				// The state comes from UpdateCommandUI, so a button that reports disabled does
				// nothing when clicked.
				Assert.False(State(run).Enabled);
				Click(run);
				Assert.Equal(0, runs);

				enabled = true;
				Idle();
				Assert.True(State(run).Enabled);
				// Setting Cancel in ExecutingCommand stops the command. Once the handler is
				// removed, the same click runs it.
				EventHandler<ExecutingCommandEventArgs> cancel = (s, e) => e.Cancel = true;
				UIEnvironment.ExecutingCommand += cancel;
				Click(run);
				UIEnvironment.ExecutingCommand -= cancel;
				Assert.Equal(0, runs);
				Click(run);
				Assert.Equal(1, runs);
			});
		}

		[Fact]
		public void MenusOpenRunTheirItemsAndFollowTheKeyboard()
		{
			App.Do(() =>
			{
				var log = new List<string>();
				var menu = new CommandBarPopup("J6menu", "Menu");
				var sub = new CommandBarPopup("J6sub", "Sub");
				sub.Controls.Add(Button("J6c", () => log.Add("c")));
				var recent = new CommandBarButtonGroup("J6recent");
				recent.DisplayCommandGroup += (s, e) => { e.AddItem("one", 1, false); e.AddItem("two", 2, true); };
				recent.ExecuteCommand += (s, e) => log.Add("tag " + e.Tag);
				// Item order: a, separator, b, a submenu, a header and a button group. The group
				// expands to "one" and "two", with "two" checked.
				foreach (CommandBarControl c in new CommandBarControl[] { Button("J6a", () => log.Add("a")), new CommandBarSeparator(), Button("J6b", () => log.Add("b")), sub, new CommandBarHeader("Recent"), recent })
					menu.Controls.Add(c);
				var split = new CommandBarPopup("J6split", "Split") { ClickButton = Button("J6click", () => log.Add("click")) };
				split.Controls.Add(Button("J6d"));
				var tall = new CommandBarPopup("J6tall", "Tall");
				for (int i = 0; i < 60; i++)
					tall.Controls.Add(Button("J6tall" + i));
				RibbonGroup group = Tab("J6", menu, split, tall);
				group.SetControlLayout(split, Large, Large, Large);
				Idle();

				Click(menu);
				// The separator shows as SeparatorAfter on J6a instead of as an item of its own.
				Assert.Equal(new[] { "J6a", "J6b", "Sub", "Recent", "one", "two" }, Menu.Items.Select(i => i.Text));
				Assert.True(Menu.Items[0].SeparatorAfter);
				Assert.True(Menu.Items[3].IsHeader);
				Assert.True(Menu.Items[5].Checked);
				Choose(Menu, "two");
				Assert.Null(Popups.ActivePopup);

				// Down twice and Enter runs the second item; Right opens a submenu
				Click(menu);
				Assert.True(Key(Keys.Down) && Key(Keys.Down) && Key(Keys.Return));
				Click(menu);
				Choose(Menu, "J6a");
				Click(menu);
				// The third Down reaches Sub and Right opens it. Down then selects c, and Return
				// runs it.
				Key(Keys.Down);
				Key(Keys.Down);
				Key(Keys.Down);
				Key(Keys.Right);
				Assert.Same(sub, Menu.CommandBarPopup);
				Key(Keys.Down);
				Key(Keys.Return);
				Assert.Equal(new[] { "tag 2", "b", "a", "c" }, log);

				// Esc closes the menu; so does a click outside it, which is swallowed
				Click(menu);
				Assert.True(Key(Keys.Escape));
				Assert.Null(Popups.ActivePopup);
				// Settle is called after each close, so the fading menu is gone before the next
				// Click opens it again.
				Settle();
				Click(menu);
				// 0x201 (WM_LBUTTONDOWN) on the status bar lies outside the menu and is swallowed.
				Assert.True(Send(App.Form.StatusBar, 0x201));
				Assert.Null(Popups.ActivePopup);
				Settle();

				// a split popup runs its button from the upper part and opens from the arrow
				Rectangle r = Rect(split);
				// For a height of 66 the centre is at 33, so the upper click lands 8 pixels below
				// the top and the lower one 6 pixels above the bottom.
				Click(split, 0, -r.Height / 2 + 8);
				Assert.Equal("click", log.Last());
				Assert.Null(Popups.ActivePopup);
				Click(split, 0, r.Height / 2 - 6);
				Assert.Same(split, Menu.CommandBarPopup);
				Popups.CloseAllPopups(false);

				// a menu taller than the screen allows scrolls
				Click(tall);
				// 60 items would need 60 item heights, so the menu is shorter than that and shows
				// a vertical scroll bar.
				Assert.True(Menu.Height < 60 * Metrics.MenuItemHeight);
				Assert.True(Menu.Controls.OfType<VScrollBar>().Single().Visible);
			});
		}

		[Fact]
		public void MenuMnemonicsRunTheirItemOnceAndSubmenusKeepThem()
		{
			App.Do(() =>
			{
				int alpha = 0, beta = 0, updates = 0;
				var menu = new CommandBarPopup("J6m", "Mnemonics");
				var sub = new CommandBarPopup("J6msub", "&Sub");
				sub.UpdateContent += (s, e) => updates++;
				sub.Controls.Add(new CommandBarButton("J6beta", "&Beta") { DefaultEnabled = true });
				CommandBarButton.FromID("J6beta").ExecuteCommand += (s, e) => beta++;
				menu.Controls.Add(new CommandBarButton("J6alpha", "&Alpha") { DefaultEnabled = true });
				CommandBarButton.FromID("J6alpha").ExecuteCommand += (s, e) => alpha++;
				menu.Controls.Add(sub);
				Tab("J6b", menu);

				// the key runs the item and goes no further (not typed into the focused control)
				Click(menu);
				// A is swallowed, runs Alpha once and closes the menu.
				Assert.True(Key(Keys.A));
				Assert.Equal(1, alpha);
				Assert.Null(Popups.ActivePopup);

				Click(menu);
				// S opens the submenu, which raises UpdateContent once. The item keeps its "&" in
				// Text.
				Assert.True(Key(Keys.S));
				Assert.Same(sub, Menu.CommandBarPopup);
				Assert.Equal(1, updates);
				Assert.Equal("&Beta", Menu.Items[0].Text);
				Assert.True(Key(Keys.B));
				Assert.Equal(1, beta);
			});
		}

		[Fact]
		public void GalleriesScrollOpenAndRunTheirItems()
		{
			App.Do(() =>
			{
				var ran = new List<string>();
				EventHandler<ExecuteCommandEventArgs> executed = (s, e) => ran.Add(e.Button.Id + " from " + e.PopupId);
				var gallery = new CommandBarGalleryPopup("J7g", "Gallery") { GalleryItemSize = new Size(32, 32) };
				for (int i = 0; i < 7; i++)
					gallery.GalleryControls.Add(Button("J7g" + i));
				Tab("J7", gallery).SetControlLayout(gallery, GalleryInGroup, GalleryInGroup, GalleryInGroup);
				Idle();
				UIEnvironment.ExecutedCommand += executed;
				Rectangle r = Rect(gallery);
				// A point 4 pixels in from the gallery's right edge, 30 pixels down, is clicked
				// twice to scroll before the first visible item is clicked.
				var down = new Point(r.Right - 4, r.Top + 30);
				App.Click(Ribbon, down);
				App.Click(Ribbon, down);
				// One item takes its 32 pixels plus padding on both sides, so half of that is the
				// centre of the leftmost item.
				int itemWidth = 32 + Metrics.GalleryPadding * 2;
				App.Click(Ribbon, new Point(r.Left + itemWidth / 2, r.Top + r.Height / 2));

				// "more" opens the whole gallery over the inline one
				App.Click(Ribbon, new Point(r.Right - 4, r.Top + 50));
				// The full gallery lists all seven items, and the keyboard moves through them.
				Assert.Equal(7, Menu.GalleryControl.Items.Count);
				Key(Keys.Down);
				Key(Keys.Down);
				Key(Keys.Return);
				UIEnvironment.ExecutedCommand -= executed;
				Assert.Equal(new[] { "J7g6 from J7g", "J7g3 from J7g" }, ran);
				Assert.Null(Popups.ActivePopup);

				// an item that loses its image is drawn without one
				foreach (CommandBarControl c in gallery.GalleryControls)
					c.Image = null;
				// This passes as long as drawing with the images gone completes without an
				// exception.
				using (var bmp = new Bitmap(Ribbon.Width, Ribbon.Height))
					Ribbon.DrawToBitmap(bmp, new Rectangle(Point.Empty, Ribbon.Size));

				// a separator on a fresh row starts no empty row, so the last row fits the height
				var rows = new CommandBarGalleryPopup("J7rows", "Rows") { GalleryItemSize = new Size(32, 32) };
				rows.GalleryControls.Add(new CommandBarSeparator());
				rows.GalleryControls.Add(Button("J7row"));
				using (var control = new GalleryControl(rows, null))
				{
					// The control is built on its own, outside the ribbon, and its last row must
					// end within its height.
					control.Build();
					Assert.True(control.Items.Last().Rect.Bottom <= control.Height);
				}
			});
		}

		[Fact]
		public void AComboBoxListsWhatDropDownFillsAndSetsTheChosenIndex()
		{
			App.Do(() =>
			{
				var combo = new CommandBarComboBox("J8", "Size");
				int dropDowns = 0, changes = 0;
				combo.DropDown += (s, e) =>
				{
					// DropDown empties and refills the items each time the list opens, so the list
					// shows exactly a, b and c.
					dropDowns++;
					combo.Items.Clear();
					foreach (string text in new[] { "a", "b", "c" })
						combo.Items.Add(new CommandBarComboBoxItem(text));
				};
				combo.SelectedIndexChanged += (s, e) => changes++;
				Tab("J8", combo);
				Click(combo);
				Assert.Equal(1, dropDowns);
				// The drop-down list is the first control of the active popup.
				var list = (ComboDropDownList)Popups.ActivePopup.Controls[0];
				Assert.Equal(3, list.Items.Count);
				Pick(list, 1);
				Assert.Equal(1, combo.SelectedIndex);
				Assert.Equal(1, changes);
				Assert.Null(Popups.ActivePopup);
			});
		}

		/// <summary>Moves over the list's row and releases the button there.</summary>
		static void Pick(ComboDropDownList list, int row)
		{
			// Rows are ItemHeight apart and the point is 2 pixels into the row: with a height of
			// 20, row 1 is at y = 22.
			var p = new Point(5, row * list.ItemHeight + 2);
			App.Mouse(list, "OnMouseMove", p, 0);
			App.Mouse(list, "OnMouseUp", p, 1);
		}

		[Fact]
		public void AComboBoxLeavesDisabledItemsOutAndKeepsTheIndexOfItsOwnList()
		{
			App.Do(() =>
			{
				// off has no DefaultEnabled, so item a, tied to it, is disabled and left out of
				// the list.
				var off = new CommandBarButton("J8off", "off");
				var combo = new CommandBarComboBox("J8b", "Size");
				foreach (CommandBarComboBoxItem item in new[] { new CommandBarComboBoxItem("a", off), new CommandBarComboBoxItem("b"), new CommandBarComboBoxItem("c") })
					combo.Items.Add(item);
				Tab("J8b", combo);
				Click(combo);
				var list = (ComboDropDownList)Popups.ActivePopup.Controls[0];
				Assert.Equal(2, list.Items.Count);
				Pick(list, 1);
				// Row 1 of the list is c, so the combo's index is 2 in its own items. Reopening
				// maps it back to row 1.
				Assert.Equal(2, combo.SelectedIndex);
				Settle();
				Click(combo);
				Assert.Equal(1, ((ComboDropDownList)Popups.ActivePopup.Controls[0]).SelectedIndex);
			});
		}

		[Fact]
		public void HostedControlsShowInTheirGroupOnlyOnTheirTab()
		{
			App.Do(() =>
			{
				var box = new TextBox { Width = 80 };
				Tab("J9", new CommandBarCustomControl("J9find", "Find", box), Button("J9next"));
				// While its tab is active, the hosted box is a child of the ribbon, below the tab
				// strip and left of the next button.
				Assert.Same(Ribbon, box.Parent);
				Rectangle next = Rect(CommandBarButton.FromID("J9next"));
				Assert.True(box.Top >= Metrics.TitleAndRibbonTabHeight && box.Right <= next.Left);
				UIEnvironment.ActiveRibbonTab = App.Home;
				Assert.Null(box.Parent);

				// in a toolbar, a hosted control sits after the items before it
				var text = new TextBox { Width = 40 };
				CommandBarButton save = Button("J9save");
				UIEnvironment.QuickAccessToolBar.Controls.Add(save);
				var hosted = new CommandBarCustomControl("J9qat", "Qat", text);
				UIEnvironment.QuickAccessToolBar.Controls.Add(hosted);
				ToolBar toolBar = Ribbon.QuickAccessToolbar;
				// The result is stored first and asserted only after the cleanup, so the toolbar
				// is emptied even when the check fails.
				bool placed = text.Parent == toolBar && text.Left >= Metrics.ToolBarButtonWidth;
				UIEnvironment.QuickAccessToolBar.Controls.Remove(save);
				UIEnvironment.QuickAccessToolBar.Controls.Remove(hosted);
				toolBar.Controls.Remove(text);
				Assert.True(placed);
			});
		}

		[Fact]
		public void ScreenTipsShowAfterADelayAndF1AsksForHelp()
		{
			var help = new List<string>();
			// CanShowHelp marks every help id as existing, and ShowHelp records the id that was
			// asked for.
			EventHandler<StudioAppFrameworkHost.HelpEventArgs> can = (s, e) => e.IdExists = true, show = (s, e) => help.Add(e.HelpId);
			CommandBarPopup menu = null;
			App.Do(() =>
			{
				StudioAppFrameworkHost.CanShowHelp += can;
				StudioAppFrameworkHost.ShowHelp += show;
				CommandBarButton button = Button("J10");
				button.HelpText = "Does J10";
				button.UpdateCommandUI += (s, e) => e.Enabled = false;
				// The button is always disabled, so the tracking handler supplies a disabled
				// reason for the screen tip.
				button.TrackCommandBarControl += (s, e) => e.DisabledReason = e.Enabled ? null : "Nothing to do";
				menu = new CommandBarPopup("J10menu", "Menu");
				menu.Controls.Add(Button("J10item"));
				Tab("J10", button, menu);
				Rectangle r = Rect(button);
				App.Mouse(Ribbon, "OnMouseMove", new Point(r.X + 4, r.Y + 4), 0);
			});
			// The sleep runs between the two App.Do calls, so the tip's delay can pass before it
			// is checked.
			Thread.Sleep(1500);
			App.Do(() =>
			{
				ScreenTip tip = ScreenTip.ActiveToolTip;
				Assert.True(tip != null && tip.Visible);
				// The tip's private text and disabled reason are read by reflection.
				Assert.Equal("Does J10", typeof(ScreenTip).GetField("_text", Any).GetValue(tip));
				Assert.Equal("Nothing to do", typeof(ScreenTip).GetField("_disabledReason", Any).GetValue(tip));
				Assert.True(Key(Keys.F1));
				Assert.Equal(new[] { "J10Help" }, help);
				App.Mouse(Ribbon, "OnMouseLeave", Point.Empty, 0);

				// F1 on a menu item
				Click(menu);
				// Down highlights the menu item, so F1 asks for that item's help id.
				Key(Keys.Down);
				Assert.True(Key(Keys.F1));
				StudioAppFrameworkHost.CanShowHelp -= can;
				StudioAppFrameworkHost.ShowHelp -= show;
				Assert.Equal(new[] { "J10Help", "J10itemHelp" }, help);
			});
		}

		[Fact]
		public void TheHelpButtonRunsTheHelpCommand()
		{
			App.Do(() =>
			{
				int runs = 0;
				// The old help command is kept and set back before the asserts.
				CommandBarControl old = StudioAppFrameworkHost.HelpCommand;
				StudioAppFrameworkHost.HelpCommand = Button("J14", () => runs++);
				// With a plain button as help command, the help button runs it. With a popup, it
				// opens the popup's menu.
				Click(RibbonButton("_helpButton"));
				var menu = new CommandBarPopup("J14menu", "Help");
				menu.Controls.Add(Button("J14about"));
				StudioAppFrameworkHost.HelpCommand = menu;
				Click(RibbonButton("_helpButton"));
				StudioAppFrameworkHost.HelpCommand = old;
				Assert.Equal(1, runs);
				Assert.Same(menu, Menu.CommandBarPopup);
			});
		}

		[Fact]
		public void TheCloseCaptionButtonRunsFileExit()
		{
			App.Do(() =>
			{
				var commands = new List<string>();
				// The command is recorded and cancelled, so the form stays open while the test
				// checks that the close button ran FileExit.
				EventHandler<ExecutingCommandEventArgs> keepOpen = (s, e) => { commands.Add(e.Button.Id); e.Cancel = true; };
				UIEnvironment.ExecutingCommand += keepOpen;
				Click(RibbonButton("_closeButton"));
				UIEnvironment.ExecutingCommand -= keepOpen;
				Assert.Equal(new[] { "FileExit" }, commands);
			});
		}
	}
}
