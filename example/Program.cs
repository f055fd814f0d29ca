// The example host: starts the framework and gives it one of each kind of content through the add-in API.
using System;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml;
using ABB.Robotics.RobotStudio.Environment;
using ValleTia.StudioAppFramework;
using static ABB.Robotics.RobotStudio.Environment.RibbonControlLayout;

namespace StudioAppFramework.Example
{
	/// <summary>
	/// Builds the whole example UI from Main with small helpers that create, register and decorate
	/// ribbon tabs, groups and command bar controls, then hands control to the framework's Run.
	/// </summary>
	internal static class Program
	{
		/// <summary>
		/// Written by the Save layout button and read back by Load layout; both files sit in the
		/// user's temp folder, so each run shares the same pair.
		/// </summary>
		private static readonly string LayoutFile = Path.Combine(Path.GetTempPath(), "StudioAppFramework.Example.layout.xml");
		private static readonly string CommandsFile = Path.Combine(Path.GetTempPath(), "StudioAppFramework.Example.commands.xml");

		/// <summary>
		/// Windows Forms needs a single-threaded apartment for OLE-based features such as the
		/// clipboard and drag and drop.
		/// </summary>
		[STAThread]
		private static void Main()
		{
			// The host's report hooks are set before Initialize, so anything the framework reports
			// from then on goes to the console.
			StudioAppFrameworkHost.OnException = (ex, toOutput) => Console.WriteLine("exception: " + ex);
			StudioAppFrameworkHost.OnExceptionOnce = (ex, toOutput) => Console.WriteLine("exception (once): " + ex);
			StudioAppFrameworkHost.OnLogInformation = text => Console.WriteLine("log: " + text);
			// Setting IdExists for every id makes help available on any control; the id printed is
			// the control's HelpId, which Button sets to the command id.
			StudioAppFrameworkHost.CanShowHelp += (s, e) => { e.IdExists = true; Console.WriteLine("can show help: " + e.HelpId); };
			StudioAppFrameworkHost.ShowHelp += (s, e) => Console.WriteLine("show help: " + e.HelpId);
			StudioAppFrameworkHost.Initialize("Studio App Framework Example", SystemIcons.Application);

			UIEnvironment.ExecutingCommand += (s, e) => Console.WriteLine("command: " + e.Button.Id);
			UIEnvironment.ActiveRibbonTabChanged += (s, e) => Console.WriteLine("active tab: " + UIEnvironment.ActiveRibbonTab?.Caption);
			Window.ActiveWindowChanged += (s, e) => Console.WriteLine("active window: " + Window.ActiveWindow?.Caption);
			DocumentWindow.ActiveDocumentWindowChanged += (s, e) => Console.WriteLine("active document: " + DocumentWindow.ActiveDocumentWindow?.Caption);
			UIEnvironment.Exiting += (s, e) => Console.WriteLine("exiting");
			// Exiting and Exited only log; the Exited handler returns a 100 ms delay as the task
			// the event expects.
			UIEnvironment.Exited += (s, e) => { Console.WriteLine("exited"); return Task.Delay(100); };

			// Order matters: AddViewTab and AddWindows take RibbonTabs[0] as the Home tab, and
			// AddQuickAccessAndBackstage looks up Paste by id, so AddHomeTab must run first.
			AddHomeTab();
			AddViewTab();
			AddQuickAccessAndBackstage();
			AddWindows();
			AddStatusBar();
			StudioAppFrameworkHost.Run();
		}

