/*
 * Exercises document windows in the running framework. Each test adds DocumentWindows through
 * UIEnvironment.Windows, drives the tab groups by calling their protected mouse and key handlers
 * through reflection, and checks the resulting windows, groups, scroll offsets and popup menus.
 * Test bodies run on the UI thread through App.Do. Dispose runs after each test and puts the
 * shared main form back as it was, so tests can run in any order against the one started App.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using ABB.Robotics.RobotStudio.Environment;
using ValleTia.EnvironmentAPI;
using ValleTia.StudioAppFramework.Properties;
using Xunit;

namespace ValleTia.StudioAppFramework.Tests
{
	/// <summary>Documents (J22-J28): tabs, categories, tab groups, rename, full screen, zoom, notification bar, active window.</summary>
	public class DocumentTests : IDisposable
	{
		/// <summary>
		/// Finds the protected handlers and private fields the tests reach into. A member that is
		/// public is not matched by these flags.
		/// </summary>
		const BindingFlags Any = BindingFlags.Instance | BindingFlags.NonPublic;

		public void Dispose()
		{
			App.Do(() =>
			{
				PopupManager.FromForm(App.Form).CloseAllPopups();
				// Removes the windows whose id is three or more characters long, starts with "J2"
				// and has a third character of '2' or above, such as "J22a", "J28b" or "J22
				// document with a long caption 3". ToList copies the matches first because
				// removing from Windows while enumerating it would change the collection being
				// iterated.
				foreach (Window w in UIEnvironment.Windows.Where(w => w.Id.Length > 2 && w.Id.StartsWith("J2") && w.Id[2] >= '2').ToList())
					UIEnvironment.Windows.Remove(w);
				// Restores the shared state tests change, so the next test starts with no
				// notification bar, ungrouped documents, a default zoom of 1.0 and the Home tab
				// active.
				Setup.WindowManager.HideNotificationArea();
				UIEnvironment.GroupDocumentWindows = false;
				UIEnvironment.DefaultWindowZoom = 1.0;
				UIEnvironment.ActiveRibbonTab = App.Home;
			});
		}

		static DocumentWindow Add(string id, string category = null, bool locked = false)
		{
			// The id is also passed as the caption, so tab captions equal ids. A null category
			// adds the document without a category.
			var w = new DocumentWindow(id, new TextBox(), id) { Category = category, Locked = locked };
			UIEnvironment.Windows.Add(w);
			return w;
		}

		static MdiClientEx Mdi => WindowManager.MdiClient;

		static MdiTabGroup Group(Window w) => Mdi.GetTabGroup(w);

		/// <summary>A point on the tab (left part, clear of its close button), after the group laid its tabs out.</summary>
		static Point Tab(MdiTabGroup g, MdiTabInfoBase t)
		{
			// Refresh first, so the TabPos and TabWidth read below come from the current layout.
			g.Refresh();
			// A child that has a category sits in a row below its category tab, so y moves down
			// one tab height. x is 10 pixels into the tab minus the scroll offset: for example,
			// TabPos 150 with offset 40 gives x 120.
			bool child = t is MdiChildInfo && ((MdiChildInfo)t).Category != null;
			return new Point(t.TabPos + 10 - Offset(g), child ? Metrics.MdiTabHeight + 10 : 10);
		}

		static Point Tab(Window w) => Tab(Group(w), Group(w).GetMdiChildInfo(w));

		static Point CloseButton(MdiTabGroup g, MdiTabInfoBase t)
		{
			Point p = Tab(g, t);
			// Takes off the 10-pixel inset to get back to the tab's left edge, then moves to its
			// right end. From there it steps back past the tab spacing and the button distance to
			// the centre of the close button. y stays on the tab's row.
			return new Point(p.X - 10 + t.TabWidth - Metrics.MdiTabSpace - Metrics.MdiButtonDist - Metrics.MdiButtonSize / 2, p.Y);
		}

		/// <summary>The centre of one of the group's buttons (field name), after layout.</summary>
		static Point Button(MdiTabGroup g, string name)
		{
			g.Refresh();
			// Reads the private button by field name. An unknown name makes GetField return null
			// and the test fails with a NullReferenceException.
			Rectangle r = ((InertButton)typeof(MdiTabGroup).GetField(name, Any).GetValue(g)).Rect;
			return new Point(r.X + r.Width / 2, r.Y + r.Height / 2);
		}

		/// <summary>
		/// The horizontal scroll of the tabs in pixels. Tab subtracts it, and the scroll test reads
		/// it directly.
		/// </summary>
		static int Offset(MdiTabGroup g) => (int)typeof(MdiTabGroup).GetField("_startOffset", Any).GetValue(g);

		static void RightClick(Control c, Point p)
		{
			// Only the press and release are sent, with the right button and no move first, unlike
			// App.Click.
			foreach (string what in new[] { "OnMouseDown", "OnMouseUp" })
				typeof(Control).GetMethod(what, Any).Invoke(c, new object[] { new MouseEventArgs(MouseButtons.Right, 1, p.X, p.Y, 0) });
		}

		static PopupMenu Popup => (PopupMenu)PopupManager.FromForm(App.Form).ActivePopup;

		/// <summary>Runs the item of the open menu as a click on it does; false when it is disabled.</summary>
		static bool Choose(string text)
		{
			PopupMenu menu = Popup;
			// Fails the test when no menu is open or no item has the text. The bool comes from
			// ExecuteItemCommand, so a disabled item shows up as false rather than as an
			// exception.
			return menu.ExecuteItemCommand(menu.Items.First(i => i.Text == text));
		}

		/// <summary>Opens the window's tab menu with a right click and chooses an item.</summary>
		static bool TabMenu(Window w, string text)
		{
			RightClick(Group(w), Tab(w));
			return Choose(text);
		}

		/// <summary>
		/// Sends only the key-down, with no key-up.
		/// </summary>
		static void Key(Control c, Keys key) => typeof(Control).GetMethod("OnKeyDown", Any).Invoke(c, new object[] { new KeyEventArgs(key) });

		/// <summary>Waits for the UI thread to reach a state (idle handlers run between messages).</summary>
		static void Until(Func<bool> f)
		{
			// Polls up to 50 times, 40 ms apart, for about two seconds in all. On timeout it
			// returns without failing, so the asserts that follow report the problem. Each poll
			// goes through App.Do, which pumps the waiting messages first, and the sleep happens
			// off the UI thread.
			for (int i = 0; i < 50 && !App.Do(f); i++)
				Thread.Sleep(40);
		}

		[Fact]
		public void DocumentsAreAddedActivatedFromTheirTabsAndClosed()
		{
			App.Do(() =>
			{
				DocumentWindow a = Add("J22a"), b = Add("J22b"), c = Add("J22c");
				MdiTabGroup g = Group(a);
				Assert.Same(g, Group(c));
				Assert.Same(c, g.GetActiveWindow());
				App.Click(g, Tab(a));
				Assert.Same(a, g.GetActiveWindow());
				Assert.Same(g, a.Control.Parent);
				// Only the active document's control is parented to the group, so c's control, no
				// longer active, has no parent.
				Assert.Null(c.Control.Parent);
				// Closes one document with the tab's close button, one with the tab menu and one
				// through the API. After the last one closes, its group must leave the MDI
				// client's groups.
				App.Click(g, CloseButton(g, g.GetMdiChildInfo(a)));
				Assert.DoesNotContain(a, UIEnvironment.Windows);
				Assert.True(TabMenu(b, Resources.MenuButtonClose));
				Assert.DoesNotContain(b, UIEnvironment.Windows);
				Assert.True(c.Close());
				Assert.DoesNotContain(g, Mdi.TabGroups);
			});
		}

		[Fact]
		public void ADocumentAddedWithoutAControlTakesItsFirstControlAndCloses()
		{
			App.Do(() =>
			{
				// A null control is accepted when the window is added.
				var n = new DocumentWindow("J22n", null, "J22n");
				UIEnvironment.Windows.Add(n);
				DocumentWindow b = Add("J22b");
				// closing the last window of a group focuses the active window of the last group left
				Assert.True(TabMenu(b, Resources.MenuButtonVertTabGroup));
				b.Close();
				var box = new TextBox();
				// Assigning the control later must register it with the window manager and parent
				// it to the group n belongs to.
				n.Control = box;
				Assert.Same(n, WindowManager.WindowFromControl(box));
				Assert.Same(Group(n), box.Parent);
			});
		}

		[Fact]
		public void GroupedDocumentsShareTheirCategoryTab()
		{
			App.Do(() =>
			{
				UIEnvironment.GroupDocumentWindows = true;
				DocumentWindow a = Add("J22a", "Cat"), plain = Add("J22p"), b = Add("J22b", "Cat", locked: true);
				MdiTabGroup g = Group(a);
				MdiCategoryInfo cat = g.GetCategory("Cat");
				// Children keep the order they were added in. The document without a category
				// between them does not join.
				Assert.Equal(new Window[] { a, b }, cat.Children.Select(ci => ci.Window));
				// Clicking the plain tab first makes the category tab inactive. b, added after a,
				// is the child expected back.
				App.Click(g, Tab(plain));
				// the category tab brings back its last active child
				App.Click(g, Tab(g, cat));
				Assert.Same(b, g.GetActiveWindow());
				// its close button closes the children that are not locked
				App.Click(g, CloseButton(g, cat));
				Assert.DoesNotContain(a, UIEnvironment.Windows);
				Assert.Contains(b, UIEnvironment.Windows);
			});
		}

		[Fact]
		public void WithoutGroupingTheCategoryIsShownInTheCaption()
		{
			App.Do(() =>
			{
				DocumentWindow a = Add("J22a", "Cat");
				// Refresh so that the tab caption below is recomputed.
				Group(a).Refresh();
				Assert.Null(Group(a).GetCategory("Cat"));
				// Without grouping no category tab exists, and the category is appended to the
				// caption in parentheses.
				Assert.Equal("J22a (Cat)", Group(a).GetMdiChildInfo(a).Caption);
			});
		}

		[Fact]
		public void LockedDocumentsIgnoreTheirTabsCloseAndFullScreenButtons()
		{
			App.Do(() =>
			{
				DocumentWindow a = Add("J22k", locked: true);
				MdiTabGroup g = Group(a);
				// Both clicks reach the tab and button of the locked active document. It must
				// still be listed and must not be full screen.
				App.Click(g, CloseButton(g, g.GetMdiChildInfo(a)));
				App.Click(g, Button(g, "_fullScreenButton"));
				Assert.Contains(a, UIEnvironment.Windows);
				Assert.False(a.FullScreen);
			});
		}

		[Fact]
		public void TabsShowTheWindowToolTipAndCloseOverTheCloseButton()
		{
			App.Do(() =>
			{
				DocumentWindow a = Add("J22a");
				a.ToolTip = "J22 tip";
				MdiTabGroup g = Group(a);
				// The private ToolTip is read directly, so its text can be checked without waiting
				// for it to pop up.
				var tip = (ToolTip)typeof(MdiTabGroup).GetField("_toolTip", Any).GetValue(g);
				App.Mouse(g, "OnMouseMove", Tab(a), 0);
				Assert.Equal("J22 tip", tip.GetToolTip(g));
				// Over the close button of the same tab, the close text replaces the window's tip.
				App.Mouse(g, "OnMouseMove", CloseButton(g, g.GetMdiChildInfo(a)), 0);
				Assert.Equal(Resources.MenuButtonClose, tip.GetToolTip(g));
			});
		}

		[Fact]
		public void AlternateTabColorTintsTheTab()
		{
			App.Do(() =>
			{
				DocumentWindow a = Add("J22a"), b = Add("J22b");
				MdiTabGroup g = Group(a);
				MdiChildInfo t = g.GetMdiChildInfo(a);
				Func<Color> sample = () =>
				{
					// Renders the group to a bitmap and samples one pixel in the top tab row, 10
					// pixels in from the right end of a's tab.
					using (var bmp = new Bitmap(g.Width, g.Height))
					{
						g.DrawToBitmap(bmp, new Rectangle(Point.Empty, g.Size));
						return bmp.GetPixel(t.TabPos + t.TabWidth - 10, 10);
					}
				};
				Color plain = sample();
				a.AlternateTabColor = true;
				Color tinted = sample();
				// The tint must keep red at least as high and must lower blue compared with the
				// same pixel before. The message shows both colours on failure.
				Assert.True(tinted.R >= plain.R && tinted.B < plain.B, plain + " " + tinted);
			});
		}

		[Fact]
		public void TabsScrollWhenTheyDoNotFit()
		{
			App.Do(() =>
			{
				// Twelve long captions overflow the group's width, so the scroll buttons take
				// effect.
				DocumentWindow[] docs = Enumerable.Range(0, 12).Select(i => Add("J22 document with a long caption " + i)).ToArray();
				MdiTabGroup g = Group(docs[0]);
				App.Click(g, Button(g, "_leftButton"));
				// Scrolling left at offset 0 stays at 0. One right click then moves the tabs by 40
				// pixels.
				Assert.Equal(0, Offset(g));
				App.Click(g, Button(g, "_rightButton"));
				Assert.Equal(40, Offset(g));
				// activating a tab out of view scrolls it in
				docs[10].Activate();
				Assert.True(Offset(g) > 40);
				// Activating the first tab scrolls all the way back to 0.
				docs[0].Activate();
				Assert.Equal(0, Offset(g));
			});
		}

		[Fact]
		public void WindowListShowsTheDocumentsAndActivatesTheChosenOne()
		{
			App.Do(() =>
			{
				UIEnvironment.GroupDocumentWindows = true;
				DocumentWindow a = Add("J22a"), b = Add("J22b", "Cat");
				MdiTabGroup g = Group(a);
				App.Click(g, Button(g, "_arrowButton"));
				// The list shows the category in the caption form even when grouping is on.
				// Choosing an entry activates it both in its group and as the global active
				// window.
				Assert.Contains("J22b (Cat)", Popup.Items.Select(i => i.Text));
				Assert.True(Choose("J22a"));
				Assert.Same(a, g.GetActiveWindow());
				Assert.Same(a, Window.ActiveWindow);
			});
		}

		[Fact]
		public void NewVerticalTabGroupFromTheMenuAndMoveBack()
		{
			App.Do(() =>
			{
				DocumentWindow a = Add("J23a"), b = Add("J23b");
				Assert.True(TabMenu(b, Resources.MenuButtonVertTabGroup));
				Assert.Equal(2, Mdi.TabGroups.Count);
				Assert.Same(Mdi.TabGroups[1], Group(b));
				// The new group lies to the right of the first, with one splitter between them.
				// Moving b back empties the second group, and that group and its splitter must
				// both go.
				Assert.True(Group(a).Right <= Group(b).Left);
				Assert.Single(Mdi.Controls.OfType<SafSplitter>());
				Assert.True(TabMenu(b, Resources.MenuButtonPrevTabGroup));
				Assert.Single(Mdi.TabGroups);
				Assert.Same(Group(a), Group(b));
				Assert.Empty(Mdi.Controls.OfType<SafSplitter>());
			});
		}

		[Fact]
		public void MoveToNextAndPreviousTabGroupGoTheirWayOnly()
		{
			App.Do(() =>
			{
				DocumentWindow a = Add("J23a"), b = Add("J23b"), c = Add("J23c");
				// Splitting c off gives a's group first and c's group second.
				TabMenu(c, Resources.MenuButtonHorizTabGroup);
				MdiTabGroup first = Group(a), second = Group(c);
				// Menu items report false when disabled: a in the first group has no previous
				// group, and once it is in the last group it has no next one.
				Assert.False(TabMenu(a, Resources.MenuButtonPrevTabGroup));
				Assert.True(TabMenu(a, Resources.MenuButtonNextTabGroup));
				Assert.Same(second, Group(a));
				Assert.False(TabMenu(a, Resources.MenuButtonNextTabGroup));
				// a third group must split the same way
				Assert.False(TabMenu(a, Resources.MenuButtonVertTabGroup));
				Assert.True(TabMenu(a, Resources.MenuButtonPrevTabGroup));
				Assert.Same(first, Group(a));
			});
		}

		[Fact]
		public void CategoryDocumentsJoinTheGroupHoldingTheirCategory()
		{
			App.Do(() =>
			{
				UIEnvironment.GroupDocumentWindows = true;
				DocumentWindow a = Add("J23a"), b = Add("J23b", "Cat");
				TabMenu(b, Resources.MenuButtonVertTabGroup);
				// A new document whose category sits in the second group joins that group. One
				// without a category goes to a's group.
				Assert.Same(Group(b), Group(Add("J23c", "Cat")));
				Assert.Same(Group(a), Group(Add("J23d")));
			});
		}

		[Fact]
		public void DraggingATabReordersItOrMovesItToAnotherGroup()
		{
			App.Do(() =>
			{
				DocumentWindow a = Add("J23a"), b = Add("J23b"), c = Add("J23c"), d = Add("J23d");
				MdiTabGroup g = Group(a);
				// A drag inside one group: press on c, move over a and release there. c lands
				// before a.
				App.Mouse(g, "OnMouseDown", Tab(c), 1);
				App.Mouse(g, "OnMouseMove", Tab(a), 0);
				App.Mouse(g, "OnMouseUp", Tab(a), 1);
				Assert.Equal(new Window[] { c, a, b, d }, g.GetAllControls().Select(ci => ci.Window));
				TabMenu(d, Resources.MenuButtonVertTabGroup);
				MdiTabGroup other = Group(d);
				// The move is sent to g, which got the press, so d's tab point in the other group
				// is converted into g's client coordinates. The release goes to the other group in
				// its own coordinates.
				Point onD = g.PointToClient(other.PointToScreen(Tab(d)));
				App.Mouse(g, "OnMouseDown", Tab(b), 1);
				App.Mouse(g, "OnMouseMove", onD, 0);
				App.Mouse(other, "OnMouseUp", Tab(d), 1);
				// The dropped tab joins the target group and becomes its active window.
				Assert.Equal(new Window[] { b, d }, other.GetAllControls().Select(ci => ci.Window));
				Assert.Same(b, other.GetActiveWindow());
			});
		}

		/// <summary>Answers the rename dialog once it is open: types the name and presses OK, or Cancel when null.</summary>
		static void AnswerRename(string name)
		{
			// The dialog runs its own message loop until it closes, so the answer comes from a
			// timer ticking on the UI thread. It polls every 20 ms and disposes itself once the
			// dialog is found, so it answers only once. Arm it before opening the dialog.
			var timer = new System.Windows.Forms.Timer { Interval = 20 };
			timer.Tick += (s, e) =>
			{
				RenameDlg dlg = Application.OpenForms.OfType<RenameDlg>().FirstOrDefault();
				if (dlg == null)
					return;
				timer.Dispose();
				if (name == null)
					dlg.CancelButton.PerformClick();
				else
				{
					dlg.Value = name;
					dlg.AcceptButton.PerformClick();
				}
			};
			timer.Start();
		}

		[Fact]
		public void RenameFromTheTabMenuChangesTheCaption()
		{
			App.Do(() =>
			{
				DocumentWindow a = Add("J24a");
				AnswerRename("J24 renamed");
				Assert.True(TabMenu(a, Resources.MenuButtonRename));
				Assert.Equal("J24 renamed", a.Caption);
				// Refresh so the tab caption reflects the rename before it is read.
				Group(a).Refresh();
				Assert.Equal("J24 renamed", Group(a).GetMdiChildInfo(a).Caption);
				// Cancel must leave the caption as it was.
				AnswerRename(null);
				TabMenu(a, Resources.MenuButtonRename);
				Assert.Equal("J24 renamed", a.Caption);
			});
		}

		[Fact]
		public void FullScreenFromTheTabButtonAndBackWithEscape()
		{
			DocumentWindow a = null;
			Rectangle inTab = Rectangle.Empty;
			App.Do(() =>
			{
				a = Add("J25a");
				MdiTabGroup g = Group(a);
				// Records the control's bounds inside the tab, to compare after leaving full
				// screen.
				inTab = a.Control.Bounds;
				App.Click(g, Button(g, "_fullScreenButton"));
				Assert.True(a.FullScreen);
				Assert.Same(WindowManager.FullScreenWindow, a.Control.Parent);
				Assert.False(g.GetMdiChildInfo(a).Visible);
				// Escape on the document's own control leaves full screen and returns the control
				// to its group.
				Key(a.Control, Keys.Escape);
				Assert.False(a.FullScreen);
				Assert.Null(WindowManager.FullScreenWindow);
				Assert.Same(g, a.Control.Parent);
			});
			// Checked in a later App.Do, after the waiting layout messages have run.
			App.Do(() => Assert.Equal(inTab, a.Control.Bounds));
		}

		[Fact]
		public void FullScreenFromTheMenuAndBackWithTheRestoreButton()
		{
			App.Do(() =>
			{
				DocumentWindow a = Add("J25a");
				Assert.True(TabMenu(a, Resources.FullScreen));
				FullScreenWindow f = WindowManager.FullScreenWindow;
				Assert.True(f.Visible);
				// The full-screen window must hold exactly one button, the restore button. Single
				// fails otherwise.
				f.Controls.OfType<Button>().Single().PerformClick();
				Assert.False(a.FullScreen);
				Assert.True(f.IsDisposed);
			});
		}

		[Fact]
		public void ClosingAFullScreenDocumentClosesItsFullScreenWindow()
		{
			App.Do(() =>
			{
				DocumentWindow a = Add("J25a");
				a.FullScreen = true;
				FullScreenWindow f = WindowManager.FullScreenWindow;
				a.Close();
				Assert.Null(WindowManager.FullScreenWindow);
				Assert.True(f.IsDisposed);
			});
			// the emptied tab group takes none of the messages that follow (under Mono a removed
			// group still got them, and its mouse move failed)
			Thread.Sleep(200);
			// The main form must still be visible after those messages have been handled.
			App.Do(() => Assert.True(App.Form.Visible));
		}

		/// <summary>
		/// A document with a settable ZoomLevel. Implementing IZoomableWindow is what the zoom
		/// buttons and the default zoom act on.
		/// </summary>
		class ZoomDocument : DocumentWindow, IZoomableWindow
		{
			public ZoomDocument(string id) : base(id, new Label(), id)
			{
			}

			public double ZoomLevel { get; set; } = 1.0;
		}

		[Fact]
		public void ZoomButtonsZoomInOutAndResetToTheDefault()
		{
			App.Do(() =>
			{
				UIEnvironment.DefaultWindowZoom = 1.5;
				var z = new ZoomDocument("J26z");
				UIEnvironment.Windows.Add(z);
				// Adding the document applies the default zoom of 1.5. Zoom in gives 1.8, two zoom
				// outs give 1.25, and reset returns to the default, each compared to six decimals.
				Assert.Equal(1.5, z.ZoomLevel, 6);
				MdiTabGroup g = Group(z);
				App.Click(g, Button(g, "_zoomInButton"));
				Assert.Equal(1.8, z.ZoomLevel, 6);
				App.Click(g, Button(g, "_zoomOutButton"));
				App.Click(g, Button(g, "_zoomOutButton"));
				Assert.Equal(1.25, z.ZoomLevel, 6);
				App.Click(g, Button(g, "_zoomResetButton"));
				Assert.Equal(1.5, z.ZoomLevel, 6);
			});
		}

		[Fact]
		public void DefaultZoomOfOneLeavesTheDocumentsOwnZoom()
		{
			App.Do(() =>
			{
				var z = new ZoomDocument("J26z") { ZoomLevel = 2 };
				UIEnvironment.Windows.Add(z);
				// With the default at 1.0, which Dispose restores, the document keeps the
				// ZoomLevel of 2 it was given.
				Assert.Equal(2, z.ZoomLevel);
			});
		}

		[Fact]
		public void NotificationBarShowsItsMenuAndItsCloseButtonHidesIt()
		{
			App.Do(() =>
			{
				DocumentWindow a = Add("J27a");
				var menu = new CommandBarPopup("J27Menu");
				menu.Controls.Add(new CommandBarButton("J27Item", "J27 item") { DefaultEnabled = true });
				a.ShowNotificationArea(null, "J27 text", menu, null);
				// The bar pushes the group down by its height. A click in the middle of the bar
				// opens its menu.
				Assert.Equal(Metrics.NotificationAreaHeight, Group(a).Top);
				App.Click(Mdi, new Point(100, Metrics.NotificationAreaHeight / 2));
				Assert.Contains("J27 item", Popup.Items.Select(i => i.Text));
				PopupManager.FromForm(App.Form).CloseAllPopups();
				// The button at the bar's right end hides the bar, and the group goes back to the
				// top.
				App.Click(Mdi, new Point(Mdi.Width - Metrics.MdiButtonDist - Metrics.MdiButtonSize / 2, Metrics.NotificationAreaHeight / 2));
				Assert.Equal(0, Group(a).Top);
			});
		}

		[Fact]
		public void NotificationBarIsHiddenWithItsDocument()
		{
			App.Do(() =>
			{
				UIEnvironment.ActiveRibbonTab = App.View;
				DocumentWindow a = Add("J27a"), other = Add("J27b");
				// a is made visible on the View tab, and the bar's top padding follows it: gone on
				// Home, back on View, and gone for good once a closes, even after switching tabs
				// again.
				a.SetTabVisibility(App.View, true);
				a.ShowNotificationArea(null, "J27 text", null, null);
				Assert.Equal(Metrics.NotificationAreaHeight, Mdi.DockPadding.Top);
				UIEnvironment.ActiveRibbonTab = App.Home;
				Assert.Equal(0, Mdi.DockPadding.Top);
				UIEnvironment.ActiveRibbonTab = App.View;
				Assert.Equal(Metrics.NotificationAreaHeight, Mdi.DockPadding.Top);
				a.Close();
				Assert.Equal(0, Mdi.DockPadding.Top);
				UIEnvironment.ActiveRibbonTab = App.Home;
				UIEnvironment.ActiveRibbonTab = App.View;
				Assert.Equal(0, Mdi.DockPadding.Top);
			});
		}

		[Fact]
		public void FocusMovesSetTheActiveWindowAndRaiseTheEvents()
		{
			// Declared outside App.Do so that later UI-thread steps and the finally block can use
			// them.
			DocumentWindow a = null;
			ToolWindow tool = null;
			int windowEvents = 0, documentEvents = 0;
			EventHandler countWindow = (s, e) => windowEvents++, countDocument = (s, e) => documentEvents++;
			App.Do(() =>
			{
				a = Add("J28a");
				Add("J28b");
				tool = new ToolWindow("J28t", new TextBox(), "J28t");
				UIEnvironment.Windows.Add(tool, DockStyle.Bottom);
				Window.ActiveWindowChanged += countWindow;
				DocumentWindow.ActiveDocumentWindowChanged += countDocument;
				// Clicking a's tab moves the focus. The active window changes only as later
				// messages are handled, so the test waits with Until outside App.Do.
				App.Click(Group(a), Tab(a));
			});
			try
			{
				Until(() => Window.ActiveWindow == a);
				App.Do(() =>
				{
					Assert.Same(a, DocumentWindow.ActiveDocumentWindow);
					// Exactly one change of each kind is expected since subscribing.
					Assert.Equal(1, windowEvents);
					Assert.Equal(1, documentEvents);
					// Focusing a tool window changes the active window but not the active
					// document, so only the window count rises.
					tool.Control.Focus();
				});
				Until(() => Window.ActiveWindow == tool);
				App.Do(() =>
				{
					// the active document stays while a tool window is active
					Assert.Same(a, DocumentWindow.ActiveDocumentWindow);
					Assert.Equal(2, windowEvents);
					Assert.Equal(1, documentEvents);
				});
			}
			finally
			{
				// The events are static, so the handlers are removed even on failure to keep them
				// from counting in other tests.
				Window.ActiveWindowChanged -= countWindow;
				DocumentWindow.ActiveDocumentWindowChanged -= countDocument;
			}
		}

		[Fact]
		public void ActivatingRaisesTheEventsOnlyOnAChangeAndClosingClearsTheActiveDocument()
		{
			App.Do(() =>
			{
				DocumentWindow a = Add("J28a"), b = Add("J28b");
				int events = 0;
				EventHandler count = (s, e) => events++;
				DocumentWindow.ActiveDocumentWindowChanged += count;
				try
				{
					a.Activate();
					// Activating the already active document raises no second event. Closing it
					// clears the active document and raises the second event.
					a.Activate();
					Assert.Equal(1, events);
					Assert.Same(a, Window.ActiveWindow);
					a.Close();
					Assert.Equal(2, events);
					Assert.Null(DocumentWindow.ActiveDocumentWindow);
				}
				finally
				{
					DocumentWindow.ActiveDocumentWindowChanged -= count;
				}
			});
		}
	}
}
