/*
 * Draws a small clickable button directly on a parent control's surface instead of being a control
 * of its own. It subscribes to the parent's mouse events to track hover and press state. It
 * repaints only its own area of the parent and raises Click when a left press is released inside
 * the button. After Click it can open a popup menu beneath itself. The parent's paint handler must
 * call OnPaint, and Dispose unhooks the mouse handlers again.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Drawing.Drawing2D;
using ABB.Robotics.RobotStudio;
using ABB.Robotics.RobotStudio.Environment;
#pragma warning disable 1591

namespace ValleTia.StudioAppFramework
{
  public class InertButton: IDisposable
  {
    #region Fields
    /// <summary>
    /// Position and size in the parent's client coordinates; all hit tests and drawing use this
    /// rectangle.
    /// </summary>
    Rectangle _rect;
    Image _image;
    Control _parent;
    bool _autoScaleImage;   
    /// <summary>
    /// Offsets of the image inside _rect, recomputed only when the image is set, so moving the
    /// button keeps the image centred.
    /// </summary>
    int _imgOffsX, _imgOffsY;

    bool _tracked;
    bool _pressed;
    bool _enabled = true;
    /// <summary>
    /// True from ShowPopup until the menu's Closed event; it keeps the highlight drawn and blocks a
    /// second popup.
    /// </summary>
    bool _popupVisible;
    ToolTip _toolTip;
    string _toolTipText;
    /// <summary>
    /// True only when SetToolTipText created the tooltip itself, which decides whether Dispose
    /// releases it.
    /// </summary>
    bool _ownToolTip;
    bool _isTitleBarButton;
    CommandBarPopup _popup;
    #endregion

    #region Constructor
    public InertButton(Control parent, Rectangle rect, Image img, ToolTip toolTip = null, bool autoScaleImage = false)
    {
      _parent = parent;
      _rect = rect;
      _image = img;
      _autoScaleImage = autoScaleImage;

      if (_image != null)
      {
        // Centres the image with a one-pixel shift right and down: a 24-pixel wide rect with a
        // 16-pixel image gives (24 - 16) / 2 + 1 = 5.
        _imgOffsX = (_rect.Width -  ImageSize.Width) / 2 + 1;
        _imgOffsY = (_rect.Height - ImageSize.Height) / 2 + 1;
      }

      // With a null parent no mouse handling is wired, so the button never tracks, presses or
      // clicks.
      if (_parent != null)
      {
        _parent.MouseMove += new MouseEventHandler(parent_MouseMove);
        _parent.MouseLeave += new EventHandler(parent_MouseLeave);
        _parent.MouseDown += new MouseEventHandler(parent_MouseDown);
        _parent.MouseUp += new MouseEventHandler(parent_MouseUp);
      }
      _toolTip = toolTip;
    }
    #endregion

    public bool Enabled
    {
      get { return _enabled; }
      set
      {
        if (value != _enabled)
        {
          _enabled = value;
          // Clearing hover and press on disable means a re-enabled button starts without a stale
          // highlight.
          if (!_enabled)
          {
            _tracked = false;
            _pressed = false;
          }
          Invalidate();
        }
      }
    }

    #region Properties
    public bool Tracked
    {
      get { return _tracked; }
      // Unlike Enabled, this setter and the Pressed setter do not repaint; the caller must
      // invalidate.
      set { _tracked = value; }
    }

    public bool Pressed
    {
      get { return _pressed; }
      set { _pressed = value; }
    }

    public Rectangle Rect
    {
      get { return _rect; }
    }

    /// <summary>
    /// Moves the button without repainting, like the Left and Top setters.
    /// </summary>
    public Point Location
    {
      set { _rect.Location = value; }
    }

    public Size ImageSize
    {
      get
      {
        if (_image == null)
          return Size.Empty;

        Size imgSize = _image.Size;
        // The DPI-adjusted size is used only when the button asked for auto scaling and Metrics
        // reports that images are scaled; otherwise the bitmap's own size is used.
        if (_autoScaleImage &&Metrics.ScaleImages)
          imgSize = Metrics.AdjustForDpi(imgSize);
        return imgSize;
      }
    }

    public CommandBarPopup Popup
    {
      get { return _popup; }
      set { _popup = value; }
    }

    public bool IsTitleBarButton
    {
      get { return _isTitleBarButton; }
      set
      {
        if (value != _isTitleBarButton)
        {
          _isTitleBarButton = value;
          Invalidate();
        }
      }
    }
    #endregion

    #region Methods

    public void SetToolTipText(string text)
    {
      _toolTipText = text;
      // A tooltip is only created when none was passed in; a null text never creates one.
      if (text != null && _toolTip == null)
      {
        _toolTip = new ToolTip();
        _ownToolTip = true;
      }
    }

    public void SetImage(Image img)
    {
      if (_image != img)
      {
        _image = img;
        if (_image != null)
        {
          _imgOffsX = (_rect.Width - ImageSize.Width) / 2 + 1;
          _imgOffsY = (_rect.Height - ImageSize.Height) / 2 + 1;
        }
        Invalidate();
      }
    }

    public virtual void OnPaint(PaintEventArgs pe)
    {
      // Skips drawing when the parent's repaint region does not touch the button.
      if (pe.ClipRectangle.IntersectsWith(_rect))
      {
        OnPaint(pe.Graphics);
      }
    }

    public virtual void OnPaint(Graphics g)
    {
      // A disabled button draws only its greyed image, with no highlight or border.
      if (!_enabled)
      {
        if (_image != null)
          Draw.DrawImageDisabled(g, _image, _rect.X + _imgOffsX, _rect.Y + _imgOffsY, ImageSize);
        return;
      }

      if (_pressed || _tracked || _popupVisible)
      {
        if (_isTitleBarButton)
        {
          // Any pressed state uses the pressed colours; hover or an open popup alone uses the
          // tracked colours. The stops 0, 0.5, 0.5, 1 make a hard colour change at half height.
          Color[] blend = !_pressed ? ThemeColors.TitleButtonTrackedBlend : ThemeColors.TitleButtonPressedBlend;
          Pen outerBorderPen = _pressed ? ThemeColors.TitleButtonPressedOuter : ThemeColors.TitleButtonTrackedOuter;

          Rectangle rectInner = _rect;
          // The fill and a faint white inner border are drawn one pixel inside, leaving the edge
          // for the outer border pen.
          rectInner.Inflate(-1, -1);
          using (Pen innerBorderPen = new Pen(Color.FromArgb(80, Color.White)))
          using (GraphicsPath path = Draw.GetRectPath(rectInner))
          using (Brush brush = Draw.GetGradientBrush(rectInner, blend, new float[] { 0, 0.5f, 0.5f, 1 }))
          {
            g.FillPath(brush, path);
            g.DrawPath(innerBorderPen, path);
          }

          using (GraphicsPath path = Draw.GetRectPath(_rect))
          {
            g.DrawPath(outerBorderPen, path);
          }
        }
        else
        {
          Draw.DrawControlHighlight(g, _rect, _tracked, false, _pressed, _popupVisible);
        }
      }
      // The image is drawn last so it sits above any highlight.
      if (_image != null)
        g.DrawImage(_image, new Rectangle(_rect.X + _imgOffsX, _rect.Y + _imgOffsY, ImageSize.Width, ImageSize.Height));
    }

    public int Left
    {
      get { return _rect.Left; }
      set { _rect.X = value; }
    }

    public int Top
    {
      get { return _rect.Top; }
      set { _rect.Y = value; }
    }

    #endregion

    #region Events
    public event EventHandler Click;
    #endregion

    #region Private stuff

    void Invalidate()
    {
      // Repaints one pixel beyond the button on every side, covering borders drawn along the
      // rectangle's edge.
      Rectangle rect = _rect;
      rect.Inflate(1, 1);
      _parent.Invalidate(rect, false);
    }

    void parent_MouseMove(object sender, MouseEventArgs e)
    {
      // A disabled button is never tracked, since a leave while disabled is ignored.
      bool tracked = _enabled && _rect.Contains(new Point(e.X, e.Y));
      // Work is done only when hover state flips, so moving inside the button does not repaint
      // repeatedly.
      if (tracked != _tracked)
      {
        _tracked = tracked;
        Invalidate();
        if (_toolTip != null)
        {
          // The tooltip belongs to the whole parent, so its text is swapped on entry and cleared
          // on exit, and it is active only while the pointer is over this button.
          _toolTip.Active = false;
          _toolTip.SetToolTip(_parent, _tracked ? _toolTipText : "");
          _toolTip.Active = _tracked && _enabled;
        }

      }
    }

    void parent_MouseLeave(object sender, EventArgs e)
    {
      if (!_enabled)
        return;

      if (_tracked)
      {
        _tracked = false;
        if (_toolTip != null)
          _toolTip.Active = false;

        Invalidate();
      }
    }

    void parent_MouseDown(object sender, MouseEventArgs e)
    {
      if (!_enabled)
        return;

      // Any press elsewhere or with another button clears the pressed state.
      bool pressed = (e.Button == System.Windows.Forms.MouseButtons.Left) && _rect.Contains(e.Location);
      if (pressed != _pressed)
      {
        _pressed = pressed;
        Invalidate();
      }
    }

    void parent_MouseUp(object sender, MouseEventArgs e)
    {
      if (!_enabled)
        return;

      if (_pressed && (e.Button == System.Windows.Forms.MouseButtons.Left))
      {
        _pressed = false;
        // Releasing outside the rect cancels the click; the pressed state is still cleared. Click
        // handlers run before the popup is shown.
        if (_rect.Contains(e.Location))
        {
          if (Click != null)
            Click(this, EventArgs.Empty);

          if (_popup != null)
            ShowPopup(_popup);
        }
        Invalidate();
      }
    }

    void menu_Closed(object sender, EventArgs e)
    {
      PopupMenu menu = (PopupMenu)sender;
      // Unsubscribes so each menu raises this handler only once and the menu is not kept
      // referenced.
      menu.Closed -= new EventHandler(menu_Closed);
      _popupVisible = false;
      Invalidate();
    }

    public void Dispose()
    {
      if (_parent != null)
      {
        _parent.MouseMove -= new MouseEventHandler(parent_MouseMove);
        _parent.MouseLeave -= new EventHandler(parent_MouseLeave);
        _parent.MouseDown -= new MouseEventHandler(parent_MouseDown);
        _parent.MouseUp -= new MouseEventHandler(parent_MouseUp);
      }
      // Only a tooltip made by SetToolTipText is this button's own; a passed one is shared.
      if (_ownToolTip)
        _toolTip.Dispose();
    }

    internal void ShowPopup(CommandBarPopup popup)
    {
      if (!_popupVisible)
      {
        _popupVisible = true;
        Invalidate();
        // The menu opens at the button's bottom-left corner, converted from parent client
        // coordinates to screen coordinates.
        Point pt = new Point(_rect.Left, _rect.Bottom);
        pt = _parent.PointToScreen(pt);

        PopupMenu menu = new PopupMenu(popup, true);
        menu.Closed += new EventHandler(menu_Closed);
        PopupManager.FromControl(_parent).ShowPopupAsync(menu, pt);
      }
    }

    #endregion

  }
}
