using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using System.Windows.Forms;
using ABB.Robotics.RobotStudio.Environment;
using ABB.Robotics.RobotStudio;


namespace ValleTia.StudioAppFramework
{
  /// <summary>
  /// This class is the client area of the MDI.
  /// </summary>
  class MdiClientEx : ScrollableControl
  {
    /// <summary>
    /// Constructor.
    /// </summary>
    public MdiClientEx()
    {
      // The control paints itself fully and double-buffered, and is not selectable so focus stays
      // on the document windows.
      SetStyle(ControlStyles.UserMouse, true);
      SetStyle(ControlStyles.UserPaint, true);
      SetStyle(ControlStyles.OptimizedDoubleBuffer, true);
      SetStyle(ControlStyles.AllPaintingInWmPaint, true);
      SetStyle(ControlStyles.Selectable, false);

      _closeBitmap = new Bitmap(typeof(MdiClientEx), "Images.CaptionClose.bmp");
      _closeBitmap.MakeTransparent();

      UIEnvironment.ActiveRibbonTabChanged += new EventHandler(UIEnvironment_ActiveRibbonTabChanged);
      UIEnvironment.VisualStyle.ThemeChanged += new EventHandler(VisualStyle_ThemeChanged);
      UIEnvironment.Windows.Removed += new EventHandler<WindowCollectionChangedEventArgs>(Windows_Removed);

      SetColors();
    }

    /// <summary>
    /// Unhooks the static events subscribed in the constructor.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
      if (disposing)
      {
        UIEnvironment.ActiveRibbonTabChanged -= new EventHandler(UIEnvironment_ActiveRibbonTabChanged);
        UIEnvironment.VisualStyle.ThemeChanged -= new EventHandler(VisualStyle_ThemeChanged);
        UIEnvironment.Windows.Removed -= new EventHandler<WindowCollectionChangedEventArgs>(Windows_Removed);
      }
      base.Dispose(disposing);
    }

    private void Windows_Removed(object sender, WindowCollectionChangedEventArgs e)
    {
      // The notification bar belongs to one document window and is closed when that window is
      // removed.
      if (_notificationArea != null && _notificationArea.AssociatedWindow == e.Window)
      {
        CloseNotificationArea();
      }
    }

    void VisualStyle_ThemeChanged(object sender, EventArgs e)
    {
      SetColors();
    }

    private void SetColors()
    {
      BackColor = ThemeColors.MdiBackground;
    }

    void UIEnvironment_ActiveRibbonTabChanged(object sender, EventArgs e)
    {
      if (_notificationArea != null)
      {
        // The top padding reserves room for the bar only while it is visible, so docked groups are
        // not drawn beneath it.
        DockPadding.Top = _notificationArea.IsVisible() ? Metrics.NotificationAreaHeight : 0;
      }
    }

    private List<MdiTabGroup> _listTabGroups = new List<MdiTabGroup>();
    public List<MdiTabGroup> TabGroups { get { return _listTabGroups; } }

    private bool _verticalSplit;
    public bool VerticalSplit { get { return _verticalSplit; } }

    /// <summary>
    /// With fewer than two groups either direction is allowed; after that only the direction
    /// already in use.
    /// </summary>
    public bool AllowNewHorizontalGroup { get { return _listTabGroups.Count < 2 || !_verticalSplit; } }
    public bool AllowNewVerticalGroup { get { return _listTabGroups.Count < 2 || _verticalSplit; } }

    private NotificationAreaInfo _notificationArea;
    private Bitmap _closeBitmap;
    private InertButton _notificationCloseButton;

