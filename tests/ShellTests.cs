/*
 * Drives the shared main window (App.Form) through the public UIEnvironment and
 * StudioAppFrameworkHost APIs. The tests check status bar pane layout, theme repainting, saving
 * and loading window layouts, quick access toolbar customizations, exit events, host hooks and
 * accessibility. Each test adds its own panes, windows or commands and runs its UI steps inside
 * App.Do. A finally block then removes them and restores any global setting it changed, so later
 * tests see the shared window as before. Private members such as the status bar's _panes list,
 * Form.OnShown and the form's event list are reached by reflection with the Any flags.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml;
using ABB.Robotics.RobotStudio.Environment;
using Xunit;

namespace ValleTia.StudioAppFramework.Tests
{
	/// <summary>Status bar, themes, window layout, command customizations, exit, host hooks, accessibility (J29-J35).</summary>
	public class ShellTests
	{
		/// <summary>
		/// Covers instance and static, public and non-public members, so the reflection lookups
		/// below also find private fields, protected methods and private static keys.
		/// </summary>
		const BindingFlags Any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

		/// <summary>The panes as the status bar's last layout placed them.</summary>
		static List<StatusBarPaneInfo> LaidOut() => (List<StatusBarPaneInfo>)typeof(StatusBarEx).GetField("_panes", Any).GetValue(App.Form.StatusBar);

		/// <summary>
		/// Gives null when the last layout did not place the pane, which is how the tests assert
		/// that a pane is hidden; SingleOrDefault throws if the pane was laid out twice.
		/// </summary>
		static StatusBarPaneInfo Laid(StatusBarPane pane) => LaidOut().SingleOrDefault(i => i.Pane == pane);

		/// <summary>The right edge the panes are laid out from: the gripper takes 20 pixels unless maximized.</summary>
		static int PaneEnd => App.Form.StatusBar.Width - (App.Form.WindowState == FormWindowState.Maximized ? 0 : 20);

		/// <summary>
		/// Yields the control itself first, then every descendant depth-first, recursing through
		/// each Controls collection.
		/// </summary>
		static IEnumerable<Control> Tree(Control c) => new[] { c }.Concat(c.Controls.Cast<Control>().SelectMany(Tree));

		/// <summary>
		/// Visits the accessible children in index order from 0 to GetChildCount() - 1, and is
		/// empty when the count is zero.
		/// </summary>
		static IEnumerable<AccessibleObject> Children(AccessibleObject a) => Enumerable.Range(0, a.GetChildCount()).Select(a.GetChild);

		// J29
		[Fact]
		public void StatusBarLaysOutApiPanesAndRaisesTheirClicks()
		{
			// With a fixed width of 80 and no auto size, the pane sits flush against PaneEnd at
			// PaneEnd - 80, so Pos + 40 is its middle.
			var pane = new StatusBarPane("J29Pane") { Text = "Ln 1", Width = 80 };
			int clicks = 0, doubles = 0;
			pane.Click += (s, e) => clicks++;
			pane.DoubleClick += (s, e) => doubles++;
			App.Do(() =>
			{
				UIEnvironment.StatusBar.Text = "J29 ready";
				UIEnvironment.StatusBar.Panes.Add(pane);
			});
			try
			{
				App.Do(() =>
				{
					StatusBarPaneInfo info = Laid(pane);
					Assert.Equal(PaneEnd - 80, info.Pos);
					// This click must raise nothing: the assertion of exactly one click after the
					// next line proves that x = 10 hit no pane.
					App.Click(App.Form.StatusBar, new Point(10, 10)); // the free text: no pane
					App.Click(App.Form.StatusBar, new Point(info.Pos + 40, 10));
					Assert.Equal(1, clicks);
					// Passing 2 to the same point must raise DoubleClick exactly once.
					App.Click(App.Form.StatusBar, new Point(info.Pos + 40, 10), 2);
					Assert.Equal(1, doubles);
				});
			}
			finally
			{
				App.Do(() =>
				{
					UIEnvironment.StatusBar.Panes.Remove(pane);
					// Clears the free text set at the start so later tests start with an empty
					// status text.
					UIEnvironment.StatusBar.Text = null;
				});
			}
		}

		[Fact]
		public void AutoSizePanesFollowTheirTextOrControl()
		{
			var grow = new StatusBarPane("J29Grow") { AutoSize = true, Text = "a rather long pane text" };
			// MatchChildControl starts at the same width as the default mode, but unlike it the
			// pane shrinks when its text gets shorter.
			var match = new StatusBarPane("J29Match") { AutoSize = true, AutoSizeMode = StatusBarPaneAutoSizeMode.MatchChildControl, Text = "a rather long pane text" };
			var box = new Panel { Width = 60 };
			var hosted = new StatusBarPane("J29Hosted") { AutoSize = true, Control = box, ControlOffset = new Point(4, 0) };
			App.Do(() =>
			{
				foreach (var p in new[] { grow, match, hosted })
					UIEnvironment.StatusBar.Panes.Add(p);
			});
			try
			{
				int growWidth = 0, matchWidth = 0;
				App.Do(() =>
				{
					// 60 + offset 4 + border padding 2 * 5, at the right end; the control inset by offset and padding
					Assert.Equal(74, Laid(hosted).Width);
					// The control's left edge is the pane start plus offset 4 plus padding 5, e.g.
					// PaneEnd - 74 + 9.
					Assert.Equal(PaneEnd - 74 + 9, box.Left);
					Assert.Equal(60, box.Width);
					growWidth = Laid(grow).Width;
					matchWidth = Laid(match).Width;
					Assert.Equal(growWidth, matchWidth);
					grow.Text = match.Text = "short";
					// These changes are made in one App.Do and checked in the next one, so the new
					// layout is asserted only after this call has returned.
					box.Width = 80;
				});
				App.Do(() =>
				{
					Assert.Equal(growWidth, Laid(grow).Width); // grows only
					Assert.True(Laid(match).Width < matchWidth);
					// Follows the control's new width: 80 + offset 4 + padding 2 * 5 = 94.
					Assert.Equal(94, Laid(hosted).Width);
				});
			}
			finally
			{
				App.Do(() =>
				{
					foreach (var p in new[] { grow, match, hosted })
						UIEnvironment.StatusBar.Panes.Remove(p);
				});
			}
			// Removing the hosted pane must also take its control out of the status bar's
			// Controls.
			App.Do(() => Assert.False(App.Form.StatusBar.Controls.Contains(box)));
		}

		[Fact]
		public void TabAndDocumentPanesShowOnlyWithTheirTabOrDocument()
		{
			var tabPane = new StatusBarPane("J29TabPane") { Text = "View only" };
			// Ties the pane to the View tab; Home is made active below, so the pane starts out
			// hidden.
			tabPane.SetTabVisibility(App.View, true);
			var docPane = new StatusBarPane("J29DocPane") { Text = "Words" };
			var docA = new DocumentWindow("J29DocA", new TextBox(), "J29 A");
			var docB = new DocumentWindow("J29DocB", new TextBox(), "J29 B");
			// This pane belongs to docA and is laid out only while docA is the active document.
			docA.StatusBarPanes.Add(docPane);
			App.Do(() =>
			{
				UIEnvironment.ActiveRibbonTab = App.Home;
				UIEnvironment.StatusBar.Panes.Add(tabPane);
				UIEnvironment.Windows.Add(docB);
				UIEnvironment.Windows.Add(docA);
				docA.Activate();
			});
			try
			{
				App.Do(() =>
				{
					Assert.Null(Laid(tabPane));
					// the active document's panes come after the global ones, at the right end
					Assert.Same(docPane, LaidOut().Last().Pane);
					UIEnvironment.ActiveRibbonTab = App.View;
					Assert.NotNull(Laid(tabPane));
					// The switch to docB is checked in the next App.Do, after this call has
					// returned.
					docB.Activate();
				});
				App.Do(() =>
				{
					Assert.Same(docB, DocumentWindow.ActiveDocumentWindow);
					Assert.Null(Laid(docPane));
				});
			}
			finally
			{
				App.Do(() =>
				{
					UIEnvironment.ActiveRibbonTab = App.Home;
					UIEnvironment.StatusBar.Panes.Remove(tabPane);
					docA.Close();
					docB.Close();
				});
			}
		}

		// J30
		[Theory]
		[InlineData(Theme.Black, new[] { 0x777777, 0xcfcfcf, 0xa3a3a3, 0xebebeb })]
		[InlineData(Theme.Silver, new[] { 0xdbdde0, 0xffffff, 0xeaedf1, 0xeeeef4 })]
		[InlineData(Theme.Blue, new[] { 0xc9d4e0, 0xf5faff, 0xd8e4f2, 0xd5e4f2 })]
		public void ThemeSetAtRunTimeRepaintsEveryPartAndHandsItsPaletteOn(Theme theme, int[] colors)
		{
			// Saved so that the finally block can put the grouping setting back.
			bool grouped = UIEnvironment.GroupDocumentWindows;
			var doc = new DocumentWindow("J30Doc", new TextBox(), "J30") { Category = "J30 category" };
			var tool = new ToolWindow("J30Tool", new ListBox(), "J30 tool");
			var invalidated = new HashSet<Control>();
			// Records every control that raises Invalidated; the HashSet ignores repeated repaints
			// of the same control.
			InvalidateEventHandler mark = (s, e) => invalidated.Add((Control)s);
			List<Control> parts = null;
			App.Do(() =>
			{
				UIEnvironment.GroupDocumentWindows = true;
				UIEnvironment.Windows.Add(doc);
				UIEnvironment.Windows.Add(tool, DockStyle.Left);
			});
			try
			{
				App.Do(() =>
				{
					// every framework control on screen, e.g. the document tab rows, tool window groups, ribbon, status bar
					parts = Tree(App.Form).Where(c => c.Visible && c.Width > 0 && c.Height > 0 && c.GetType().Namespace == typeof(MainForm).Namespace).ToList();
					// Makes sure the grouped, categorized document produced a tab group, so the
					// repaint check covers it.
					Assert.Contains(parts, c => c is MdiTabGroup);
					foreach (Control c in parts)
						c.Invalidated += mark;
					UIEnvironment.VisualStyle.Theme = theme;
				});
				App.Do(() =>
				{
					// Masking with 0xffffff drops the alpha byte, so only the RGB values are
					// compared, in the order Colors returns them.
					Assert.Equal(colors, UIEnvironment.VisualStyle.Colors.Select(c => c.ToArgb() & 0xffffff).ToArray());
					// Selecting type names makes a failure list exactly which parts missed the
					// repaint.
					Assert.Empty(parts.Where(c => !invalidated.Contains(c)).Select(c => c.GetType().Name));
				});
			}
			finally
			{
				App.Do(() =>
				{
					// parts stays null if the first App.Do failed before assigning it, and the ?.
					// then skips unhooking.
					parts?.ForEach(c => c.Invalidated -= mark);
					// Puts back Blue as the theme the other tests expect.
					UIEnvironment.VisualStyle.Theme = Theme.Blue;
					UIEnvironment.Windows.Remove(doc);
					UIEnvironment.Windows.Remove(tool);
					UIEnvironment.GroupDocumentWindows = grouped;
				});
			}
		}

		static DockArea Docks => WindowManager.DockArea;

		// J31
		[Fact]
		public void SavedLayoutBringsBackMovedWindows()
		{
			var a = new ToolWindow("J31A", new ListBox(), "J31 A");
			var b = new ToolWindow("J31B", new ListBox(), "J31 B");
			var c = new ToolWindow("J31C", new ListBox(), "J31 C");
			App.Do(() =>
			{
				UIEnvironment.Windows.Add(a, DockStyle.Left);
				// b goes into a's group, as the later check that both share one DockTabGroup
				// requires.
				UIEnvironment.Windows.Add(b, DockStyle.Left, a, true);
				UIEnvironment.Windows.Add(c, DockStyle.Bottom);
				a.Size = new Size(180, a.Size.Height);
				// c is floated so that its floating bounds can be recorded and compared after the
				// load.
				c.Float();
			});
			try
			{
				var saved = new StringWriter();
				Rectangle floating = Rectangle.Empty;
				App.Do(() =>
				{
					floating = Docks.GetFloatingToolWindow(c).Bounds;
					// Saves the layout as set up: a left at width 180, b in a's group and not
					// auto-hidden, c floating.
					UIEnvironment.SaveWindowConfiguration(saved);
					// Every saved property is changed after the save, so each assertion after the
					// load proves that it was restored.
					a.Dock(DockStyle.Right);
					a.Size = new Size(300, a.Size.Height);
					b.AutoHide = true;
					c.Dock(DockStyle.Top);
				});
				App.Do(() => UIEnvironment.LoadWindowConfiguration(new StringReader(saved.ToString())));
				App.Do(() =>
				{
					DockTabGroup group = Docks.GetDockTabGroup(a);
					Assert.Equal(DockStyle.Left, group.Dock);
					// Matches the width of 180 given to a before the save, not the 300 given after
					// it.
					Assert.Equal(180, group.Width);
					Assert.False(b.AutoHide);
					Assert.Same(group, Docks.GetDockTabGroup(b));
					Assert.Equal(floating, Docks.GetFloatingToolWindow(c).Bounds);
				});
			}
			finally
			{
				App.Do(() =>
				{
					foreach (var w in new[] { a, b, c })
						UIEnvironment.Windows.Remove(w);
				});
			}
		}

		[Fact]
		public void DefaultLayoutCommandBringsBackTheLayoutOfTheFirstShow()
		{
			var a = new ToolWindow("J31Default", new ListBox(), "J31 default");
			App.Do(() =>
			{
				UIEnvironment.Windows.Add(a, DockStyle.Right);
				// the default layout is taken when the main window is shown; the test's window was not there then
				typeof(Form).GetMethod("OnShown", Any).Invoke(App.Form, new object[] { EventArgs.Empty });
				a.Float();
			});
			try
			{
				// The command must move a from floating back to its default place on the right.
				App.Do(() => CommandBarButton.FromID("ViewDefaultLayout").Execute());
				App.Do(() =>
				{
					Assert.Equal(DockStyle.Right, Docks.GetDockTabGroup(a)?.Dock);
					a.Dock(DockStyle.Top);
					// The host API must restore the same default layout as the command, here from
					// a docked at the top.
					StudioAppFrameworkHost.SetDefaultLayout();
				});
				App.Do(() => Assert.Equal(DockStyle.Right, Docks.GetDockTabGroup(a)?.Dock));
			}
			finally
			{
				App.Do(() => UIEnvironment.Windows.Remove(a));
			}
		}

		// J32
		static readonly CommandBarButton J32A = new CommandBarButton("J32A", "J32 A") { DefaultEnabled = true };
		static readonly CommandBarButton J32B = new CommandBarButton("J32B", "J32 B") { DefaultEnabled = true };

		/// <summary>Runs test with J32A and J32B as quick access candidates, then puts the toolbar back.</summary>
		static void WithQuickAccess(Action<CommandBarControlCollection> test)
		{
			// The toolbar's current contents are copied so the finally block can put them back
			// exactly.
			CommandBarControlCollection qat = UIEnvironment.QuickAccessToolBar.Controls;
			List<CommandBarControl> old = App.Do(() => qat.Cast<CommandBarControl>().ToList());
			try
			{
				App.Do(() =>
				{
					UIEnvironment.QuickAccessCandidates.Add(J32A);
					UIEnvironment.QuickAccessCandidates.Add(J32B);
				});
				// test runs outside App.Do, so each test wraps its own UI steps.
				test(qat);
			}
			finally
			{
				App.Do(() =>
				{
					UIEnvironment.QuickAccessCandidates.Remove(J32A);
					UIEnvironment.QuickAccessCandidates.Remove(J32B);
					// Clearing and re-adding the copied list restores both the members and their
					// order, even when the test threw.
					qat.Clear();
					old.ForEach(qat.Add);
				});
			}
		}

		[Fact]
		public void SavedCommandCustomizationsRestoreTheQuickAccessToolBar()
		{
			WithQuickAccess(qat =>
			{
				var xml = new StringBuilder();
				App.Do(() =>
				{
					qat.Clear();
					qat.Add(J32A);
					// The separator is saved too; after the load a separator comes back as some
					// instance, so it is checked by type rather than by identity.
					qat.Add(new CommandBarSeparator());
					using (XmlWriter writer = XmlWriter.Create(xml))
						StudioAppFrameworkHost.SaveCommandCustomizations(writer);
					qat.Clear();
					// J32B differs from the saved content, so a correct load must visibly replace
					// it.
					qat.Add(J32B);
				});
				App.Do(() =>
				{
					using (XmlReader reader = XmlReader.Create(new StringReader(xml.ToString())))
						StudioAppFrameworkHost.LoadCommandCustomizations(reader);
					// Loading replaces the whole toolbar: J32B is gone and only the two saved
					// entries remain.
					Assert.Equal(2, qat.Count);
					Assert.Same(J32A, qat[0]);
					Assert.IsType<CommandBarSeparator>(qat[1]);
				});
			});
		}

		/// <summary>Input whose reading fails after its start.</summary>
		class Unreadable : StringReader
		{
			/// <summary>
			/// The content is a start element with no end, so the XML reader gets past the start
			/// before it runs out of characters.
			/// </summary>
			public Unreadable() : base("<CommandCustomizations>") { }

			public override int Read(char[] buffer, int index, int count)
			{
				int n = base.Read(buffer, index, count);
				// Once the text is used up, the next read throws instead of returning 0, so the
				// failure comes from reading and not from parsing.
				return n > 0 ? n : throw new IOException("J32 read failed");
			}
		}

		[Fact]
		public void BadCommandCustomizationsAreReportedToTheHostAndChangeNothing()
		{
			var reported = new List<Exception>();
			WithQuickAccess(qat => App.Do(() =>
			{
				qat.Clear();
				qat.Add(J32A);
				// Collects what the framework reports instead of letting the host handle it; the
				// second argument is ignored here.
				StudioAppFrameworkHost.OnException = (ex, toOutput) => reported.Add(ex);
				try
				{
					// Three bad inputs: truncated XML, the wrong root element with a valid-looking
					// entry for J32B, and input whose reading throws.
					foreach (TextReader input in new TextReader[] { new StringReader("<CommandCustomizations><Quick"),
						new StringReader("<Other><QuickAccessToolBar><Control Id='J32B'/></QuickAccessToolBar></Other>"), new Unreadable() })
						using (XmlReader reader = XmlReader.Create(input))
							StudioAppFrameworkHost.LoadCommandCustomizations(reader);
				}
				finally
				{
					StudioAppFrameworkHost.OnException = null;
				}
				// None of the three loads changed the toolbar, so J32B from the second input was
				// never added.
				Assert.Equal(new[] { J32A }, qat.Cast<CommandBarControl>());
			}));
			Assert.All(reported, ex => Assert.IsType<InvalidDataException>(ex));
			// The truncated input is reported as a parse failure carrying the XML error's message;
			// the wrong root and the failed read are both reported as read failures.
			Assert.Equal(new[]
			{
				string.Format(Strings.UnableParseImportMsg, "", reported[0].InnerException?.Message),
				string.Format(Strings.UnableReadImportMsg, ""),
				string.Format(Strings.UnableReadImportMsg, ""),
			}, reported.Select(ex => ex.Message));
			// The IOException thrown by Unreadable must be kept as the inner exception of the
			// third report.
			Assert.IsType<IOException>(reported[2].InnerException);
		}

		[Fact]
		public void FailedExportNamesTheToolBarAndControl()
		{
			WithQuickAccess(qat => App.Do(() =>
			{
				qat.Clear();
				qat.Add(J32A);
				XmlWriter writer = XmlWriter.Create(new StringBuilder());
				// Closing the writer before the export makes its first write fail.
				writer.Close();
				var ex = Assert.Throws<InvalidOperationException>(() => StudioAppFrameworkHost.SaveCommandCustomizations(writer));
				// The message names the toolbar and the control's caption "J32 A", and carries the
				// inner failure's message.
				Assert.Equal(string.Format(Strings.UnableExportCommandsMsg, "QuickAccessToolBar", "J32 A", ex.InnerException.Message), ex.Message);
			}));
		}

		// J33
		[Fact]
		public void FileExitAndClosingRaiseExitingWhichMayCancel()
		{
			int exiting = 0, exited = 0;
			// Counts each Exiting and cancels every one, so the application must not exit.
			CancelEventHandler cancel = (s, e) => { exiting++; e.Cancel = true; };
			ExitedEventHandler done = (s, e) => { exited++; return null; };
			UIEnvironment.Exiting += cancel;
			UIEnvironment.Exited += done;
			try
			{
				// Both the FileExit command and closing the form must raise Exiting; because each
				// is cancelled, Exited is never raised and the form stays visible.
				App.Do(() => CommandBarButton.FromID("FileExit").Execute());
				App.Do(() => App.Form.Close());
				App.Do(() =>
				{
					Assert.Equal(2, exiting);
					Assert.Equal(0, exited);
					Assert.True(App.Form.Visible);
				});
			}
			finally
			{
				UIEnvironment.Exiting -= cancel;
				UIEnvironment.Exited -= done;
			}
		}

		[Fact]
		public void ClosedWindowWaitsForExitedTasksWhilePumpingAndLogsFailures()
		{
			var log = new StringWriter();
			var listener = new TextWriterTraceListener(log);
			bool posted = false;
			// completes only when a posted message runs, so only if messages are handled while waiting
			ExitedEventHandler slow = (s, e) =>
			{
				var message = new TaskCompletionSource<bool>();
				// BeginInvoke posts to the form's message queue, so posted becomes true only if
				// messages are handled while the framework waits.
				App.Form.BeginInvoke(new Action(() => { posted = true; message.SetResult(true); }));
				// The 5 second delay keeps the test from hanging when messages are not pumped; in
				// that case posted stays false and the assertion fails.
				return Task.WhenAny(message.Task, Task.Delay(5000));
			};
			// Returns a faulted task whose message must show up in the Trace output.
			ExitedEventHandler failing = (s, e) => Task.Run(() => { throw new InvalidOperationException("J33 exit task failed"); });
			UIEnvironment.Exited += slow;
			UIEnvironment.Exited += failing;
			// The listener captures Trace output; it is flushed before the log is read.
			Trace.Listeners.Add(listener);
			try
			{
				App.Do(() =>
				{
					// the shared main window stays open: its FormClosed event is raised as closing it would
					var events = (EventHandlerList)typeof(Component).GetProperty("Events", Any).GetValue(App.Form);
					// Reads the FormClosed delegate from Component.Events with Form's private
					// static key, so the framework's handler runs without the shared form closing.
					var closed = (FormClosedEventHandler)events[typeof(Form).GetField("FormClosedEvent", Any).GetValue(null)];
					closed(App.Form, new FormClosedEventArgs(CloseReason.UserClosing));
					// Proves the handler returned only after the posted message had run.
					Assert.True(posted);
				});
				listener.Flush();
				Assert.Contains("J33 exit task failed", log.ToString());
			}
			finally
			{
				Trace.Listeners.Remove(listener);
				UIEnvironment.Exited -= slow;
				UIEnvironment.Exited -= failing;
			}
		}

		// J34
		[Fact]
		public void CopyDataMessageReachesTheHostHookWhenOneIsSet()
		{
			var seen = new List<IntPtr>();
			App.Do(() =>
			{
				MethodInfo wndProc = typeof(MainForm).GetMethod("WndProc", Any);
				// Sent before any hook is set, so this message (lParam 1) must not reach seen.
				wndProc.Invoke(App.Form, new object[] { Message.Create(App.Form.Handle, Win32.WM_COPYDATA, IntPtr.Zero, new IntPtr(1)) });
				StudioAppFrameworkHost.OnCopyData = p => seen.Add(p);
				try
				{
					wndProc.Invoke(App.Form, new object[] { Message.Create(App.Form.Handle, Win32.WM_COPYDATA, IntPtr.Zero, new IntPtr(2)) });
				}
				finally
				{
					// Clears the hook so that later WM_COPYDATA messages are not passed to this
					// test's list.
					StudioAppFrameworkHost.OnCopyData = null;
				}
			});
			Assert.Equal(new[] { new IntPtr(2) }, seen);
		}

		[Fact]
		public void HostCanHideTheFullScreenRestoreButton()
		{
			var doc = new DocumentWindow("J34Doc", new TextBox(), "J34");
			App.Do(() =>
			{
				UIEnvironment.Windows.Add(doc);
				doc.FullScreen = true;
			});
			try
			{
				App.Do(() =>
				{
					// The full-screen window must hold exactly one button, the restore button.
					Button restore = WindowManager.FullScreenWindow.Controls.OfType<Button>().Single();
					Assert.True(restore.Visible);
					// The host call must hide the button right away, within the same App.Do.
					StudioAppFrameworkHost.ShowFullScreenButton(false);
					Assert.False(restore.Visible);
				});
			}
			finally
			{
				App.Do(() =>
				{
					doc.FullScreen = false;
					UIEnvironment.Windows.Remove(doc);
				});
			}
		}

		// J35
		[Fact]
		public void RibbonAccessibilityNamesItsPartsAndPressesButtons()
		{
			App.Do(() =>
			{
				UIEnvironment.ActiveRibbonTab = App.Home;
				AccessibleObject ribbon = App.Form.RibbonControl.AccessibilityObject;
				Assert.Equal("Ribbon", ribbon.Name);
				List<AccessibleObject> parts = Children(ribbon).ToList();
				// The ribbon exposes exactly these three children in this order; the tab bar is
				// child 0 and the tab content is child 1.
				Assert.Equal(new[] { "RibbonTabBar", "RibbonTabContent", "Application Button" }, parts.Select(p => p.Name));
				Assert.Contains("View", Children(parts[0]).Select(t => t.Name));
				// The Clipboard group on the Home tab must expose a single child, the Paste
				// control.
				AccessibleObject paste = Children(Children(parts[1]).Single(g => g.Name == "Clipboard")).Single();
				Assert.Equal("CmdBarCtl_Paste", paste.Name);
				int count = App.PasteCount;
				// Pressing through accessibility must run the Paste command once, as
				// App.PasteCount shows.
				paste.DoDefaultAction();
				Assert.Equal(count + 1, App.PasteCount);
			});
		}

		[Fact]
		public void MenuAndGalleryAccessibilityNamesItemsAndPressesThem()
		{
			var ran = new List<string>();
			var item = new CommandBarButton("J35Item", "J35 item") { DefaultEnabled = true };
			var tile = new CommandBarButton("J35Tile", "J35 tile") { DefaultEnabled = true };
			item.ExecuteCommand += (s, e) => ran.Add(item.Id);
			tile.ExecuteCommand += (s, e) => ran.Add(tile.Id);
			var menu = new CommandBarPopup("J35Menu", "J35 menu");
			menu.Controls.Add(item);
			var gallery = new CommandBarGalleryPopup("J35Gallery", "J35 gallery");
			gallery.GalleryControls.Add(tile);
			var group = new RibbonGroup("J35Group", "J35");
			group.Controls.Add(menu);
			group.Controls.Add(gallery);
			// presses a control of the group through the ribbon's accessibility; its popup opens
			PopupMenu Press(string name)
			{
				// Child 1 of the ribbon is the tab content; its groups are found by caption, here
				// "J35".
				AccessibleObject content = App.Form.RibbonControl.AccessibilityObject.GetChild(1);
				Children(Children(content).Single(g => g.Name == "J35")).Single(c => c.Name == name).DoDefaultAction();
				// The popup opened by the press is taken as the last visible PopupMenu among the
				// open forms.
				return Application.OpenForms.OfType<PopupMenu>().Last(p => p.Visible);
			}
			App.Do(() =>
			{
				UIEnvironment.ActiveRibbonTab = App.Home;
				App.Home.Groups.Add(group);
			});
			try
			{
				App.Do(() =>
				{
					AccessibleObject popup = Press("CmdBarCtl_J35Menu").AccessibilityObject;
					Assert.Equal(AccessibleRole.MenuPopup, popup.Role);
					AccessibleObject entry = Children(popup).Single();
					Assert.Equal("MenuIte_J35Item", entry.Name);
					entry.DoDefaultAction();
				});
				App.Do(() =>
				{
					GalleryControl tiles = Tree(Press("CmdBarCtl_J35Gallery")).OfType<GalleryControl>().Single();
					AccessibleObject entry = Children(tiles.AccessibilityObject).Single();
					Assert.Equal("GalleryItem_J35Tile", entry.Name);
					entry.DoDefaultAction();
				});
				// Checked after both App.Do calls: the menu item ran first, then the gallery tile,
				// each exactly once.
				Assert.Equal(new[] { "J35Item", "J35Tile" }, ran);
				// Pressing an entry must also close its popup, so no PopupMenu stays visible.
				App.Do(() => Assert.DoesNotContain(Application.OpenForms.OfType<PopupMenu>(), p => p.Visible));
			}
			finally
			{
				App.Do(() => App.Home.Groups.Remove(group));
			}
		}

		[Fact]
		public void BackstageAccessibilityListsItsItemsAndPressesThem()
		{
			int ran = 0;
			var button = new CommandBarButton("J35Run", "J35 run") { DefaultEnabled = true };
			button.ExecuteCommand += (s, e) => ran++;
			var page = new CommandBarCustomControl("J35Page", "J35 page", new Panel());
			// Saved so that the finally block can put back the page that was showing before.
			CommandBarControl shown = UIEnvironment.ApplicationMenu.ActiveBackstageControl;
			App.Do(() =>
			{
				UIEnvironment.ApplicationMenu.Controls.Add(button);
				UIEnvironment.ApplicationMenu.Controls.Add(page);
				UIEnvironment.BackstageVisible = true;
			});
			try
			{
				App.Do(() =>
				{
					AccessibleObject backstage = App.Form.Backstage.AccessibilityObject;
					Assert.Equal("Backstage", backstage.Name);
					// Child 0 of the backstage holds its items, one for each application menu
					// control, named by their Id.
					List<AccessibleObject> items = Children(backstage.GetChild(0)).ToList();
					items.Single(i => i.Name == "Item_J35Run").DoDefaultAction();
					// Pressing a custom control's item makes it the active backstage page instead
					// of running a command, so ran stays at 1.
					items.Single(i => i.Name == "Item_J35Page").DoDefaultAction();
					Assert.Equal(1, ran);
					Assert.Same(page, UIEnvironment.ApplicationMenu.ActiveBackstageControl);
				});
			}
			finally
			{
				App.Do(() =>
				{
					UIEnvironment.BackstageVisible = false;
					// Restores the active page first, before the test's controls are removed from
					// the menu.
					UIEnvironment.ApplicationMenu.ActiveBackstageControl = shown;
					UIEnvironment.ApplicationMenu.Controls.Remove(button);
					UIEnvironment.ApplicationMenu.Controls.Remove(page);
				});
			}
		}
	}
}
