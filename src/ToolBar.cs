/*
 * Renders a command bar's visible controls as a row or column of buttons, headers, split popups,
 * combo boxes and hosted controls, and turns mouse input into popups, drop-downs and command
 * execution. DoLayout rebuilds the shared item list only when a layout is pending, measuring each
 * item through UpdateItem; OnPaint and ItemFromPos then read positions and widths from that list.
 * A mouse move sets the tracked control and item, a left press arms a button or opens a popup, and
 * a release over the same control runs its command. UpdateCommandUI refreshes each item's enabled
 * and checked state after layout, on idle and after commands, and repaints only when something
 * changed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using ABB.Robotics.RobotStudio.Environment;
using ValleTia.EnvironmentAPI;

namespace ValleTia.StudioAppFramework
{	
	/// <summary>
	/// Layout record for one visible non-separator control. X and Y are client coordinates set by
	/// DoLayout, and Width comes from UpdateItem. Enabled and Checked are cached so that
	/// UpdateCommandUI can repaint only on a change.
	/// </summary>
	internal class ToolBarItem
	{
		public CommandBarControl Control;
		public Image Image;
		public int X;
		public int Y;
		public int Width;
		public bool Enabled;
		public bool Checked;
		public string Text;
		/// <summary>
		/// Set when a visible separator follows this item; after layout the last item never keeps
		/// it.
		/// </summary>
		public bool SeparatorAfter;
	}

	internal class ToolBar : Control, IToolbarControl
	{
		/// <summary>
		/// A single shared format, used both to measure and to draw captions. It centers text both
		/// ways with no wrapping, clipping or trimming, so measured widths match what OnPaint
		/// draws.
		/// </summary>
		static ToolBar ()
		{
			_textFormat = new StringFormat
				(StringFormatFlags.NoWrap | StringFormatFlags.NoClip);

			_textFormat.Alignment = StringAlignment.Center;
			_textFormat.LineAlignment = StringAlignment.Center;
			_textFormat.Trimming = StringTrimming.None;
		}

		/// <summary>
		/// The bar starts just wider than the gripper and marks a layout as pending, so the
		/// DoLayout call builds the item list and the preferred width straight away.
		/// </summary>
		public ToolBar (CommandBar cmdBar, bool showGripper)
		{
			SetStyle ( ControlStyles.AllPaintingInWmPaint, true);
			SetStyle ( ControlStyles.UserPaint, true);
			SetStyle ( ControlStyles.DoubleBuffer, true);
			SetStyle ( ControlStyles.SupportsTransparentBackColor, true);
			SetStyle ( ControlStyles.ResizeRedraw, true);

			Name = cmdBar.Id;
			_commandBar = cmdBar;
            _gradientBackground = true;
			BackColor = Color.Transparent;

			Width = Metrics.ToolBarGripperWidth + 3;
            Height = Metrics.ToolBarHeight;
			_preferredWidth = Width;

            _screenTipMgr = new ScreenTipManager(this);
			_needLayout = true;
			DoLayout ( );
            Name = cmdBar.Id;
        }

        public bool GradientBackground
		{
			get { return _gradientBackground; }
			set { _gradientBackground = value; Invalidate (); }
		}

		public bool ShowBorder 
		{ 
			get { return false; } 
			set { } 
		}

		/// <summary>
		/// Valid only for a horizontal bar. DoLayout does nothing unless a layout was requested, so
		/// this returns the width from the latest layout: the content extent plus a 3 pixel margin,
		/// never below ToolBarButtonWidth.
		/// </summary>
		public int PreferredWidth 
		{
			get 
			{
				if (!_horizontal) throw new NotSupportedException ();
				DoLayout ();
				return _preferredWidth;
			}
		}

		/// <summary>
		/// Setting either value forces an immediate relayout. A vertical bar that holds a hosted
		/// custom control makes that layout throw NotSupportedException.
		/// </summary>
		public bool Horizontal 
		{
			get { return _horizontal; }
			set 
			{
				_horizontal = value;
				_needLayout = true;
				DoLayout ();
			}
		}

		public event EventHandler PreferredWidthChanged;

		public bool UseDrawThemeTextEx
		{
			get { return _useDrawThemeTextEx; }
			set { _useDrawThemeTextEx = value; }
		}
		
		internal List<ToolBarItem> Items
		{
			get { return _listItems; }
		}	

		/// <summary>
		/// Re-measures every item bound to ctl. A Graphics is created only when some item matches,
		/// and only then is the bar repainted. The positions of later items stay as they are until
		/// the next DoLayout, so a changed width does not shift its neighbours.
		/// </summary>
		public void UpdateItem (CommandBarControl ctl)
		{
			Graphics g = null;

			foreach (ToolBarItem item in _listItems)
			{
				if ( item.Control != ctl ) continue;

				if ( g == null ) g = CreateGraphics ( );

				UpdateItem ( g, item );
			}

			if ( g != null ) 
			{
				g.Dispose ( );
				Invalidate ( );
			}
		}

		/// <summary>
		/// Resets the image and sets Enabled to true, leaving the real state to UpdateCommandUI,
		/// then sets Width by control type. Captions drop ampersands and, except on popups, the
		/// "{0}" placeholder, and are measured within at most 150 pixels. Example: a header
		/// measured at 40.7 truncates to 40, and adding 2 and then 2 more gives a width of 44.
		/// </summary>
		private void UpdateItem (Graphics g, ToolBarItem item)
		{
			CommandBarControl ctl = item.Control;
			
			item.Image = Metrics.SelectSmallImage ( ctl );
			item.Enabled = true;

			if (ctl is CommandBarHeader)
			{
				item.Text = ctl.Caption.Replace ("&", "").Replace ("{0}", "");
				int textWidth = (int)g.MeasureString ( item.Text, ThemeManager.Font, 150,_textFormat).Width + 2;

				item.Width = textWidth + 2;
			}
			else if (ctl is CommandBarButton)
			{
				if (ctl.Image != null)
				{
					item.Width = Metrics.ToolBarButtonWidth + 2;
				}
				else
				{
					item.Text = ctl.Caption.Replace ("&", "").Replace("{0}","");
					int textWidth = (int)g.MeasureString ( item.Text, ThemeManager.Font, 150,_textFormat).Width + 2;

					item.Width = textWidth + 2;
				}
			}
			else if (ctl is CommandBarPopup)
			{
				// A split popup adds SplitButtonWidth for its arrow part. Without an image, its
				// text measure adds 1 rather than 2.
				if (ctl.Image != null)
				{
					item.Width = Metrics.ToolBarButtonWidth + Metrics.SplitButtonWidth + 2;
				}
				else
				{
					item.Text = ctl.Caption.Replace ("&", "");
					int textWidth = (int)g.MeasureString ( item.Text, ThemeManager.Font, 150,_textFormat).Width + 1;

					item.Width = textWidth + Metrics.SplitButtonWidth + 2;
				}
			}
			else if ( item.Control is CommandBarComboBox )
			{
				item.Width = (item.Control as CommandBarComboBox).GetScaledWidth()
					+ Metrics.ToolBarComboButtonWidth; 
			}
			else if(item.Control is CommandBarCustomControl)
			{
				// A hosted control becomes a child of the bar. It takes the bar height less 4
				// pixels, starts 2 pixels down and is shown. Without a control, the item keeps
				// only a 2 pixel gap.
				CommandBarCustomControl ctlCC = (CommandBarCustomControl)item.Control;
				if(ctlCC.Control != null)
				{
					if ( !_horizontal ) throw new NotSupportedException();

					item.Width = ctlCC.Control.Width + 2;
					// This check stops repeated layouts from adding the same control again.
					if(ctlCC.Control.Parent != this)
						Controls.Add ( ctlCC.Control );
					ctlCC.Control.Height = (Metrics.ToolBarHeight - 4);
					ctlCC.Control.Location = new Point(item.X, 2);
					ctlCC.Control.Visible = true;
				}
				else
					item.Width = 2;
			}
			else
				throw new NotSupportedException("CommandBarControl type not supported");
		}

		/// <summary>
		/// Returns false at once when no layout is pending. The pending flag is cleared before the
		/// disposed check, so a disposed bar also drops the request. Otherwise the method rebuilds
		/// the item list from the visible controls, recomputes the preferred width of a horizontal
		/// bar, refreshes command state and returns whether any item exists.
		/// </summary>
		public bool DoLayout ()
		{
			if (!_needLayout) return false;
			_needLayout = false;

			if (IsDisposed) 
				return false;

			Graphics g = CreateGraphics ();
			_listItems.Clear ();

			// Running offset along the bar's main axis: X when horizontal, Y when vertical,
			// starting 3 pixels in.
			int baseX = 3;

			foreach (CommandBarControl ctl in _commandBar.Controls)
			{
				if (ctl.Visible)
				{
					// A separator creates no item. A leading separator is dropped; otherwise the
					// previous item is flagged and a gap is reserved, so two adjacent separators
					// reserve two gaps.
					if (ctl is CommandBarSeparator)
					{
						if (_listItems.Count > 0)
						{
							_listItems [_listItems.Count - 1].SeparatorAfter = true;
							baseX += Metrics.ToolBarSeparatorWidth;
						}
					}
					else
					{
						ToolBarItem item = new ToolBarItem();
						_listItems.Add ( item );
						item.Control = ctl;
						// UpdateItem places a hosted control at the item's X.
						item.X = baseX;

						UpdateItem ( g,item );

						if (_horizontal)
						{
							item.X = baseX;
							item.Y = 0;
						}
						else
						{
							item.Y = baseX;
							// A vertical bar centers each item across its width; with a bar 30
							// pixels wide and an item 24 wide, X is 3.
							item.X = (Width - item.Width)/2;
						}

						// Combo boxes are nudged 1 pixel along the axis and take 2 extra pixels of
						// room.
						if(item.Control is CommandBarComboBox) {
							if (_horizontal)
								item.X++;
							else
								item.Y++;

							baseX += 2;
						}
						// In a vertical bar every item advances by one ToolBarHeight row, whatever
						// its width.
						baseX += _horizontal ? item.Width : Metrics.ToolBarHeight;
					}
				}
			}

			// A separator after the last item would leave a trailing gap, so its flag is cleared
			// and its width is given back.
			if (_listItems.Count > 0)
            {
                ToolBarItem item = _listItems [_listItems.Count - 1];

                if (item.SeparatorAfter)
                {
                    item.SeparatorAfter = false;
                    baseX -= Metrics.ToolBarSeparatorWidth;
                }
			}

			// Example: two image buttons with a separator between them give baseX = 3 + 2 ×
			// (ToolBarButtonWidth + 2) + ToolBarSeparatorWidth, and the preferred width adds 3
			// more. The event fires only when the value changes.
			if (_horizontal)
			{
				int prevWidth = _preferredWidth;
				_preferredWidth = baseX + 3;
				if (_preferredWidth < Metrics.ToolBarButtonWidth )
					_preferredWidth = Metrics.ToolBarButtonWidth;
	
				if ( prevWidth != _preferredWidth && PreferredWidthChanged != null )
					PreferredWidthChanged ( this, EventArgs.Empty );
			}

			g.Dispose ();
			// Command state is refreshed here because UpdateItem marked every item as enabled.
			UpdateCommandUI ();
			return _listItems.Count > 0;
		}

		public void OnIdle ()
		{
			UpdateCommandUI ();
		}

		/// <summary>
		/// Only marks the layout as stale; the work happens at the next DoLayout call, such as the
		/// one made by PreferredWidth or Horizontal.
		/// </summary>
		public void NeedLayout ()
		{
			_needLayout = true;			
		}
          
		/// <summary>
		/// Paints the gradient background, then each item in list order: a highlight when hot,
		/// pressed or checked, then its image or caption, a drop arrow for popups, and any
		/// separator after it.
		/// </summary>
		protected override void OnPaint ( PaintEventArgs e)
		{
			Graphics g = e.Graphics;

			g.SmoothingMode = SmoothingMode.AntiAlias;			
			g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;

			// The bottom pixel row is left out of the background fill and out of the fit test
			// below.
			Rectangle bounds = new Rectangle(0, 0, Width, Height - 1);
			if (_gradientBackground)
			{
				Brush brush = Draw.GetGradientBrush (bounds, ThemeColors.StatusBarBlend, new float[] {0, 1}); 
				g.FillRectangle (brush, bounds);
				brush.Dispose ();
			}

			foreach (ToolBarItem item in _listItems)
			{				
				// Items that would run past the last pixel are skipped whole rather than clipped,
				// so a short bar drops its trailing items.
				if (_horizontal && item.X + item.Width > Width - 1 
					|| !_horizontal && item.Y + Metrics.ToolBarHeight > Height - 1)
					continue;

				// Hot tracking and pressing both need the tracked item to be enabled. Pressing
				// also needs an armed control, which OnMouseDown sets only for enabled buttons.
				bool isHotTracked = _trackedItem == item && _trackedItem.Enabled;
				bool isPressed = _trackedItem == item && _trackedItem.Enabled && _pressedControl != null;
				bool isChecked = item.Checked;

				Brush textColor;

				if ( item.Control is CommandBarComboBox )
				{
					CommandBarComboBox cb = (CommandBarComboBox)item.Control;
					Rectangle r = new Rectangle(item.X,item.Y + 3,item.Width - 1,Metrics.ToolBarHeight - 6);

					RibbonTabRenderer.DrawComboBox (
						g, cb, cb.GetScaledWidth(), r, true, 
						isHotTracked, isPressed, false);
				}
				else
				{
					if ( isHotTracked | isPressed || item.Checked )
					{
						if (item.Control is CommandBarButton)
						{
							Rectangle r = new Rectangle(item.X,item.Y + 1,item.Width - 2,Metrics.ToolBarHeight - 4);
							Draw.DrawControlHighlight(g, r, isHotTracked, isChecked, isPressed, false);
						}
						else if (item.Control is CommandBarPopup)
						{
							Rectangle r = new Rectangle(item.X,item.Y + 1,item.Width - 2,Metrics.ToolBarHeight - 4);

                            // While a menu or drop-down from this bar is open, the popup item is
                            // drawn pressed.
                            if (_activePopup != null)
                            {
                                Draw.DrawControlHighlight(g, r, false, false, true, false);
                            }
                            else
                            {
                                CommandBarPopup popup = item.Control as CommandBarPopup;

                                // For a split popup with a click button, the last argument to
                                // DrawSplitControlHighlight is true unless the pointer is over the
                                // click part. OnMouseMove tracks that part as the click button
                                // itself.
                                if (popup != null && popup.ClickButton != null)
                                {
                                    bool subIsHotTracked = false;
                                    bool isControlHotTracked =
                                       _trackedControl == popup.ClickButton;
                                    bool subIsPressed = _pressedControl == popup.ClickButton;

                                    if (subIsPressed || isPressed)
                                    {
                                        Draw.DrawSplitControlHighlight(g, r,
                                            RibbonItemType.Small, true, subIsHotTracked, !isControlHotTracked);
                                    }
                                    else if (isControlHotTracked || isHotTracked || subIsHotTracked)
                                    {
                                        Draw.DrawSplitControlHighlight(g, r,
                                            RibbonItemType.Small, false, subIsHotTracked, !isControlHotTracked);

                                    }
                                }
                                else
                                {
                                    Draw.DrawControlHighlight(g, r, isHotTracked, isChecked, isPressed, false);
                                }
                            }
						}
					}
						
					// The color used by the text and the down arrows
					textColor = item.Enabled ? ThemeColors.TextBrush : ThemeColors.DisabledTextBrush;

					// On this theme, idle enabled captions and arrows are drawn white; any
					// highlight keeps the theme text color.
					if ( UIEnvironment.VisualStyle.Theme == Theme.Office2010Black 
						&& !isHotTracked
						&& !isPressed
                        && !isChecked
						&& item.Enabled
						)
						textColor = Brushes.White;

					Image image = item.Image;

					if (image != null)
					{
						// The image is centered in a cell ToolBarButtonWidth wide: across the bar
						// height in a horizontal bar, and within the item's row in a vertical one.
						// With a 22 pixel cell and a 16 pixel image, the X offset is 3.
						int imgOffsetY = _horizontal
							? (Height - Metrics.SmallImageSize) / 2
							: item.Y + (Metrics.ToolBarHeight - Metrics.SmallImageSize) / 2;

						int imgOffsetX = item.X + (Metrics.ToolBarButtonWidth - Metrics.SmallImageSize) / 2;

						if (item.Enabled)
							g.DrawImage (image, new Rectangle (imgOffsetX, imgOffsetY, Metrics.SmallImageSize, Metrics.SmallImageSize));
						else
							Draw.DrawImageDisabled ( g, image, imgOffsetX, imgOffsetY, new Size ( Metrics.SmallImageSize, Metrics.SmallImageSize));								
					}
					else if (item.Text != null)
					{
						// A popup's text rectangle leaves out the split arrow area, so the caption
						// centers to the left of the arrow.
						Rectangle rightText = new Rectangle(item.X, item.Y, item.Width, _horizontal ? Height : Metrics.ToolBarHeight);
						if ( item.Control is CommandBarPopup )
							rightText.Width -= Metrics.SplitButtonWidth;

						// The DWM text path is used only for an idle item. It shifts the rectangle
						// one pixel right and then restores it.
						if ( _useDrawThemeTextEx && ThemeManager.IsDwmEnabled && !isHotTracked && !isPressed && !isHotTracked)
						{							
							rightText.X += 1;
							DrawThemeTextExWrapper.DrawText(
								g, item.Text,
								ThemeManager.Font, 
								rightText, ((SolidBrush)textColor).Color, false,
								TextFormatFlags.Default);

							rightText.X -= 1;
						}
						else
						{
							rightText.Y++;
							g.DrawString (item.Text, ThemeManager.Font, textColor, rightText, _textFormat );
						}
					}

					if (item.Control is CommandBarPopup)
					{
						// The arrow is centered in the split area at the item's right edge, 2
						// pixels above the middle of the row.
						int butY = item.Y + (Metrics.ToolBarHeight / 2) - 2;
						int butX = item.X + item.Width - (Metrics.SplitButtonWidth / 2);

						using (Pen arrowPen = new Pen (textColor))
							Draw.DrawDownArrow ( g, butX, butY, arrowPen );
					}

					if (item.SeparatorAfter)
					{
						// The divider is drawn 2 pixels past the item, inside the gap DoLayout
						// reserved with ToolBarSeparatorWidth. Its shadow line is drawn 1 pixel to
						// the right, or below in a vertical bar.
						if (_horizontal)
						{
							int posSep = item.X + item.Width + 2;
							g.DrawLine (ThemeColors.SeparatorPen, posSep, item.Y + 5, posSep, Metrics.ToolBarHeight - 6);
							g.DrawLine (ThemeColors.SeparatorShadowPen, posSep + 1, item.Y + 6, posSep + 1, Metrics.ToolBarHeight - 5);
						}
						else
						{
							int posSep = item.Y + Metrics.ToolBarHeight + 2;
							g.DrawLine (ThemeColors.SeparatorPen, 5, posSep, Width - 6, posSep);
							g.DrawLine (ThemeColors.SeparatorShadowPen, 6, posSep + 1, Width - 5, posSep + 1);
						}
					}
				}
			}
		}

		/// <summary>
		/// Tracking stops while a popup is open, so the highlighted item stays put until
		/// popup_Closed clears it.
		/// </summary>
		protected override void OnMouseMove ( MouseEventArgs e )
		{
			base.OnMouseMove ( e );

            Cursor.Current = Cursors.Arrow;

			if ( _activePopup != null )
				return;

			ToolBarItem newTrackItem = ItemFromPos ( e.X, e.Y );
			CommandBarControl newTrack = newTrackItem != null ? newTrackItem.Control : null;

			// Over a split popup, the part left of the arrow zone, less a 2 pixel margin, tracks
			// the click button. With X 100, width 40 and SplitButtonWidth 10, any pointer x below
			// 128 does.
			if ( newTrack is CommandBarPopup )
			{
				CommandBarPopup popup = ( CommandBarPopup) newTrack;
				if(popup.ClickButton != null) {
					if(e.X < (newTrackItem.X + newTrackItem.Width - Metrics.SplitButtonWidth - 2))
						newTrack = popup.ClickButton;
				}
			}

			// A change of target repaints the bar. The tracked item stays the popup's item even
			// when its click button is the tracked control.
			if ( newTrack != _trackedControl )
			{
				_trackedControl = newTrack;
				_trackedItem = newTrackItem;				
				Invalidate ( );
			}

			if (_trackedControl != null)
			{
				// A screen tip is offered only for controls with an image, a large image or help
				// text, and is placed 24 pixels below the item's top.
				bool screenTip = _trackedControl.Image != null || _trackedControl.LargeImage != null || !string.IsNullOrEmpty ( _trackedControl.HelpText );
				if ( screenTip )
				{
					_screenTipMgr.SetTrackedControl ( _trackedControl );
					_screenTipMgr.Location = new Point ( _trackedItem.X, _trackedItem.Y + 24 );
					_screenTipMgr.TopLocation = new Point ( _trackedItem.X, _trackedItem.Y);
				}
						
			}
            else
            {
                _screenTipMgr.SetTrackedControl(null);
            }          
		}

		/// <summary>
		/// Returns the first item whose span strictly contains the point along the bar's main axis.
		/// The other coordinate is not checked, and border pixels count as outside.
		/// </summary>
		private ToolBarItem ItemFromPos ( int x, int y )
		{
			foreach (ToolBarItem item in _listItems )
			{
				if ( item.Control is CommandBarSeparator ) continue;

				if ( _horizontal )
				{
					if ( x > item.X && x < item.X + item.Width )
						return item;
				}
				else
				{
					if ( y > item.Y && y < item.Y + Metrics.ToolBarHeight )
						return item;
				}
			}

			return null;
		}

		protected override void OnMouseDown ( MouseEventArgs e )
		{
			base.OnMouseDown ( e );

			if (e.Button == MouseButtons.Left && _trackedControl != null )
			{
                _screenTipMgr.CloseScreenTip();

				if ( _trackedControl is CommandBarPopup )
				{
					// A disabled popup returns before the repaint and leaves tracking as it is.
					if (!CommandBarManager.IsPopupEnabled((CommandBarPopup)_trackedControl))
						return;

					// The menu opens at the item's bottom-left corner in screen coordinates, with
					// a rectangle over the item passed alongside. Closed is hooked so that
					// popup_Closed can reset tracking.
					Point pt = new Point ( _trackedItem.X, _horizontal ? Height - 1 : _trackedItem.Y + Metrics.ToolBarHeight - 1);
					pt = PointToScreen (pt);
					
					_activePopup = new PopupMenu ( (CommandBarPopup) _trackedControl, true );

					PopupManager.FromControl ( this ).ShowPopupAsync (
						_activePopup, pt,
						new Rectangle ( pt.X,_horizontal? pt.Y - Height + 3 : pt.Y,_trackedItem.Width,_horizontal ? Height : Metrics.ToolBarHeight) );
					
					_activePopup.Closed += popup_Closed;
					_activePopup.Show ( );
				}
				else if (_trackedControl is CommandBarComboBox)
				{
					Point pt = new Point(_trackedItem.X, _horizontal ? Height - 4 : _trackedItem.Y + Metrics.ToolBarHeight - 4);
					pt = PointToScreen(pt);

					CommandBarComboBox comboBox = (CommandBarComboBox)_trackedControl;

					// The drop-down event is raised before Items is read, so handlers can fill or
					// change the list. Entries whose click button reports disabled are left out;
					// entries without a click button are always listed.
					EventDispatcher.RaiseComboDropDown(comboBox);

					if (comboBox.Items.Count > 0)
					{
						ComboDropDownList list = new ComboDropDownList(comboBox);

						foreach (CommandBarComboBoxItem cmdItem in comboBox.Items)
						{
							if ( cmdItem.ClickButton != null )
							{
								bool enabled, isChecked;
								EventDispatcher.RaiseUpdateUI ( cmdItem.ClickButton, out enabled, out isChecked);

								if ( !enabled )
									continue;
							}
							
							list.Items.Add(cmdItem);
						}

						// No popup opens when nothing is left to show. Otherwise the current
						// selection is preselected and the list is sized from the item width.
						if (list.Items.Count > 0)
						{
							if (comboBox.SelectedIndex >= 0) { list.SelectedItem = comboBox.Items[comboBox.SelectedIndex]; }

							_activePopup = new PopupContainer(list);
							_activePopup.Closed += popup_Closed;
							_activePopup.Size = list.CalcReqSize(_trackedItem.Width);
							PopupManager.FromControl(this).ShowPopupAsync(_activePopup, pt);
						}
					}
				}
				else
				{
					CommandBarButton cmdButton = _trackedControl as CommandBarButton;

					if (cmdButton != null && _trackedItem.Enabled)
					{
						// Arms an enabled button. OnMouseUp runs it only if released over the same
						// control.
						_pressedControl = _trackedControl;

						// When the bar sits inside a popup menu, pressing a button closes every
						// popup at once.
						if (Parent is PopupMenu)
						{
							(Parent as PopupMenu).PopupManager.CloseAllPopups();
						}
					}						
				}

				Invalidate ( );
			}
		}

		/// <summary>
		/// Clears state only for the popup that is currently open, so a Closed event from an older
		/// popup cannot reset tracking for a newer one.
		/// </summary>
		private void popup_Closed ( object sender, EventArgs e )
		{
			if ( _activePopup == (PopupBase) sender )
			{
				_activePopup = null;
				_trackedControl = null;
				_trackedItem = null;
				_pressedControl = null;
				Invalidate ( );
			}
		}

		/// <summary>
		/// Runs a command only when the mouse is released over the control it was pressed on.
		/// Execution is awaited before state is refreshed. The armed control is cleared only
		/// afterwards, so the item stays drawn pressed while the command runs.
		/// </summary>
		protected override async void OnMouseUp (MouseEventArgs e)
		{
            base.OnMouseUp(e);

            if (_pressedControl != null && _pressedControl == _trackedControl)
			{
				CommandBarPopup popup = _trackedControl as CommandBarPopup;
				if (popup != null && popup.ClickButton != null)
				{
					if (Parent is PopupMenu)
					{
						(Parent as PopupMenu).PopupManager.CloseAllPopups();
					}

					await EventDispatcher.RaiseExecuteCommandAsync(popup.ClickButton);
					UpdateCommandUI();
				}

				CommandBarButton cmdButton = _trackedControl as CommandBarButton;
				if (cmdButton != null)
				{
					// The disabled check is repeated at release because the state can change
					// between press and release.
					if (!CommandBarManager.Instance.IsDisabled(cmdButton))
					{
						await EventDispatcher.RaiseExecuteCommandAsync(cmdButton);
						UpdateCommandUI();
					}
				}
			}

			_pressedControl = null;
			Invalidate ( );
		}

		protected override void OnMouseLeave ( EventArgs e )
		{
			base.OnMouseLeave ( e );

			// While a popup is open, leaving the bar keeps the item tracked so it stays
			// highlighted. The screen tip is dropped in every case.
			if ( _trackedControl != null && _activePopup == null)
			{				
				_trackedControl = null;
				_trackedItem = null;
				Invalidate ( );
			}

			_screenTipMgr.SetTrackedControl ( null );
		}

		/// <summary>
		/// With a gradient background OnPaint fills the whole area, so the base fill is skipped.
		/// </summary>
		protected override void OnPaintBackground ( PaintEventArgs pevent )
		{
			if (!_gradientBackground)
				base.OnPaintBackground ( pevent );
		}

		/// <summary>
		/// Recomputes each item's enabled and checked state and repaints only on a change. A
		/// disabled command bar disables every item. Buttons and split popups ask EventDispatcher
		/// first, and CommandBarManager can then force them disabled; plain popups follow
		/// IsPopupEnabled.
		/// </summary>
		private void UpdateCommandUI ()
		{
			foreach (ToolBarItem item in _listItems)
			{
				if ( !_commandBar.Enabled )
				{
					if (item.Enabled)
					{
						item.Enabled = false;
						Invalidate ( );
					}
				}
				else if ( item.Control is CommandBarButton)
				{
					CommandBarButton button = (CommandBarButton)item.Control;
					bool enable, isChecked;

					EventDispatcher.RaiseUpdateUI (button, out enable, out isChecked );

					if ( CommandBarManager.Instance.IsDisabled ( item.Control ) )
						enable = false;

					if (enable != item.Enabled
						|| (isChecked != item.Checked))
					{
						item.Enabled = enable;
						item.Checked = isChecked;

						Invalidate ( );
					}
				}
				else if (item.Control is CommandBarPopup)
				{
					CommandBarPopup popup = (CommandBarPopup)item.Control;
					if (popup.ClickButton != null)
					{
						CommandBarButton button = popup.ClickButton;
						bool enable, isChecked;

						EventDispatcher.RaiseUpdateUI(button, out enable, out isChecked);

						if (CommandBarManager.Instance.IsDisabled(button) )
							enable = false;

						if (item.Enabled != enable || item.Checked != isChecked)
						{
							item.Enabled = enable;
							item.Checked = isChecked;

							Invalidate();
						}
					}
					else
					{
						bool enabled = CommandBarManager.IsPopupEnabled((CommandBarPopup)item.Control);
						if (enabled != item.Enabled)
						{
							item.Enabled = enabled;
							Invalidate();
						}
					}
				}
				// Other items are enabled, as a layout leaves them, once the bar is enabled again.
				else if (!item.Enabled)
				{
					item.Enabled = true;
					Invalidate ( );
				}
			}
		}

		/// <summary>
		/// Non-null while a menu or drop-down from this bar is open; it blocks hover tracking.
		/// </summary>
		private PopupBase _activePopup;
		private CommandBar _commandBar;		
		private bool _needLayout;
		private bool _horizontal = true;
		private bool _gradientBackground;
		private List<ToolBarItem> _listItems = new List<ToolBarItem> ();
		/// <summary>
		/// May be a split popup's click button rather than the item's own control.
		/// </summary>
		private CommandBarControl _trackedControl;
		private ToolBarItem _trackedItem;
		/// <summary>
		/// The button armed between press and release; OnPaint reads it to give the item its
		/// pressed look.
		/// </summary>
		private CommandBarControl _pressedControl;
		/// <summary>
		/// The latest horizontal preferred width, compared after each layout to decide whether to
		/// raise PreferredWidthChanged.
		/// </summary>
		private int _preferredWidth;
		private bool _useDrawThemeTextEx;
		private ScreenTipManager _screenTipMgr;
		private static StringFormat _textFormat;
	}
}