    /// <summary>
    /// Shows a notification area at the top of the MDI area.
    /// </summary>
    public void ShowNotificationArea(Image image, string text, CommandBarPopup menuPopup, string helpId, DocumentWindow associatedWindow)
    {
      // A bar already shown is replaced, and its close button released.
      CloseNotificationArea();
      _notificationArea = new NotificationAreaInfo(image, text, menuPopup, helpId, associatedWindow);
      // The close button is centred vertically in the bar and placed one button size plus spacing
      // from the right edge.
      _notificationCloseButton = new InertButton(this,
        new Rectangle(this.Width - Metrics.MdiButtonSize - Metrics.MdiButtonDist,
                      (Metrics.NotificationAreaHeight - Metrics.MdiButtonSize) / 2, Metrics.MdiButtonSize, Metrics.MdiButtonSize),
        _closeBitmap, null, true);
      _notificationCloseButton.Click += new EventHandler(_notificationCloseButton_Click);
      DockPadding.Top = _notificationArea.IsVisible() ? Metrics.NotificationAreaHeight : 0;
      Invalidate();
    }

    /// <summary>
    /// Closes the currently shown notification area.
    /// </summary>
    public void CloseNotificationArea()
    {
      if (_notificationArea == null)
      {
        return;
      }

      // Cleared before the button is disposed so painting and mouse handlers stop using the bar.
      _notificationArea = null;

      _notificationCloseButton.Click -= new EventHandler(_notificationCloseButton_Click);
      _notificationCloseButton.Dispose();

      DockPadding.Top = 0;
      Invalidate();
    }

    private void _notificationCloseButton_Click(object sender, EventArgs e)
    {
      CloseNotificationArea();
    }

    /// <summary>
    /// Adds a child window to the MDI.
    /// </summary>
    public void AddWindow(DocumentWindow wnd, bool visible)
    {
      // The first window creates the first group, which fills the client area.
      if (_listTabGroups.Count == 0)
      {
        MdiTabGroup tg = new MdiTabGroup(this);
        Controls.Add(tg);
        tg.Dock = DockStyle.Fill;
        _listTabGroups.Add(tg);
      }
      
      MdiTabGroup tabGroup = null;
      
      // A window with a category joins the group already holding that category, so a category
      // stays in one group; otherwise it goes to the first group.
      if (!String.IsNullOrEmpty(wnd.Category))
      {
        tabGroup = _listTabGroups.FirstOrDefault(g => g.GetCategory(wnd.Category) != null);
      }

      if (tabGroup == null)
      {
        tabGroup = _listTabGroups[0];
      }

      tabGroup.AddWindow(wnd, visible);

      UpdateTabGroupVisibility();
    }

    /// <summary>
    /// Removes a child window from the MDI.
    /// </summary>
    public void RemoveWindow(DocumentWindow wnd)
    {
      // Find tab group containing wnd...
      foreach (MdiTabGroup tabGroup in _listTabGroups)
      {
        MdiChildInfo mci = tabGroup.GetMdiChildInfo(wnd);
        if (mci != null)
        {
          // ...and remove from its tab group.
          tabGroup.RemoveWindow(wnd);
          if (tabGroup.IsEmpty)
          {
            RemoveTabGroup(tabGroup);
            // The last group gets focus after an empty group is removed, if it has an active
            // window with a control.
            if (_listTabGroups.Count > 0)
            {
              _listTabGroups[_listTabGroups.Count - 1].GetActiveWindow()?.Control?.Focus();
            }
          }
          else
          {
            Window activeWindow = tabGroup.GetActiveWindow();
            if (activeWindow != null && activeWindow.Control != null)
            {
              activeWindow.Control.Focus();
            }
          }
          // A window lives in only one group, so the search stops at the first match.
          break;
        }
      }

      UpdateTabGroupVisibility();
    }

    /// <summary>
    /// Updates the caption of a child window after it is changed.
    /// </summary>
    /// <param name="wnd">The affected child window.</param>
    public void UpdateWindowCaption(Window wnd)
    {
      foreach (MdiTabGroup tabGroup in _listTabGroups)
      {
        MdiChildInfo mci = tabGroup.GetMdiChildInfo(wnd);
        if (mci != null)
        {
          tabGroup.UpdateTabs();
          return;
        }
      }
    }