		private static void AddHomeTab()
		{
			// Holds the Grid check state; Check's getter and setter close over this local, so it
			// lives as long as the button.
			bool grid = false;
			RibbonTab home = Tab("Home", "Home");
			UIEnvironment.ActiveRibbonTab = home;

			RibbonGroup clipboard = Group(home, "Clipboard", "Clipboard");
			clipboard.Button = Button("ClipboardDialog", "Clipboard options");
			// The three layouts are for the group at large, medium and small size, in that order.
			Add(clipboard, Button("Paste", "Paste"), Large, Large, SmallTriple);
			Add(clipboard, Button("Cut", "Cut"), SmallTriple, SmallTriple, SmallTripleNoText);
			Add(clipboard, Button("Copy", "Copy"), SmallTriple, SmallTriple, SmallTripleNoText);
			Add(clipboard, Button("FormatPainter", "Format painter"), SmallTripleNoText, SmallTripleNoText, SmallTripleNoText);
			Add(clipboard, Check("ShowGrid", "Grid", () => grid, v => grid = v), SmallTriple, SmallTriple, SmallTripleNoText);

			// The Shape popup is nested inside the Insert menu as a submenu.
			CommandBarPopup shapes = WithImages(new CommandBarPopup("ShapeMenu", "Shape"));
			AddAll(shapes.Controls, Button("InsertLine", "Line"), Button("InsertBox", "Box"));
			var recent = new CommandBarButtonGroup("RecentItems");
			// Items are added each time the group is shown; the tag given to AddItem is what
			// ExecuteCommand prints, so choosing "second.txt" prints 2.
			recent.DisplayCommandGroup += (s, e) => { e.AddItem("first.txt", 1, false); e.AddItem("second.txt", 2, true); };
			recent.ExecuteCommand += (s, e) => Console.WriteLine("button group item: " + e.Tag);
			CommandBarPopup insert = WithImages(new CommandBarPopup("InsertMenu", "Insert"));
			AddAll(insert.Controls, Button("InsertTable", "Table"), Button("InsertPicture", "Picture"), new CommandBarSeparator(),
				shapes, new CommandBarHeader("Recent"), recent);
			// The Run popup gets a click button of its own, RunNow, besides its menu of Run to
			// cursor and Step.
			CommandBarPopup run = WithImages(new CommandBarPopup("RunMenu", "Run") { ClickButton = Button("RunNow", "Run") });
			AddAll(run.Controls, Button("RunToCursor", "Run to cursor"), Button("Step", "Step"));
			RibbonGroup menus = Group(home, "Menus", "Menus");
			Add(menus, insert, Large, Large, SmallTriple);
			Add(menus, run, Large, SmallTriple, SmallTripleNoText);

			var size = new CommandBarComboBox("SizeCombo", "Size") { Width = 80 };
			// The list is cleared before refilling because this runs on every drop-down; without
			// it each opening would append three more entries.
			size.DropDown += (s, e) =>
			{
				size.Items.Clear();
				foreach (string text in new[] { "Small", "Medium", "Large" })
					size.Items.Add(new CommandBarComboBoxItem(text));
			};
			size.SelectedIndexChanged += (s, e) => Console.WriteLine("combo box: " + size.SelectedIndex);
			RibbonGroup style = Group(home, "Style", "Style");
			Add(style, size, SmallTriple, SmallTriple, SmallTriple);
			// Six items in three columns give two rows of 48 by 48 cells.
			Add(style, Gallery("ColorGallery", "Colors", 6), Large, Large, SmallTriple);
			// Shown as an in-ribbon gallery at large and medium size, and as a large button when
			// the group is small.
			Add(style, Gallery("StyleGallery", "Styles", 8), GalleryInGroup, GalleryInGroup, Large);

			RibbonGroup find = Group(home, "Find", "Find");
			// Hosts a plain Windows Forms TextBox in the ribbon.
			Add(find, new CommandBarCustomControl("FindBox", "Find", new TextBox { Width = 100 }), SmallTriple, SmallTriple, SmallTriple);
			Add(find, Button("FindNext", "Find next"), SmallTriple, SmallTriple, SmallTripleNoText);
		}

