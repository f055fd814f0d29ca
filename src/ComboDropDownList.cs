/*
 * The list never takes focus, so keys reach it only through PopupMessage, which the popup
 * manager's message filter calls for the top popup. Moving or wheeling the mouse moves the
 * highlight, and a left-button release or Enter writes the choice back and closes the popups.
 * CalcReqSize gives the size the hosting popup needs.
 */
namespace ValleTia.StudioAppFramework
{
	using System;
	using System.Drawing;
	using System.Drawing.Drawing2D;
	using System.Windows.Forms;
	using ABB.Robotics.RobotStudio.Environment;

	/// <summary>
	/// Owner-drawn list of a combo box's items (those shown) used as its drop-down; selection
	/// follows the mouse and arrow keys and is written back to the combo as the item's index there.
	/// </summary>
	internal class ComboDropDownList : ListBox, IPopupControl
	{
		CommandBarComboBox _cmdBarCombo;

		/// <summary>
		/// Measuring and drawing share this format, so measured widths match the drawn text; NoWrap
		/// and NoClip keep each item on one line.
		/// </summary>
		static StringFormat _sf;

		static ComboDropDownList()
		{
			_sf = new StringFormat(StringFormat.GenericDefault);
			_sf.FormatFlags = StringFormatFlags.FitBlackBox | StringFormatFlags.NoWrap | StringFormatFlags.NoClip;
			_sf.LineAlignment = StringAlignment.Center;
		}

		public ComboDropDownList(CommandBarComboBox combo)
		{
			SetStyle(ControlStyles.StandardDoubleClick, false);
			SetStyle(ControlStyles.StandardClick, false);
			SetStyle(ControlStyles.Selectable, false);
			SetStyle(ControlStyles.SupportsTransparentBackColor, true);

			IntegralHeight = false;
			BorderStyle = BorderStyle.None;
			TabStop = false;

			DrawMode = DrawMode.OwnerDrawFixed;
			// For example, a font height of 13 gives rows 16 pixels high.
			ItemHeight = (int)ThemeManager.Font.GetHeight() + 3;
			_cmdBarCombo = combo;
		}

		/// <summary>
		/// Height is rows times ItemHeight plus 2, for example 5 rows of 16 give 82. Width is the
		/// widest text plus 8, and never less than minWidth.
		/// </summary>
		public Size CalcReqSize(int minWidth)
		{
			var gr = CreateGraphics();
			var height = Items.Count * ItemHeight;
			var width = minWidth;

			for (var i = 0; i < Items.Count; i++)
			{
				var itemWidth = 8 + (int)gr.MeasureString(((CommandBarComboBoxItem)Items[i]).Text, ThemeManager.Font, 9999, _sf).Width;

				if (itemWidth > width)
				{
					width = itemWidth;
				}
			}
    
			gr.Dispose();

			return new Size(width, height + 2);
		}

		protected override void OnDrawItem(DrawItemEventArgs e)
		{
			var gr = e.Graphics;

			gr.FillRectangle(SystemBrushes.Window, e.Bounds);

			var r = e.Bounds;
			// The highlight sits one pixel inside the row and one more pixel short on the right;
			// the text is then shifted 2 right and 1 down.
			r.Inflate(-1, -1);
			r.Width--;

			if ((e.State & DrawItemState.Selected) != 0)
			{
				Draw.DrawControlHighlight(gr, r, true, false, false, false);
			}

			r.X += 2;
			r.Y += 1;

			var txt = ((CommandBarComboBoxItem)Items[e.Index]).Text;
			gr.DrawString(txt, ThemeManager.Font, Brushes.Black, r, _sf);
		}

		protected override void OnMouseMove(MouseEventArgs e)
		{
			base.OnMouseMove(e);
			SelectItemUnderCursor(e.Location);
		}

		protected override void OnMouseWheel(MouseEventArgs e)
		{
			base.OnMouseWheel(e);
			SelectItemUnderCursor(e.Location);
		}

		private void SelectItemUnderCursor(Point p)
		{
			// The row is counted from the first visible row. With TopIndex 3, Y 40 and ItemHeight
			// 16 the index is 5; a point below the last item changes nothing.
			var i = TopIndex + (p.Y / ItemHeight);

			if (i >= 0 && i < Items.Count)
			{
				SelectedIndex = i;
			}
		}

		protected override void OnMouseUp(MouseEventArgs e)
		{
			base.OnMouseUp(e);

			if (e.Button == MouseButtons.Left)
			{
				var idx = SelectedIndex;

				if (idx >= 0)
				{
					// The combo's index is found by looking up the same item object in the combo's
					// own Items, not by reusing the list index.
					_cmdBarCombo.SelectedIndex = _cmdBarCombo.Items.IndexOf((CommandBarComboBoxItem)Items[idx]);
					var popupManager = PopupManager.FromControl(this);

					if (popupManager != null)
					{
						popupManager.CloseAllPopups();
					}
				}
			}
		}

		/// <summary>
		/// Every key-down returns true, handled or not, so it goes no further; all other messages
		/// return false. Up stops at the first row, and Down with no selection (-1) selects row 0.
		/// </summary>
		public bool PopupMessage(Message m)
		{
			if (m.Msg == Win32.WM.KEYDOWN)
			{
				var keycode = m.WParam.ToInt32();

				if (keycode == (int)Keys.Up)
				{
					var i = SelectedIndex - 1;
					
					if (i >= 0) 
					{ 
						SelectedIndex = i;
					}
				}
				else if (keycode == (int)Keys.Down)
				{
					var i = SelectedIndex + 1;

					if (i < Items.Count)
					{
						SelectedIndex = i;
					}
				}
				else if (keycode == (int)Keys.Enter)
				{
					var idx = SelectedIndex;
					// The popups close before the index is written back to the combo.
					PopupManager.FromControl(this).CloseAllPopups();

					if (idx >= 0)
					{
						_cmdBarCombo.SelectedIndex = _cmdBarCombo.Items.IndexOf((CommandBarComboBoxItem)Items[idx]);
					}
				}

				return true;
			}

			return false;
		}
	}
}