    // Hack to handle MDI child window that changes ToolTip.
    // Caption is updated by a call to SetStatusText but the ToolTip is not.
    public void UpdateWindowToolTip(Window wnd)
    {
      foreach (MdiTabGroup tabGroup in _listTabGroups)
      {
        MdiChildInfo mci = tabGroup.GetMdiChildInfo(wnd);
        if (mci != null)
        {
          tabGroup.UpdateTabs();
          return;
        }
      }
    }

    /// <summary>
    /// Returns the tab group containing a child window.
    /// </summary>
    public MdiTabGroup GetTabGroup(Window wnd)
    {
      foreach (MdiTabGroup tabGroup in _listTabGroups)
      {
        MdiChildInfo mci = tabGroup.GetMdiChildInfo(wnd);
        if (mci != null)
        {
          return tabGroup;
        }
      }

      return null;
    }

    /// <summary>
    /// Updates a child window's visibility state.
    /// </summary>
    public void UpdateWindowVisibility(Window wnd)
    {
      foreach (MdiTabGroup tabGroup in _listTabGroups)
      {
        MdiChildInfo mci = tabGroup.GetMdiChildInfo(wnd);
        if (mci != null)
        {
          tabGroup.UpdateWindowVisibility(wnd);
          UpdateTabGroupVisibility();
          return;
        }
      }
    }

    public MdiTabGroup AddTabGroup(bool vertical)
    {
      int count = _listTabGroups.Count;
      
      // All groups share one split direction; a second group may choose it, a third must match.
      // With one group either direction is allowed and replaces the stored one.
      if (count > 1 && _verticalSplit != vertical)
      {
        throw new Exception(); // Can only have one type of split
      }
      // There is always a group once a window has been added; splitting needs one to halve.
      if (count == 0)
      {
        throw new Exception(); // Must exist at least one window
      }

      _verticalSplit = vertical;
      
      // Split last tab group in two - this group and a new one.
      MdiTabGroup tabGroupToSplit = _listTabGroups[count - 1];
      // Holds the width for a vertical split and the height otherwise; the split group keeps half,
      // e.g. 800 becomes 400, and the new group fills the rest.
      int width = vertical ? tabGroupToSplit.Width : tabGroupToSplit.Height;
      tabGroupToSplit.Dock = vertical ?  DockStyle.Left : DockStyle.Top;
      if (vertical) 
        tabGroupToSplit.Width = width / 2;
      else
        tabGroupToSplit.Height = width / 2;

      // Create splitter.
      SafSplitter splitter = new SafSplitter();
      splitter.Dock = vertical ? DockStyle.Left : DockStyle.Top;
      Controls.Add(splitter);
      // Index 0 is docked last, so the splitter and new group placed at the front take the space
      // left by the earlier docked groups, giving the order old group, splitter, new group.
      Controls.SetChildIndex(splitter, 0);

      // Create new tab group.
      MdiTabGroup newTabGroup = new MdiTabGroup(this);
      newTabGroup.Dock = DockStyle.Fill;
      Controls.Add(newTabGroup);
      // The new group goes in front of the splitter so it fills whatever space the splitter
      // leaves.
      Controls.SetChildIndex(newTabGroup, 0);
      _listTabGroups.Add(newTabGroup);

      UpdateTabGroupVisibility();

      return newTabGroup;
    }

    public void RemoveTabGroup(MdiTabGroup tabGroup)
    {
      // The first remaining group then takes DockStyle.Fill below only if it is the last one
      // listed; the list order decides which group fills the remaining space.
      _listTabGroups.Remove(tabGroup);

      int index = Controls.IndexOf(tabGroup);
      // Computed before the removal, since removing the group shifts the indices used to find its
      // splitter.
      bool lastTabGroup = index == Controls.Count - 1;
      if (index < 0)
      {
        throw new ArgumentException();
      }
      Controls.RemoveAt(index); // remove tab group
      // Disposed, or Mono would still paint it and pass it mouse moves; the control it may still
      // hold belongs to a window that is closing or moving to another group, so it is kept.
      tabGroup.Controls.Clear();
      tabGroup.Dispose();

      // Remove splitter.
      if (_listTabGroups.Count > 0)
      {
        // The splitter sits next to its tab group in Controls: after it for every group but the
        // last child, before it for the group at the end, so the index differs by case.
        Controls.RemoveAt(lastTabGroup ? index - 1 : index);
        _listTabGroups[_listTabGroups.Count - 1].Dock = DockStyle.Fill;
      }
    }

