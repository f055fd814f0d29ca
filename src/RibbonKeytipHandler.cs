using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using ABB.Robotics.RobotStudio.Environment;
using ValleTia.EnvironmentAPI;

namespace ValleTia.StudioAppFramework
{
	/// <summary>
	/// Keyboard access to the ribbon: Alt shows a letter on every tab and a digit on every quick
	/// access toolbar button; a tab's letter selects it and shows letters on its controls, a
	/// control's letter clicks it. Esc steps back.
	/// </summary>
	internal class RibbonKeytipHandler
	{
		const int WM_SYSKEYDOWN = 0x104, WM_SYSKEYUP = 0x105, VK_MENU = 0x12;

		readonly RibbonControl _ribbon;
		readonly Dictionary<char, Action> _keys = new Dictionary<char, Action>();
		readonly List<Label> _labels = new List<Label>();
		KeytipHandlerState _state;
		bool _altAlone;

		public RibbonKeytipHandler(RibbonControl ribbon)
		{
			_ribbon = ribbon;
		}

		/// <summary>The selected tab's RibbonTab while the tab keytips show, drawn as focused.</summary>
		public object FocusedElement
		{
			get { return _state == KeytipHandlerState.Tabs && _ribbon.SelectedTab != null ? _ribbon.SelectedTab.RibbonTab : null; }
		}

		public void Dismiss()
		{
			SetState(KeytipHandlerState.None);
		}

		/// <summary>Shows the keytips of the state: Tabs (tabs and toolbar) or Controls (the selected tab's controls).</summary>
		public void SetState(KeytipHandlerState state)
		{
			foreach (Label label in _labels)
				label.Dispose();
			_labels.Clear();
			_keys.Clear();
			_state = state;
			if (state == KeytipHandlerState.Tabs)
			{
				foreach (RibbonTabInfo tab in _ribbon.RibbonTabs)
				{
					RibbonTabInfo t = tab;
					Add(tab.IsBackstageTab ? "F" : tab.Text, new Point(tab.Pos + tab.Width / 2, Metrics.TitleAndRibbonTabHeight), () => SelectTab(t));
				}
				ToolBar qat = _ribbon.QuickAccessToolbar;
				foreach (ToolBarItem item in qat.Items)
				{
					CommandBarButton button = item.Control as CommandBarButton;
					if (button != null && item.Enabled)
						Add("123456789", new Point(qat.Left + item.X + item.Width / 2, qat.Bottom), async () =>
						{
							Dismiss();
							await EventDispatcher.RaiseExecuteCommandAsync(button);
						});
				}
			}
			else if (state == KeytipHandlerState.Controls)
			{
				foreach (var l in _ribbon.Controller.GetLayout())
				{
					CommandBarControl ctl = l.Item1;
					Rectangle r = l.Item2;
					if (!_ribbon.Controller.ControlStates[ctl].Enabled)
						continue;
					// Large items get their keytip at the bottom centre, the others at the left.
					Point at = l.Item3 != null && l.Item3.Type == RibbonItemType.Large ? new Point(r.Left + r.Width / 2, r.Bottom - 4) : new Point(r.Left + Metrics.KeytipMinWidth / 2, r.Bottom - 4);
					Add(ctl.Caption, at, () =>
					{
						Dismiss();
						_ribbon.Controller.SimulateClick(ctl);
					});
				}
			}
			_ribbon.Invalidate();
		}

		/// <summary>
		/// The key is the caption's mnemonic, else its first free letter or digit, else any free
		/// one; a label shows it centred on the point.
		/// </summary>
		void Add(string caption, Point at, Action action)
		{
			caption = caption ?? "";
			int amp = caption.IndexOf('&');
			string candidates = (amp >= 0 && amp + 1 < caption.Length ? caption.Substring(amp + 1, 1) : "") + caption + "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";
			foreach (char c in candidates.ToUpperInvariant())
			{
				if (!(c >= 'A' && c <= 'Z' || c >= '0' && c <= '9') || _keys.ContainsKey(c))
					continue;
				_keys[c] = action;
				Label label = new Label();
				label.Text = c.ToString();
				label.AutoSize = false;
				label.TextAlign = ContentAlignment.MiddleCenter;
				label.BorderStyle = BorderStyle.FixedSingle;
				label.BackColor = SystemColors.Info;
				label.ForeColor = SystemColors.InfoText;
				label.Font = ThemeManager.Font;
				label.Size = new Size(Metrics.KeytipMinWidth, Metrics.KeytipHeight);
				label.Location = new Point(at.X - label.Width / 2, at.Y - label.Height / 2);
				_ribbon.Controls.Add(label);
				label.BringToFront();
				_labels.Add(label);
				return;
			}
		}

		void SelectTab(RibbonTabInfo tab)
		{
			UIEnvironment.BackstageVisible = tab.IsBackstageTab;
			if (tab.IsBackstageTab)
			{
				Dismiss();
				return;
			}
			UIEnvironment.ActiveRibbonTab = tab.RibbonTab;
			if (UIEnvironment.RibbonMinimized)
				_ribbon.ExpandMinimizedRibbon(true);
			SetState(KeytipHandlerState.Controls);
		}

		/// <summary>Returns true when the message was a keytip key and is handled.</summary>
		public bool PreFilterMessage(Message m)
		{
			if (m.Msg == Win32.WM_KEYDOWN || m.Msg == WM_SYSKEYDOWN)
			{
				int key = m.WParam.ToInt32();
				// Alt pressed and released with no other key in between toggles the keytips.
				_altAlone = key == VK_MENU;
				if (_state == KeytipHandlerState.None || key == VK_MENU)
					return false;
				Action action;
				if (key == (int)Keys.Escape)
					SetState(_state == KeytipHandlerState.Controls ? KeytipHandlerState.Tabs : KeytipHandlerState.None);
				else if (_keys.TryGetValue((char)key, out action))
					action();
				else if (!(key >= 'A' && key <= 'Z' || key >= '0' && key <= '9'))
				{
					Dismiss();
					return false;
				}
				return true;
			}
			if ((m.Msg == Win32.WM_KEYUP || m.Msg == WM_SYSKEYUP) && m.WParam.ToInt32() == VK_MENU && _altAlone)
			{
				_altAlone = false;
				if (_state == KeytipHandlerState.None && _ribbon.Visible && _ribbon.QuickAccessToolbar != null && PopupManager.FromControl(_ribbon).ActivePopup == null)
					SetState(KeytipHandlerState.Tabs);
				else
					Dismiss();
				return true;
			}
			// Any mouse press leaves keytip mode.
			if (_state != KeytipHandlerState.None && (m.Msg == Win32.WM.LBUTTONDOWN || m.Msg == Win32.WM.NCLBUTTONDOWN || m.Msg == Win32.WM.RBUTTONDOWN || m.Msg == Win32.WM.NCRBUTTONDOWN))
				Dismiss();
			return false;
		}
	}
}
