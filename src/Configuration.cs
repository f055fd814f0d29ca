using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Linq;
using ABB.Robotics.RobotStudio.Environment;

namespace ValleTia.StudioAppFramework
{
	/// <summary>
	/// Reads and writes, as XML, the window layout (the tool windows' groups, edges, sizes,
	/// auto-hide and floating bounds) and the command customizations (the quick access toolbar).
	/// </summary>
	internal static class Configuration
	{
		/// <summary>
		/// Writes each docked group, from the outer edge in, with its windows (tab order, then the
		/// auto-hidden ones that go back to it), and then the floating windows.
		/// </summary>
		public static void Save(TextWriter writer)
		{
			DockArea dockArea = WindowManager.DockArea;
			List<DockTabInfo> infos = UIEnvironment.Windows.OfType<ToolWindow>().Select(w => dockArea.GetDockTabInfo(w)).Where(i => i != null).ToList();
			XElement root = new XElement("WindowLayout");

			foreach (DockTabGroup grp in dockArea.Controls.OfType<DockTabGroup>().Reverse())
			{
				IEnumerable<XElement> windows = grp.Tabs.Select(t => WindowElement(t.Window, false))
					.Concat(infos.Where(i => i.AutoHideArea != null && i.HomeGroup == grp).Select(i => WindowElement(i.Window, true)));
				XElement group = new XElement("Group", new XAttribute("Dock", grp.Dock), new XAttribute("Size", DockArea.IsLeftOrRight(grp.Dock) ? grp.Width : grp.Height), windows);
				if (group.HasElements)
					root.Add(group);
			}

			foreach (DockTabInfo info in infos.Where(i => i.Floating))
			{
				Rectangle r = info.FloatingWindow.Bounds;
				root.Add(new XElement("Floating", new XAttribute("Id", info.Window.Id),
					new XAttribute("X", r.X), new XAttribute("Y", r.Y), new XAttribute("Width", r.Width), new XAttribute("Height", r.Height)));
			}
			root.Save(writer);
		}

		/// <summary>
		/// Places the windows named in the layout through the API; windows it does not name stay
		/// where they are. Groups are docked in the saved order, each nearest the document area.
		/// </summary>
		public static void Load(TextReader reader)
		{
			XElement root = XElement.Load(reader);

			foreach (XElement group in root.Elements("Group"))
			{
				var windows = group.Elements("Window")
					.Select(e => new { Window = FindToolWindow((string)e.Attribute("Id")), AutoHide = (bool)e.Attribute("AutoHide") })
					.Where(w => w.Window != null).ToList();
				if (windows.Count == 0)
					continue;

				DockStyle dock = (DockStyle)Enum.Parse(typeof(DockStyle), (string)group.Attribute("Dock"));
				int size = (int)group.Attribute("Size");
				// Auto-hidden windows cannot be docked, so every one is pinned first.
				foreach (var w in windows)
					w.Window.AutoHide = false;

				ToolWindow first = windows[0].Window;
				first.Dock(dock);
				Size s = first.Size;
				first.Size = DockArea.IsLeftOrRight(dock) ? new Size(size, s.Height) : new Size(s.Width, size);
				foreach (var w in windows.Skip(1))
					w.Window.DockTabbed(first);
				foreach (var w in windows.Where(w => w.AutoHide))
					w.Window.AutoHide = true;
			}

			foreach (XElement e in root.Elements("Floating"))
			{
				ToolWindow wnd = FindToolWindow((string)e.Attribute("Id"));
				if (wnd == null || wnd.Control == null)
					continue;
				wnd.AutoHide = false;
				wnd.Float();
				wnd.Control.FindForm().Bounds = new Rectangle((int)e.Attribute("X"), (int)e.Attribute("Y"), (int)e.Attribute("Width"), (int)e.Attribute("Height"));
			}
		}

		/// <summary>
		/// Writes the quick access toolbar's controls by command id.
		/// </summary>
		public static void SaveCommandCustomizations(XmlWriter writer)
		{
			CommandBar qat = UIEnvironment.QuickAccessToolBar;
			CommandBarControl current = null;
			try
			{
				XElement toolBar = new XElement("QuickAccessToolBar");
				foreach (CommandBarControl ctl in qat.Controls)
				{
					current = ctl;
					if (ctl is CommandBarSeparator)
						toolBar.Add(new XElement("Separator"));
					else if (ctl.Id != null)
						toolBar.Add(new XElement("Control", new XAttribute("Id", ctl.Id)));
				}
				new XElement("CommandCustomizations", toolBar).WriteTo(writer);
			}
			catch (Exception ex)
			{
				throw new InvalidOperationException(string.Format(Strings.UnableExportCommandsMsg, qat.Id, current?.Caption, ex.Message), ex);
			}
		}

		/// <summary>
		/// Replaces the quick access toolbar's controls with those the input names. Ids of commands
		/// that are neither candidates nor on the toolbar are skipped; input that is not XML, or
		/// not command customizations, throws and changes nothing.
		/// </summary>
		public static void LoadCommandCustomizations(XmlReader reader)
		{
			XElement root;
			try
			{
				root = XElement.Load(reader);
			}
			catch (XmlException ex)
			{
				throw new InvalidDataException(string.Format(Strings.UnableParseImportMsg, reader.BaseURI, ex.Message), ex);
			}
			catch (IOException ex)
			{
				throw new InvalidDataException(string.Format(Strings.UnableReadImportMsg, reader.BaseURI), ex);
			}
			XElement toolBar = root.Element("QuickAccessToolBar");
			if (root.Name != "CommandCustomizations" || toolBar == null)
				throw new InvalidDataException(string.Format(Strings.UnableReadImportMsg, reader.BaseURI));

			CommandBarControlCollection controls = UIEnvironment.QuickAccessToolBar.Controls;
			List<CommandBarControl> known = UIEnvironment.QuickAccessCandidates.Concat(controls).ToList();
			List<CommandBarControl> list = new List<CommandBarControl>();
			foreach (XElement e in toolBar.Elements())
			{
				if (e.Name == "Separator")
					list.Add(new CommandBarSeparator());
				else
				{
					CommandBarControl ctl = known.FirstOrDefault(c => c.Id == (string)e.Attribute("Id"));
					if (ctl != null)
						list.Add(ctl);
				}
			}
			controls.Clear();
			foreach (CommandBarControl ctl in list)
				controls.Add(ctl);
		}

		private static XElement WindowElement(Window wnd, bool autoHide)
		{
			return new XElement("Window", new XAttribute("Id", wnd.Id), new XAttribute("AutoHide", autoHide));
		}

		private static ToolWindow FindToolWindow(string id)
		{
			return UIEnvironment.Windows.OfType<ToolWindow>().FirstOrDefault(w => w.Id == id);
		}
	}
}