    /// <summary>
    /// Sets the active child window.
    /// </summary>
    public void SetActiveWindow(Window wnd, bool focus)
    {
      foreach (MdiTabGroup tabGroup in _listTabGroups)
      {
        MdiChildInfo mci = tabGroup.GetMdiChildInfo(wnd);
        if (mci != null)
        {
          tabGroup.SetActiveWindow(mci);
          if (focus)
          {
            mci.Window.Control?.Focus();
          }
          return;
        }
      }
    }

    public bool MoveFocusToNextWindow(Window wnd, bool forward)
    {
      if (_listTabGroups.Count == 0)
      {
        return false;
      }

      // With no current window, focus starts at the first group going forward or the last going
      // backward.
      if (wnd == null)
      {
        MdiTabGroup tg = forward ? _listTabGroups[0] : _listTabGroups[_listTabGroups.Count - 1];
        return tg.MoveFocusToNextWindow(null, forward);
      }

      foreach (MdiTabGroup tabGroup in _listTabGroups)
      {
        MdiChildInfo mci = tabGroup.GetMdiChildInfo(wnd);
        if (mci == null)
        {
          continue;
        }
        bool movedFocus = tabGroup.MoveFocusToNextWindow(wnd, forward);
        // When the group has no further window in that direction, focus moves into the
        // neighbouring group; at either end of the list false is returned and focus does not wrap.
        if (!movedFocus)
        {
          int index = _listTabGroups.IndexOf(tabGroup);
          index += forward ? 1 : -1;
          if (index >= _listTabGroups.Count)
          {
            return false;
          }
          else if (index < 0)
          {
            return false;
          }
          else
          {
            MdiTabGroup tg = _listTabGroups[index];
            tg.MoveFocusToNextWindow(null, forward);
          }
        }
        return true;
      }
      return false;
    }

    /// <summary>
    /// Replaces a child window's client area with another control.
    /// </summary>
    public void ReplaceControl(Window wnd, Control oldCtl, Control newCtl)
    {
      MdiTabGroup tabGroup = FindTabGroup(wnd);
      if (tabGroup == null)
        throw new ArgumentException("oldCtl");

      tabGroup.ReplaceControl(wnd, oldCtl, newCtl);
    }

    /// <summary>
    /// Returns the index of the splitter associated with a given tab group in the MDI client control.
    /// </summary>
    /// <param name="tabGroup">Tab group control</param>
    /// <returns>
    /// Index of associated splitter control or -1 if no splitter exists.
    /// </returns>
    private int GetSplitterIndex(MdiTabGroup tabGroup)
    {
      // With one group there is no splitter, so -1 is returned instead of an adjacent control
      // index.
      if (_listTabGroups.Count < 2)
      {
        return -1;
      }
      int index = Controls.IndexOf(tabGroup);
      if (index < 0)
      {
        throw new ArgumentException();
      }
      // The splitter follows the group unless the group is the last child, in which case it
      // precedes it.
      if (index < Controls.Count - 1)
      {
        return index + 1;
      }
      return index - 1;
    }