		private static void AddViewTab()
		{
			// Index 0 is the Home tab because AddHomeTab added it first.
			RibbonTab home = UIEnvironment.RibbonTabs[0];
			RibbonTab view = Tab("View", "View");

			RibbonGroup themes = Group(view, "Themes", "Themes");
			// Each foreach iteration has its own theme variable, so each button's lambda sets its
			// own theme; ids come out as ThemeBlue, ThemeBlack and ThemeSilver.
			foreach (Theme theme in new[] { Theme.Blue, Theme.Black, Theme.Silver })
				Add(themes, Button("Theme" + theme, theme.ToString(), () => UIEnvironment.VisualStyle.Theme = theme), SmallTriple, SmallTriple, SmallTripleNoText);

			RibbonGroup layout = Group(view, "Layout", "Layout");
			Add(layout, Button("SaveLayout", "Save layout", () =>
			{
				// StreamWriter replaces any earlier layout file.
				using (var writer = new StreamWriter(LayoutFile))
					UIEnvironment.SaveWindowConfiguration(writer);
			}), Large, SmallTriple, SmallTripleNoText);
			Add(layout, Button("LoadLayout", "Load layout", () =>
			{
				// Without a saved file the button does nothing.
				if (File.Exists(LayoutFile))
					using (var reader = new StreamReader(LayoutFile))
						UIEnvironment.LoadWindowConfiguration(reader);
			}), Large, SmallTriple, SmallTripleNoText);
			// Added by id rather than as an object, like FileExit in the application menu.
			layout.Controls.Add("ViewDefaultLayout");
			Add(layout, Button("SaveCommands", "Save commands", () =>
			{
				using (XmlWriter writer = XmlWriter.Create(CommandsFile))
					StudioAppFrameworkHost.SaveCommandCustomizations(writer);
			}), SmallTriple, SmallTriple, SmallTripleNoText);
			Add(layout, Button("LoadCommands", "Load commands", () =>
			{
				// Loading replaces the quick access toolbar's controls; only ids found among the
				// candidates or the current toolbar are restored.
				if (File.Exists(CommandsFile))
					using (XmlReader reader = XmlReader.Create(CommandsFile))
						StudioAppFrameworkHost.LoadCommandCustomizations(reader);
			}), SmallTriple, SmallTriple, SmallTripleNoText);

			// The contextual group starts as created here; the Picture tools check below shows and
			// hides it through Visible.
			var tools = new RibbonContextualTabGroup("Picture Tools", Color.Orange);
			RibbonTab format = new RibbonTab("PictureFormat", "Format");
			AddAll(Group(format, "Adjust", "Adjust").Controls, Button("Brightness", "Brightness"), Button("Crop", "Crop"));
			tools.RibbonTabs.Add(format);
			UIEnvironment.RibbonContextualTabGroups.Add(tools);

			// Passed to ShowNotificationArea as the notification's menu; its Hide entry closes the
			// notification of the active document.
			CommandBarPopup notificationMenu = new CommandBarPopup("NotificationMenu");
			notificationMenu.Controls.Add(Button("HideNotification", "Hide", () => DocumentWindow.ActiveDocumentWindow?.HideNotificationArea()));
			RibbonGroup show = Group(view, "Show", "Show");
			// With no active document window the null-conditional makes the button do nothing.
			Add(show, Button("ShowNotification", "Notification", () => DocumentWindow.ActiveDocumentWindow?.ShowNotificationArea(
				SystemIcons.Information.ToBitmap(), "The drawing was changed outside the program.", notificationMenu, "NotificationHelp")),
				Large, SmallTriple, SmallTripleNoText);
			Add(show, Check("ShowPictureTools", "Picture tools", () => tools.Visible, v => tools.Visible = v), SmallTriple, SmallTriple, SmallTripleNoText);
			Add(show, Check("FlashHome", "Flash Home tab", () => home.Flash, v => home.Flash = v), SmallTriple, SmallTriple, SmallTripleNoText);
			StudioAppFrameworkHost.HelpCommand = Button("Help", "Help");
		}

		private static void AddQuickAccessAndBackstage()
		{
			CommandBarButton save = Button("Save", "Save");
			// Ctrl+S runs Save.
			save.KeyboardShortcuts = new[] { Keys.Control | Keys.S };
			CommandBarButton undo = Button("Undo", "Undo");
			AddAll(UIEnvironment.QuickAccessToolBar.Controls, save, undo);
			// Redo and Paste are only candidates, not on the toolbar; listing them here is what
			// lets LoadCommandCustomizations resolve their ids.
			AddAll(UIEnvironment.QuickAccessCandidates, save, undo, Button("Redo", "Redo"), CommandBarButton.FromID("Paste"));

			var info = new Panel { BackColor = Color.White };
			info.Controls.Add(new Label { Text = "Example document information", AutoSize = true, Location = new Point(20, 20) });
			AddAll(UIEnvironment.ApplicationMenu.Controls, Button("FileNew", "New"), new CommandBarCustomControl("InfoPage", "Info", info),
				Button("ShowOptions", "Options", () => UIEnvironment.ApplicationMenu.LaunchOptionsPage("ExampleGeneral")));
			UIEnvironment.ApplicationMenu.Controls.Add("FileExit");
			UIEnvironment.ApplicationMenu.OptionsPages.Add(new ExampleOptionsPage());
		}

