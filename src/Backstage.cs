/*
 * Draws a vertical strip of items built from the application menu's visible controls and hosts the
 * active tab's page to the right of that strip. Buttons become short items with an image, and
 * custom controls become taller tab items. Executed commands and visibility changes only set a
 * dirty flag; the item list is rebuilt lazily on the next paint, MinimumHeight read or selection
 * update. Mouse and keyboard input track a hovered or focused item. Choosing a tab sets the menu's
 * active backstage control, and the change event swaps the hosted page. Buttons run on mouse
 * release. A small accessibility tree exposes a pane, one menu child and one child per item.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using System.Windows.Forms;
using System.Drawing.Drawing2D;
using ABB.Robotics.RobotStudio.Environment;

namespace ValleTia.StudioAppFramework
{
  /// <summary>
  /// Backstage gui control when its in DockPane, contains a lot of code from the CommandBarMenuStrip class
  /// </summary>
  internal class Backstage : Control
  {
    /// <summary>
    /// Constructor
    /// </summary>
    public Backstage()
    {
      // The control paints everything itself, double buffered, and repaints on resize; Selectable
      // lets the Focus call on mouse down take keyboard focus so arrow-key navigation works.
      SetStyle(ControlStyles.UserPaint, true);
      SetStyle(ControlStyles.AllPaintingInWmPaint, true);
      SetStyle(ControlStyles.ResizeRedraw, true);
      SetStyle(ControlStyles.OptimizedDoubleBuffer, true);
      SetStyle(ControlStyles.Selectable, true);

      BackColor = Color.White;

      // Shared caption format: text is left-aligned, vertically centred in the item rectangle,
      // hides '&' prefixes and ends with an ellipsis when too long.
      _sf = new StringFormat(StringFormat.GenericDefault);
      _sf.Alignment = StringAlignment.Near;
      _sf.LineAlignment = StringAlignment.Center;
      _sf.HotkeyPrefix = System.Drawing.Text.HotkeyPrefix.Hide;
      _sf.Trimming = StringTrimming.EllipsisCharacter; 
      _sf.FormatFlags = StringFormatFlags.FitBlackBox | StringFormatFlags.NoClip;

      // Both events only mark the items dirty, so several commands in a row cause a single rebuild
      // at the next paint.
      UIEnvironment.ExecutedCommand += (s, e) => NeedRebuild();
      this.VisibleChanged += (s, e) => NeedRebuild();

      //handle reselect of current tab
      UIEnvironment.ApplicationMenu.ActiveBackstageControlChanged += ApplicationMenu_ActiveBackstageControlChanged;

      Name = "Backstage";
    }

    /// <summary>
    /// Fires for every change of the active page, including the ones this control makes itself from
    /// clicks, keys and accessibility actions.
    /// </summary>
    void ApplicationMenu_ActiveBackstageControlChanged(object sender, EventArgs e)
    {
      UpdateSelectedItem();
    }

    void UpdateSelectedItem()
    {
      // Rebuild clears the flag before it calls back into this method, so the nested call skips
      // rebuilding and the recursion stops after one level.
      if (_needRebuild)
      {
        Rebuild();
      }
      // Null when no item owns the active control, for example when it is a button or nothing is
      // active; no tab then gets the highlight.
      _selectedItem = _items.SingleOrDefault(item => UIEnvironment.ApplicationMenu.ActiveBackstageControl == item.Control);
      _focusedItem = null; //remove focus after tab change
      // Only the tab strip needs repainting; the extra pixel column reaches past the strip where
      // the white selection arrow is drawn.
      Invalidate(new Rectangle(0, 0, Metrics.BackstageTabAreaWidth + 1, this.Height)); //need to update selected tab and image shading

      // Only one page is hosted at a time, so the previous page is detached before the new one is
      // attached.
      if (_visibleControl != null)
      {
        this.Controls.Remove(_visibleControl);
      }

      // Only a custom control that has a real Control is hosted; otherwise the page area stays
      // empty white.
      CommandBarCustomControl cc = ABB.Robotics.RobotStudio.Environment.UIEnvironment.ApplicationMenu.ActiveBackstageControl as CommandBarCustomControl;
      if (cc != null && cc.Control != null)
      {
        _visibleControl = cc.Control;
        // The page sits right of the tab strip and 3 pixels down, below the 3-pixel stripe painted
        // along the top; anchoring on all sides makes it follow later resizes.
        _visibleControl.Location = new Point(Metrics.BackstageTabAreaWidth, 3);
        _visibleControl.Size = new Size(Width - Metrics.BackstageTabAreaWidth, Height - 3);
        _visibleControl.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
        this.Controls.Add(_visibleControl);
        _visibleControl.Visible = true;
      }
    }

    internal List<BackstageItem> Items { get { return _items; } }

    /// <summary>
    /// Bottom edge of the last item, or 0 with no items. Example: if small items were 30 high and
    /// tabs 60, then button, button, tab give 10+30+30+60 = 130.
    /// </summary>
    internal int MinimumHeight
    {
      get
      {
        if (_needRebuild)
        {
          Rebuild();
        }
        BackstageItem last = _items.LastOrDefault();
        if (last != null)
        {
          return last.Pos + last.Height;
        }
        return 0;
      }
    }

    /// <summary>
    /// Call if string to rebuild items is suspected to have changed
    /// </summary>
    internal void NeedRebuild()
    {
      // The invalidate leads to OnPaint, which performs the pending rebuild.
      _needRebuild = true;//mark data as dirty
      Invalidate();
    }

    /// <summary>
    /// Go though the CommandBarMenuStrip and build the internal structures
    /// </summary>
    private void Rebuild()
    {
      // Cleared first so that the UpdateSelectedItem and MinimumHeight calls further down do not
      // start another rebuild.
      _needRebuild = false;

      // Items are stacked from y = 10; each Pos is the running sum of the heights before it.
      int currentPos = 10;//start a bit below the Ribbontab
      _items.Clear();
      foreach (CommandBarControl item in UIEnvironment.ApplicationMenu.Controls)
      {
        //remove "&" tags and ... characters
        if (item.Visible == false)
        {
          continue;
        }
        
        // Controls that are neither buttons nor custom controls produce no item and take no space.
        CommandBarButton b = item as CommandBarButton;
        if (b != null)
        {
          bool enabled, pressed;
          string caption;
          // A button's caption and enabled state come from the command manager rather than from
          // the control itself.
          CommandBarManager.GetControlState(item, out enabled, out pressed, out caption);
          BackstageItem bi = new BackstageItem();
          // For example "&Open..." becomes "Open".
          bi.Text = caption.Replace("&", "").Replace("...", "");
          bi.Control = item;
          bi.Pos = currentPos;
          bi.Height = Metrics.BackstageMenuSmallItemHeight;
          currentPos += bi.Height;
          bi.Image = Metrics.SelectSmallImage(item);
          bi.IsTab = false;
          bi.IsEnabled = enabled;
          _items.Add(bi);
        }

        CommandBarCustomControl cc = item as CommandBarCustomControl;
        if (cc != null)
        {
          BackstageItem bi = new BackstageItem();
          bi.Text = item.Caption.Replace("&", "").Replace("...", "");
          bi.Control = item;
          bi.Pos = currentPos;
          bi.Height = Metrics.BackstageMenuLargeItemHeight;
          currentPos += bi.Height;
          bi.IsTab = true;
          // A tab counts as enabled only when its page exists and both the page and the menu
          // control are enabled.
          bi.IsEnabled = cc.Control != null && cc.Control.Enabled && cc.Enabled;
          _items.Add(bi);
        }
      }

      // The items were replaced, so the selection has to be resolved again against the new
      // objects.
      UpdateSelectedItem();

      // The parent's minimum height becomes the item stack plus the title and ribbon height plus 4
      // pixels, with a fixed minimum width of 500.
      if (Visible)
      {
        // This may cause recursive tests which causes the backstage form to be repositioned (when smaller screen).
        this.Parent.MinimumSize = new Size(500, MinimumHeight + Metrics.TitleAndRibbonTabHeight + 4);
      }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
      base.OnPaint(e);
      // Rebuilding before drawing keeps positions and captions in step with the current menu.
      if (_needRebuild)
      {
        Rebuild();
      }

      DrawTabArea(e.Graphics);
    }

    /// <summary>
    /// Layers are painted back to front: strip gradient, right-edge shadow and border, top stripe,
    /// selection overlay and arrow, then each item's image, hover highlight and caption.
    /// </summary>
    private void DrawTabArea(Graphics g)
    {
      int tabAreaWidth = Metrics.BackstageTabAreaWidth;

      //main gradient background
      Rectangle tabAreaRect = new Rectangle(0, 0, tabAreaWidth, this.Height);
      using (Brush tabAreaBrush = Draw.GetGradientBrush(tabAreaRect, ThemeColors.BackstageTabAreaBlend, new float[] { 0, 1 }))
      {
        g.FillRectangle(tabAreaBrush, tabAreaRect);
      }

      //tab area border glow
      Color c = ThemeColors.BorderPen.Color;
      // An 8-pixel band at the strip's right edge fades from transparent to a faint border colour.
      // It is filled from one pixel in, so the later border line covers the rightmost column.
      Rectangle tabShadowRect = new Rectangle(tabAreaWidth - 8, 0, 8, this.Height);
      LinearGradientBrush b = new LinearGradientBrush(tabShadowRect, Color.FromArgb(0x00, c), Color.FromArgb(0x3c, c), LinearGradientMode.Horizontal);
      tabShadowRect.X++;
      tabShadowRect.Width--;
      g.FillRectangle(b, tabShadowRect);
      b.Dispose();

      //border line on right side
      using (Pen borderPen = new Pen(Color.FromArgb(0x96, c)))
      {
        g.DrawLine(borderPen, tabAreaWidth - 1, 0, tabAreaWidth - 1, this.Height);
      }

      // the blue stripe at the top
      c = ThemeColors.BackstageRibbonTabBlend[2];
      // A 3-pixel stripe across the full width fades from opaque at the left to transparent at the
      // right.
      Rectangle stripeRect = new Rectangle(0, 0, this.Width, 3);
      b = new LinearGradientBrush(stripeRect, Color.FromArgb(0xff, c), Color.FromArgb(0x00, c), LinearGradientMode.Horizontal);
      g.FillRectangle(b, stripeRect);
      b.Dispose();

      // Anti-aliasing applies to everything drawn after this, including the rounded hover
      // outlines.
      g.SmoothingMode = SmoothingMode.AntiAlias;

      //selected background and right arrow
      if (_selectedItem != null)
      {
        int y = _selectedItem.Pos;
        int h = _selectedItem.Height;

        Rectangle tabOverlay = new Rectangle(0, y, tabAreaWidth - 1, h);
        using (Brush overlayBrush = Draw.GetGradientBrush(tabOverlay, ThemeColors.BackstageRibbonTabBlend, new float[] { 0, 0.5f, 1 }))
        {
          g.FillRectangle(overlayBrush, tabOverlay);
        }
        g.DrawLine(ThemeColors.BackstageRibbonTabBorderPen, 0, y, tabAreaWidth - 1, y);
        g.DrawLine(ThemeColors.BackstageRibbonTabBorderPen, 0, y + h, tabAreaWidth - 1, y + h);
        // The arrow is centred on the item. Row i spans from tabAreaWidth-arrowSize+i to
        // tabAreaWidth+1, forming a left-pointing white triangle. With arrowSize 7 the centre row
        // starts 7 pixels inside the strip, and rows ±6 start 1 pixel inside.
        y += h / 2;
        int arrowSize = Metrics.AdjustForDpi(7);
        // A DPI-scaled size of 8 becomes 7, so the triangle has a single centre row and matching
        // halves.
        if (arrowSize % 2 == 0) // if even
        {
          arrowSize--; //make it odd so the arrow pixels looks symtetrical
        }
        for (int i = 0; i < arrowSize; i++)
        {
          g.DrawLine(Pens.White, tabAreaWidth - arrowSize + i, y - i, tabAreaWidth + 1, y - i);
          g.DrawLine(Pens.White, tabAreaWidth - arrowSize + i, y + i, tabAreaWidth + 1, y + i);
        }
      }

      //items
      Font bigFont = new Font(ThemeManager.Font.FontFamily, ThemeManager.Font.SizeInPoints * 1.3f);
      foreach (BackstageItem bi in _items)
      {
        // The Vs10 theme uses white default text, a white glow and a stronger hover tint (alpha 50
        // instead of 15).
        bool isInVs10 = UIEnvironment.VisualStyle.Theme == Theme.Vs10;

        //Is there image?
        if (bi.Image != null)
        {
          // Images are drawn at x = 16 and centred vertically in the item.
          int imageOffsetY = bi.Pos + bi.Height / 2;
          //does it have a disabled visual state?
          if (bi.IsEnabled)
          {
            g.DrawImage(bi.Image, 16, imageOffsetY - (Metrics.SmallImageSize / 2), Metrics.SmallImageSize, Metrics.SmallImageSize);
          }
          else
          {
            Draw.DrawImageDisabled(g, bi.Image, 16, imageOffsetY - (Metrics.SmallImageSize / 2), new Size(Metrics.SmallImageSize, Metrics.SmallImageSize));
          }
        }

        // The selected item keeps its selection overlay and never also gets the hover or focus
        // highlight.
        bool isTrackedOrFocused = (bi == _trackedItem || bi == _focusedItem) && bi != _selectedItem;
        //tracking border
        if (isTrackedOrFocused)
        {
          if (bi.IsTab)
          {//tabs, straight full width
            Rectangle itemRect = new Rectangle(0, bi.Pos, Metrics.BackstageTabAreaWidth, bi.Height);
            if (isInVs10)
            {
              using (Brush glowBrush = new SolidBrush(Color.FromArgb(20, Color.White)))
              {
                g.FillRectangle(glowBrush, itemRect);
              }
            }
            using (Brush trackBrush = new SolidBrush(Color.FromArgb(isInVs10 ? 50 : 15, ThemeColors.BackstageRibbonTabBorderPen.Color)))
            {
              g.FillRectangle(trackBrush, itemRect);
            }
            g.DrawLine(ThemeColors.BackstageRibbonTabBorderPen, 0, bi.Pos, tabAreaWidth, bi.Pos);
            g.DrawLine(ThemeColors.BackstageRibbonTabBorderPen, 0, bi.Pos + bi.Height, tabAreaWidth, bi.Pos + bi.Height);
          }
          else
          {//non-tabs, rounded corners
            // Non-tab items are inset 10 pixels on each side and outlined with a rounded path.
            Rectangle itemRect = new Rectangle(10, bi.Pos, Metrics.BackstageTabAreaWidth - 20, bi.Height);

            GraphicsPath trackPath = Draw.GetRectPath(itemRect);
            if (isInVs10)
            {
              using (Brush glowBrush = new SolidBrush(Color.FromArgb(20, Color.White)))
              {
                g.FillPath(glowBrush, trackPath);
              }
            }
            using (Brush trackBrush = new SolidBrush(Color.FromArgb(isInVs10 ? 50 : 15, ThemeColors.BackstageRibbonTabBorderPen.Color)))
            {
              g.FillPath(trackBrush, trackPath);
            }
            g.DrawPath(ThemeColors.BackstageRibbonTabBorderPen, trackPath);
            trackPath.Dispose();
          }
        }

        //put a little space if there is no image
        Rectangle textRect = new Rectangle((bi.IsTab ? 18 : (20 + Metrics.SmallImageSize)), bi.Pos, Metrics.BackstageTabAreaWidth - 40, bi.Height);
        // Colour precedence: disabled text wins over the white selected colour, which wins over
        // the theme default.
        Brush textBrush = isInVs10 ? Brushes.White : Brushes.Black;
        if (!bi.IsEnabled)
        {
          textBrush = ThemeColors.DisabledTextBrush;
        }
        else if (_selectedItem == bi)
        {
          textBrush = Brushes.White;
        }
        g.DrawString(bi.Text, bi.IsTab ? bigFont : ThemeManager.Font, textBrush, textRect, _sf);
      }
      bigFont.Dispose();
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
      base.OnMouseMove(e);
      SetTrackedItem(ItemFromPos(e.X, e.Y));
    }

    protected override void OnMouseLeave(EventArgs e)
    {
      base.OnMouseLeave(e);
      SetTrackedItem(null);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
      base.OnMouseDown(e);
      // Taking focus on click lets the following arrow keys and Tab reach OnKeyDown.
      this.Focus();
      BackstageItem item = ItemFromPos(e.X, e.Y);
      if (item == null)
      {//if none found, do nothing
        return;
      }
      // SetTrackedItem clears this flag whenever the pointer moves onto a different item, so a
      // button runs only if it is pressed and released over the same item.
      _clickPending = true;

      if (item.IsTab)
      {//if tab, open page
        // Tabs open on press; buttons wait for the mouse release.
        UIEnvironment.ApplicationMenu.ActiveBackstageControl = item.Control;
      }
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
      base.OnMouseUp(e);

      //button click, RAPID, Programmer Locked, External Application, Exit. Quit
      if (_clickPending)
      {
        _clickPending = false;
        // The button is taken from the item last tracked under the pointer, not recomputed from
        // the release position. The returned task is not awaited.
        CommandBarButton selectedButton = _trackedItem != null ? _trackedItem.Control as CommandBarButton : null;
        if (selectedButton != null)
        {
          var t = ValleTia.EnvironmentAPI.EventDispatcher.RaiseExecuteCommandAsync(selectedButton);
        }
      }
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
      base.OnKeyDown(e);

      // Keys with any modifier, such as Shift+Tab, are left to default handling.
      if (e.Modifiers != Keys.None)
      {
        return;
      }

      switch (e.KeyCode)
      {
        case Keys.Up:
          KeyboardNavigate(-1);
          break;
        case Keys.Down:
          KeyboardNavigate(+1);
          break;
        // Tab moves keyboard focus into the hosted page.
        case Keys.Tab:
          FocusTabPage();
          break;
      }
    }

    private void FocusTabPage()
    {
      CommandBarCustomControl selectedTab = ABB.Robotics.RobotStudio.Environment.UIEnvironment.ApplicationMenu.ActiveBackstageControl as CommandBarCustomControl;
      if (selectedTab != null && selectedTab.Control != null)
      {
        selectedTab.Control.Select();
      }
    }

    /// <summary>
    /// Only enabled items are visited, starting from the selected item when nothing is focused. A
    /// missing start gives index -1, so Down lands on the first item and Up does nothing. Moves
    /// stop at either end without wrapping.
    /// </summary>
    private void KeyboardNavigate(int dir)
    {
      if (_focusedItem == null)
      {
        _focusedItem = _selectedItem;
      }
      List<BackstageItem> enabledItems = _items.Where(it => it.IsEnabled).ToList();
      int indx = enabledItems.IndexOf(_focusedItem);
      indx += dir;
      if (indx < 0 || indx >= enabledItems.Count)
      {
        return;
      }
      _focusedItem = enabledItems[indx];
      if (_focusedItem.IsTab)
      {
        // Moving onto a tab opens it at once; moving onto a button only highlights it, and no key
        // here executes it.
        UIEnvironment.ApplicationMenu.ActiveBackstageControl = _focusedItem.Control;
      }
      Invalidate();
    }

    protected override bool IsInputKey(Keys keyData)
    {
      // Up, Down and Tab are claimed as input keys; otherwise the framework uses them to move
      // focus and they never reach OnKeyDown.
      if (keyData == Keys.Up || keyData == Keys.Down || keyData == Keys.Tab)
      {
        return true;
      }
      return base.IsInputKey(keyData);
    }

    protected override void OnGotFocus(EventArgs e)
    {
      base.OnGotFocus(e);
    }

    /// <summary>
    /// The keyboard highlight disappears when focus leaves the control.
    /// </summary>
    protected override void OnLostFocus(EventArgs e)
    {
      base.OnLostFocus(e);
      if (_focusedItem != null)
      {
        _focusedItem = null;
        Invalidate();
      }
    }


    /// <summary>
    /// Only points strictly inside the strip's width count. Disabled items are never returned, so
    /// they cannot be hovered or clicked.
    /// </summary>
    private BackstageItem ItemFromPos(int x, int y)
    {
      BackstageItem ret = null;
      //first check tab area width
      if (x > 0 && x < Metrics.BackstageTabAreaWidth)
      {
        //then find the Control item in y direction
        foreach (BackstageItem item in _items)
        {
          if (y >= item.Pos && y < item.Pos + item.Height && item.IsEnabled == true)
          {
            ret = item;
            break;
          }
        }
      }
      return ret;
    }

    /// <summary>
    /// If the mouse is over a new item, this call will mark it to be drawn differently
    /// </summary>
    /// <param name="item"></param>
    private void SetTrackedItem(BackstageItem item)
    {
      //the item is already tracked or it is already null, nothing to do
      if (item == _trackedItem)
      {
        return;
      }

      _clickPending = false;
      _trackedItem = item;
      // Only the tab strip is repainted.
      Invalidate(new Rectangle(0, 0, Metrics.BackstageTabAreaWidth + 1, this.Height));
    }

    protected override AccessibleObject CreateAccessibilityInstance()
    {
      return new BackstageAccessibleObject(this);
    }


    /// <summary>
    /// Item under the mouse pointer, or null when the pointer is outside any enabled item.
    /// </summary>
    BackstageItem _trackedItem = null;
    /// <summary>
    /// Item whose control is the menu's active backstage control.
    /// </summary>
    BackstageItem _selectedItem = null;
    List<BackstageItem> _items = new List<BackstageItem>(); //internal struct for items
    /// <summary>
    /// Item highlighted by arrow-key navigation; cleared on tab change and on focus loss.
    /// </summary>
    BackstageItem _focusedItem = null;
    StringFormat _sf;
    /// <summary>
    /// Page currently attached as a child control, kept so it can be removed when the tab changes.
    /// </summary>
    Control _visibleControl;

    //The data of which this rebuild can be dependent on can be changed by external factors
    //I.e. commands being executed and dummy controls being formed
    bool _needRebuild = false;

    //to button is clicked and button up inside the button after button down elsewhere
    //legacy code from CommandBarMenuStrip - don't have a understanding why this is needed
    private bool _clickPending = false;
  }

  #region MenuItem

  /// <summary>
  /// Layout and state snapshot that Rebuild creates for one menu control. Pos and Height are client
  /// pixels, and Control links back to the menu control.
  /// </summary>
  class BackstageItem
  {
    public string Text;
    public int Pos;
    public int Height;
    public Image Image;
    public bool IsTab;
    public bool IsEnabled;
    public CommandBarControl Control;
  }

  #endregion

  /// <summary>
  /// Root of the accessibility tree: a pane with exactly one child, the menu.
  /// </summary>
  class BackstageAccessibleObject : Control.ControlAccessibleObject
  {
    public BackstageAccessibleObject(Backstage backstage)
      : base(backstage)
    {
      _backstage = backstage;
    }

    public override AccessibleRole Role
    {
      get { return AccessibleRole.Pane; }
    }

    public override string Name
    {
      get { return "Backstage"; }
      set { base.Name = value; }
    }

    public override int GetChildCount()
    {
      return 1;
    }

    public override AccessibleObject GetChild(int index)
    {
      if (index == 0)
      {
        // A fresh wrapper is created on each call; only index 0 exists.
        return new BackstageMenuAccessibleObject(_backstage);
      }
      return null;
    }

    Backstage _backstage;
  }

  class BackstageMenuAccessibleObject : AccessibleObject
  {
    public BackstageMenuAccessibleObject(Backstage backstage)
    {
      _backstage = backstage;
    }

    public override AccessibleRole Role
    {
      get { return AccessibleRole.MenuItem; }
    }

    public override string Name
    {
      get { return "BackstageMenu"; }
    }

    /// <summary>
    /// Reads the items as last built, without triggering a pending rebuild.
    /// </summary>
    public override int GetChildCount()
    {
      return _backstage.Items.Count;
    }

    public override AccessibleObject GetChild(int index)
    {
      return new BackstageMenuItemAccessibleObject(_backstage, _backstage.Items[index]);
    }

    public override Rectangle Bounds
    {
      get
      {
        // The tab strip converted to screen coordinates.
        Rectangle result = new Rectangle(0, 0, Metrics.BackstageTabAreaWidth, _backstage.Height);
        result.Offset(_backstage.PointToScreen(Point.Empty));
        return result;
      }
    }

    Backstage _backstage;
  }

  class BackstageMenuItemAccessibleObject : AccessibleObject
  {
    public BackstageMenuItemAccessibleObject(Backstage backstage, BackstageItem item)
    {
      _backstage = backstage;
      _item = item;
    }

    public override string Name
    {
      get
      {
        // Named from the control's Id rather than its caption.
        return "Item_" + _item.Control.Id;
      }
    }

    public override int GetChildCount()
    {
      return 0;
    }

    public override AccessibleObject GetChild(int index)
    {
      return null;
    }

    public override string DefaultAction
    {
      get
      {
        return "Press";
      }
    }

    /// <summary>
    /// Tabs are activated like a mouse press. Buttons call Execute directly instead of going
    /// through the event dispatcher the mouse path uses.
    /// </summary>
    public override void DoDefaultAction()
    {
      if (_item.IsTab)
      {
        UIEnvironment.ApplicationMenu.ActiveBackstageControl = _item.Control;
        return;
      }

      CommandBarButton button = _item.Control as CommandBarButton;
      if (button != null)
      {
        button.Execute();
      }
    }

    public override Rectangle Bounds
    {
      get
      {
        // The item's rectangle inset by one pixel on each side, in screen coordinates.
        Rectangle result = new Rectangle(1, _item.Pos, Metrics.BackstageTabAreaWidth - 2, _item.Height);
        result.Offset(_backstage.PointToScreen(Point.Empty));
        return result;
      }
    }

    Backstage _backstage;
    BackstageItem _item;
  }

}