    /// <summary>
    /// Updates visibility of all tab groups and splitters in the MDI client.
    /// </summary>
    public void UpdateTabGroupVisibility()
    {
      bool visibilityChanged = false;

      // Update visibility
      foreach (MdiTabGroup tabGroup in _listTabGroups)
      {
        DocumentWindow visibleWindow = tabGroup.GetFirstVisibleWindow()?.Window;

        if (visibleWindow == null)
        {
          if (tabGroup.Visible)
          {
            visibilityChanged = true;
            tabGroup.Visible = false;
            int splitterIndex = GetSplitterIndex(tabGroup);
            if (splitterIndex >= 0)
            {
              Controls[splitterIndex].Visible = false;
            }
          }
          continue;
        }

        if (!tabGroup.Visible)
        {
          visibilityChanged = true;
          tabGroup.Visible = true;
          int splitterIndex = GetSplitterIndex(tabGroup);
          if (splitterIndex >= 0)
          {
            Controls[splitterIndex].Visible = true;
          }
        }
      }

      // Docking is only recomputed when some group changed visibility; then every visible group
      // but the last docks to the split edge and the last fills, so a hidden group leaves no gap.
      if (visibilityChanged)
      {
        // Update docking, since visible tab groups need to be adjusted.
        List<MdiTabGroup> listVisibleTabGroups = _listTabGroups.FindAll(g => g.Visible);

        if (listVisibleTabGroups.Count > 0)
        {
          for (int i = 0; i < listVisibleTabGroups.Count - 1; ++i)
          {
            listVisibleTabGroups[i].Dock = _verticalSplit ? DockStyle.Left : DockStyle.Top;
          }
          listVisibleTabGroups[listVisibleTabGroups.Count - 1].Dock = DockStyle.Fill;
        }
      }
    }
    /// <summary>
    /// Paints the notification area.
    /// </summary>
    protected override void OnPaint(PaintEventArgs e)
    {
      Graphics g = e.Graphics;
      base.OnPaint (e);

      // Paint notification area
      if (_notificationArea != null && _notificationArea.IsVisible())
      {
        Rectangle rect = ClientRectangle;
        rect.Height = Metrics.NotificationAreaHeight;
        if (_notificationArea.Tracked)
        {
          using (Brush brush = Draw.GetControlHighlightBrush(rect, true, false, false, false))
          {
            g.FillRectangle(brush, rect);
          }
        }
        else
        {
          using (Brush brush = new SolidBrush(Color.FromArgb(255, 255, 225)))
          {
            g.FillRectangle(brush, rect);
          }
        }
        // Narrowed by one pixel so the right edge of the border lies inside the client area.
        rect.Width--;
        using (Pen pen = new Pen(Color.FromArgb(180, 180, 180)))
        {
          g.DrawRectangle(pen, rect);
        }
        // The text is indented to leave room for the icon, which is then placed left of the text
        // and centred vertically in the bar.
        rect.X += Metrics.AdjustForDpi(24);
        StringFormat format = new StringFormat(StringFormat.GenericDefault);
        format.LineAlignment = StringAlignment.Center;
        g.DrawString(_notificationArea.Text, ThemeManager.Font, Brushes.Black, rect, format);
        if (_notificationArea.Image != null)
        {
          rect.X -= Metrics.SmallImageSize + Metrics.AdjustForDpi(4);
          rect.Width = Metrics.SmallImageSize;
          rect.Y = (Metrics.NotificationAreaHeight - Metrics.SmallImageSize) / 2;
          rect.Height = Metrics.SmallImageSize;
          g.DrawImage(_notificationArea.Image, rect);
        }

        _notificationCloseButton.OnPaint(g);
      }
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
      base.OnMouseMove(e);

      if (_notificationArea != null && _notificationArea.IsVisible())
      {
        // Hover highlighting covers the bar apart from the close button; only a change in that
        // state triggers a repaint.
        bool tracking = e.Y > 0 && e.Y < Metrics.NotificationAreaHeight &&
          !_notificationCloseButton.Rect.Contains(e.X, e.Y);

        if (tracking != _notificationArea.Tracked)
        {
          _notificationArea.Tracked = tracking;
          Invalidate();
        }
      }
    }