		private static void AddWindows()
		{
			var tree = new TreeView();
			tree.Nodes.Add("Station").Nodes.Add("Robot");
			var explorer = new ToolWindow("Explorer", tree, "Explorer");
			UIEnvironment.Windows.Add(explorer, DockStyle.Left);
			UIEnvironment.Windows.Add(new ToolWindow("Properties", new ListBox { Items = { "Name", "Size" } }, "Properties"), DockStyle.Left, explorer, true);
			var output = new ToolWindow("Output", new TextBox { Multiline = true, Text = "Output" }, "Output");
			output.SetTabVisibility(UIEnvironment.RibbonTabs[0], true);
			UIEnvironment.Windows.Add(output, DockStyle.Bottom);
			UIEnvironment.Windows.Add(new ToolWindow("Search", new TextBox(), "Search"), DockStyle.None);
			// AutoHide is set before adding; once the window is docked, DockArea.Attach moves it
			// straight to the auto-hide strip.
			UIEnvironment.Windows.Add(new ToolWindow("Toolbox", new ListBox { Items = { "Pointer", "Line" } }, "Toolbox") { AutoHide = true }, DockStyle.Right);

			UIEnvironment.GroupDocumentWindows = true;
			UIEnvironment.Windows.Add(new ZoomDocument("Drawing1", "Drawing 1") { Category = "Drawings" });
			var notesMenu = new CommandBarPopup("NotesMenu");
			AddAll(notesMenu.Controls, Button("NotesClear", "Clear notes"), Button("NotesPrint", "Print notes"));
			// The popup given as Menu and the pane added below belong to this document window.
			var notes = new DocumentWindow("Notes", new TextBox { Multiline = true, Text = "Some notes" }, "Notes.txt") { Category = "Text", Menu = notesMenu };
			notes.StatusBarPanes.Add(new StatusBarPane("NotesWords") { Text = "2 words" });
			UIEnvironment.Windows.Add(notes);
		}

		private static void AddStatusBar()
		{
			UIEnvironment.StatusBar.Text = "Ready";
			var position = new StatusBarPane("Position") { Text = "Ln 1, Col 1" };
			position.Click += (s, e) => Console.WriteLine("pane click: Position");
			UIEnvironment.StatusBar.Panes.Add(position);
			// The pane hosts a real ProgressBar at 40 percent.
			UIEnvironment.StatusBar.Panes.Add(new StatusBarPane("Progress") { Control = new ProgressBar { Value = 40, Size = new Size(100, 14) } });
		}

		private static RibbonTab Tab(string id, string caption)
		{
			var tab = new RibbonTab(id, caption);
			UIEnvironment.RibbonTabs.Add(tab);
			return tab;
		}

		private static RibbonGroup Group(RibbonTab tab, string id, string caption)
		{
			var group = new RibbonGroup(id, caption);
			tab.Groups.Add(group);
			return group;
		}

		/// <summary>
		/// The control is added to the group first, then its layout is set for the three group
		/// sizes.
		/// </summary>
		private static void Add(RibbonGroup group, CommandBarControl control, RibbonControlLayout large, RibbonControlLayout medium, RibbonControlLayout small)
		{
			group.Controls.Add(control);
			group.SetControlLayout(control, large, medium, small);
		}

		private static void AddAll(CommandBarControlCollection collection, params CommandBarControl[] controls)
		{
			foreach (CommandBarControl control in controls)
				collection.Add(control);
		}

		/// <summary>
		/// Every button is enabled by default, and its HelpId equals its id; without an execute
		/// action no ExecuteCommand handler is attached.
		/// </summary>
		private static CommandBarButton Button(string id, string caption, Action execute = null)
		{
			var button = WithImages(new CommandBarButton(id, caption) { DefaultEnabled = true, HelpText = caption + " (example command)", HelpId = id });
			if (execute != null)
				button.ExecuteCommand += (s, e) => execute();
			return button;
		}