    protected override void OnMouseLeave(EventArgs e)
    {
      base.OnMouseLeave(e);

      if (_notificationArea != null && _notificationArea.IsVisible() && _notificationArea.Tracked)
      {
        _notificationArea.Tracked = false;
        Invalidate();
      }
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
      base.OnMouseUp(e);

      if (_notificationArea != null && _notificationArea.IsVisible() && _notificationArea.Popup != null)
      {
        // A click in the bar outside the close button opens the menu at the cursor's screen
        // position; nothing happens when no menu was supplied.
        if (e.Y > 0 && e.Y < Metrics.NotificationAreaHeight)
        {
          if (!_notificationCloseButton.Rect.Contains(e.X, e.Y))
          {
            Point pt = new Point(e.X, e.Y);
            pt = PointToScreen(pt);
            PopupMenu pm = new PopupMenu(_notificationArea.Popup, true);
            PopupManager.FromControl(this).ShowPopupAsync(pm, pt);
          }
        }
      }
    }

    /// <summary>
    /// Adjusts tab group widths proportionally to the resize.
    /// </summary>
    protected override void OnResize(EventArgs e)
    {
      // Fractions are captured before base.OnResize changes the children's sizes, so each group
      // keeps its share, e.g. 0.25 of 1000 becomes 250 at the new size.
      List<double> listFractions = new List<double>();
      foreach (MdiTabGroup tabGroup in _listTabGroups)
      {
        listFractions.Add(tabGroup.FractionalSize);
      }

      base.OnResize(e);

      int widthOrHeight = _verticalSplit ? Width : Height;
      // The last group is skipped because it fills the remainder.
      for (int i = 0; i < _listTabGroups.Count - 1; ++i)
      {
        MdiTabGroup tabGroup = _listTabGroups[i];
        if (tabGroup.Visible)
        {
          double newWidthOrHeight = listFractions[i] * widthOrHeight;
          if (_verticalSplit)
            tabGroup.Width = (int)newWidthOrHeight;
          else
            tabGroup.Height = (int)newWidthOrHeight;
        }
      }

      // Setting Width or Height may alter FractionalSize, so the saved fractions are written back
      // to keep them stable across repeated resizes.
      for (int i = 0; i < _listTabGroups.Count; ++i)
      {
        MdiTabGroup tabGroup = _listTabGroups[i];
        tabGroup.FractionalSize = listFractions[i];
      }

      if (_notificationArea != null)
      {
        // The close button is kept at the right edge, at the same offset used when it was created.
        _notificationCloseButton.Left = this.Width - Metrics.MdiButtonSize - Metrics.MdiButtonDist;
      }
    }

    /// <summary>
    /// Finds parent tab group for a given window.
    /// </summary>
    private MdiTabGroup FindTabGroup(Window wnd)
    {
      foreach (MdiTabGroup tabGroup in _listTabGroups)
      {
        MdiChildInfo mci = tabGroup.GetMdiChildInfo(wnd);
        if (mci != null)
        {
          return tabGroup;
        }
      }
      return null;
    }
  }

  /// <summary>
  /// Abstract base class for objects that describe a tab in an MDI tab group.
  /// </summary>
  abstract class MdiTabInfoBase
  {
    public int TabPos;                            // tab x coordinate
    public int TabWidth;                          // tab width
    public System.Drawing.Drawing2D.GraphicsPath TabPath;
    public bool Visible;

    public string Caption;

    public abstract bool AltColor { get; }
  }

  class MdiCategoryInfo : MdiTabInfoBase
  {
    public string Category;
    public List<MdiChildInfo> Children = new List<MdiChildInfo>();
    public MdiChildInfo LastActiveChild;
    public int TotalTabWidth;

    public override bool AltColor => Children.Any(c => c.AltColor);
  }

  class MdiChildInfo : MdiTabInfoBase
  {
    public DocumentWindow Window;
    public MdiCategoryInfo Category;

    public override bool AltColor => Window.AlternateTabColor;
  }
}