		private static CommandBarButton Check(string id, string caption, Func<bool> get, Action<bool> set)
		{
			// A click writes the negation of the current value; UpdateCommandUI reads the value
			// back, so the check mark follows changes made elsewhere too.
			CommandBarButton button = Button(id, caption, () => set(!get()));
			button.DisplayAsCheckBox = true;
			button.UpdateCommandUI += (s, e) => e.Checked = get();
			return button;
		}

		private static CommandBarGalleryPopup Gallery(string id, string caption, int count)
		{
			// Item ids are the gallery id plus 1 to count, so ColorGallery1 through ColorGallery6;
			// their 32 by 32 bitmaps are left blank.
			var gallery = WithImages(new CommandBarGalleryPopup(id, caption) { NumberOfColumns = 3, GalleryItemSize = new Size(48, 48) });
			for (int i = 1; i <= count; i++)
				gallery.GalleryControls.Add(new CommandBarButton(id + i, caption + " " + i) { DefaultEnabled = true, Image = new Bitmap(32, 32) });
			return gallery;
		}

		/// <summary>
		/// Generic so callers keep the concrete control type, as with the popups' Controls and the
		/// gallery's GalleryControls.
		/// </summary>
		private static T WithImages<T>(T control) where T : CommandBarControl
		{
			control.Image = Square(16);
			control.LargeImage = Square(32);
			return control;
		}

		/// <summary>
		/// For size 16 this fills a 12 by 12 square at (2, 2), leaving a 2-pixel unpainted border
		/// on each side.
		/// </summary>
		private static Bitmap Square(int size)
		{
			var bitmap = new Bitmap(size, size);
			using (Graphics g = Graphics.FromImage(bitmap))
				g.FillRectangle(Brushes.SteelBlue, 2, 2, size - 4, size - 4);
			return bitmap;
		}
	}

	/// <summary>
	/// A document window whose ZoomLevel setter rescales and relabels its Label.
	/// </summary>
	internal class ZoomDocument : DocumentWindow, IZoomableWindow
	{
		/// <summary>
		/// 1.0 stands for 100 percent.
		/// </summary>
		private double _zoom = 1.0;

		public ZoomDocument(string id, string caption)
			: base(id, new Label { Text = "Zoom 100%", TextAlign = ContentAlignment.MiddleCenter, BackColor = Color.White }, caption)
		{
		}

		public double ZoomLevel
		{
			get { return _zoom; }
			set
			{
				_zoom = value;
				// The font is 10 points times the level: at 1.5 it is 15 points and the label
				// reads "Zoom 150%".
				Control.Font = new Font(FontFamily.GenericSansSerif, (float)(10 * value));
				Control.Text = "Zoom " + Math.Round(value * 100) + "%";
				Console.WriteLine("zoom: " + value);
			}
		}
	}

	/// <summary>
	/// Keeps the checkbox's last applied value in _saved; Modified compares it with the current
	/// state of the box.
	/// </summary>
	internal class ExampleOptionsPage : IOptionsPage
	{
		private readonly UserControl _page = new UserControl();
		private readonly CheckBox _check = new CheckBox { Text = "Show the start page", AutoSize = true, Location = new Point(10, 10), Checked = true };
		/// <summary>
		/// Starts true to match the checkbox's initial Checked, so a new page is not modified.
		/// </summary>
		private bool _saved = true;

		public ExampleOptionsPage()
		{
			_page.Controls.Add(_check);
		}

		public string Id => "ExampleGeneral";
		public string Caption => "General";
		public string GroupCaption => "Example";
		public string Description => "Settings of the example program.";
		public Control PageControl => _page;
		public bool Modified => _check.Checked != _saved;

		public bool HasErrors() => false;

		public void Apply()
		{
			_saved = _check.Checked;
			Console.WriteLine("options: Apply");
		}

		public void Reset()
		{
			// Discards unapplied changes by putting back the last applied value.
			_check.Checked = _saved;
			Console.WriteLine("options: Reset");
		}

		public void SetDefault()
		{
			// Only the checkbox changes; _saved stays, so if the applied value was false the page
			// reads as modified until Apply.
			_check.Checked = true;
			Console.WriteLine("options: SetDefault");
		}
	}
}
