/*
 * Keeps a stack of open popups for one owner form; FromForm creates one manager per form on first
 * request, and it is dropped when the form closes. Showing pushes a popup, sized and placed to fit
 * the screen and avoid a given rectangle. Closing pops from the top and, once the stack is empty,
 * returns focus to the window that had it before the first popup. An application-wide message
 * filter and a subclass of the owner form close popups on outside clicks, Escape or loss of
 * application activation.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace ValleTia.StudioAppFramework
{
	internal class SubClassedPopupOwnerForm : NativeWindow
	{
		readonly PopupManager _popupManager;
		private static bool _closeOnInactivate = true;

		public SubClassedPopupOwnerForm(PopupManager mgr)
		{
			_popupManager = mgr;
		}

		protected override void WndProc(ref Message m)
		{
			// Only while a popup is open: a deactivating WM_NCACTIVATE (wParam 0) is answered with
			// 1 and skips default handling, so the owner's title bar stays drawn as active.
			if (_popupManager.ActivePopup != null)
			{
				if (m.Msg == Win32.WM.NCACTIVATE)
				{
					if ((int) m.WParam == 0)
					{
						m.Result = (IntPtr) 1;
						return;
					}
        }
        else if (m.Msg == Win32.WM.ACTIVATEAPP)
        {
					if (_closeOnInactivate && (int)m.WParam == 0)
          {
            _popupManager.CloseAllPopups();
          }
        }
      }
 
      base.WndProc(ref m);
    }
  }

  internal class PopupManager : IMessageFilter
  {
	  private static readonly
	  Dictionary<Form, PopupManager>
		  _formToPopupManager = new Dictionary<Form, PopupManager>();

	  private PopupBase _activePopup;
    IntPtr _focusWnd;
    readonly List<PopupBase> _popups = new List<PopupBase>();
    SubClassedPopupOwnerForm _subClassedPopupOwnerForm;
    readonly Form _form;

    PopupManager(Form form)
    {
      _form = form;

      _subClassedPopupOwnerForm = new SubClassedPopupOwnerForm(this);
      _subClassedPopupOwnerForm.AssignHandle(form.Handle);
      Application.AddMessageFilter(this);

      // Add throws if the form already has a manager, so construction goes only through FromForm
      // after a failed lookup.
      _formToPopupManager.Add(form, this);

      form.Closed += form_Closed;    
    }
    
    public static PopupManager FromForm(Form form)
    {
	    if (form == null)
	    {
		    return null;
	    }

	    // A popup resolves to the manager that showed it; once closed, this is null.
	    if (form is PopupBase)
	    {
		    return ((PopupBase) form).PopupManager;
	    }

	    PopupManager popupManager = null;
	    _formToPopupManager.TryGetValue(form, out popupManager);

	    if (popupManager == null)
	    {
		    popupManager = new PopupManager(form);
	    }

	    return popupManager;
    }

    public static PopupManager FromControl(Control ctl)
    {
      return FromForm(ctl.FindForm());
    }

    public PopupBase ActivePopup => _activePopup;

    public void ShowPopupAsync(PopupBase popup, int x, int y)
    {
      ShowPopupAsync(popup, new Point(x, y));
    }
    
    public void ShowPopupAsync(PopupBase popup, Point pt)
    {
      ShowPopupAsync(popup, pt, new Rectangle(0, 0, 0, 0));
    }

    public void ShowPopupAsync(PopupBase popup, Point preferredLocation, Rectangle rectAvoid)
    {
      try
      {
        var menu = popup as PopupMenu;

        if (menu != null)
        {
          menu.UpdateContent();
          menu.Render();            
        }
        
        if (!popup.HasValidContent)
        {
          return;
        }

        // Only the first popup records the focused window and is owned by the form; each nested
        // popup is owned by the popup below it.
        if (_activePopup == null)
        {
          _focusWnd = Win32.GetFocus();
          popup.Owner = _form;
        }
        else
        {
          popup.Owner = _activePopup;
        }

        _activePopup = popup;
        _popups.Add(_activePopup);
        _activePopup.PopupManager = this;

        _activePopup.PreferredLocation = preferredLocation;

        var maxHeight = CalculatePopupMaxHeight(_activePopup, rectAvoid);
        _activePopup.SetMaxHeight(maxHeight);
        AdjustPopupPosition(_activePopup, rectAvoid);

        if (_activePopup.NeedFocus)
        {
          _activePopup.Show();
        }
        else
        {
          _activePopup.ShowNoActivate();
        }
              
        // Hooked after showing, so any later size change repositions the popup with an empty avoid
        // rectangle.
        _activePopup.Resize += popup_Resize;
      }
      catch (Exception)
      {
      }
    }
    
    /// <summary>
    /// Takes the larger space above or below rectAvoid, less 4, capped at three quarters of the
    /// working area. With a working area 1040 high (usable 2..1038) and an avoid rectangle from 300
    /// to 320: above 298, below 718, result 714; the cap of 780 does not apply.
    /// </summary>
    static int CalculatePopupMaxHeight(PopupBase popup, Rectangle rectAvoid)
    {
      var s = Screen.FromPoint(popup.PreferredLocation);
      var r = s.WorkingArea;
      r.Inflate(-2, -2);

      var above = rectAvoid.Top > r.Top ? rectAvoid.Top - r.Top : 0;
      var below = r.Bottom > rectAvoid.Bottom ? r.Bottom - rectAvoid.Bottom : 0;
      int maxHeight = Math.Max(above, below) - 4;
      maxHeight = Math.Min(maxHeight, s.WorkingArea.Height * 3 / 4);

      return maxHeight;
    }

    void AdjustPopupPosition(PopupBase popup, Rectangle rectAvoid)
    {
      popup.SuspendLayout();
      popup.Location = popup.PreferredLocation;

      var s = Screen.FromPoint(popup.PreferredLocation);
      var r = s.WorkingArea;
      r.Inflate(-2, -2);

      // A popup wider than the working area stays at its preferred location.
      if (popup.Width > r.Width)
      {
        popup.ResumeLayout(true);
        return;
      }

      // An overflow at the bottom flips the popup above its preferred point, then directly above
      // rectAvoid if it still reaches it, then back onto the screen. With y 900, height 200,
      // bottom 1038 and avoid top 880: 700, then 680.
      if (popup.Bottom > r.Bottom)
      {
        popup.Top -= popup.Height;

        if (popup.Bottom >= rectAvoid.Top)
        {
          popup.Top = rectAvoid.Top - popup.Height;
        }

        if (popup.Top < r.Top)
        {
          popup.Top = r.Bottom - popup.Height;

          if (popup.Top < r.Top)
          {
            popup.Top = r.Top;
          }
        }
      }

      if (popup.Right > r.Right)
      {
        // The first popup aligns to the screen's right edge; a nested one opens to the left of the
        // popup below it.
        if (_popups.Count == 1)
        {
          popup.Left = r.Right - popup.Width;
        }
        else
        {
          var p = _popups[_popups.Count-2];
          popup.Left = p.Left - popup.Width;
        }

        if (popup.Left < r.Left)
        {
          popup.Left = r.Left;
        }
      }

      popup.ResumeLayout(true);
    }

    public void CloseAllPopups(bool fade)
    {
	    // With popups open, the host main form, cast to MainForm, is told
	    // ExpandMinimizedRibbon(false).
	    var isShowingPopups = _popups.Count > 0;
	    if(isShowingPopups)
	    {
		    MainForm mainForm = (MainForm)StudioAppFrameworkHost.MainForm;
		    mainForm.RibbonControl.ExpandMinimizedRibbon(expand:false);
	    }

	    _activePopup = null;
      while (_popups.Count > 0)
      {
        var p = _popups[_popups.Count - 1];
        _popups.Remove(p);
        p.Resize -= popup_Resize;
        // Cleared so the closing popup's deactivation handler cannot call back into this manager.
        p.PopupManager = null;

        if (fade)
        {
          p.FadeClose();
        }
        else
        {
          p.Close();
        }
      }

      // Focus returns to the window focused when the first popup opened, after the owner form is
      // activated.
      if (Win32.GetFocus() != _focusWnd)
      {
        _form.Activate();
        Win32.SetFocus(_focusWnd);
      }
    }

    public void CloseAllPopups()
    {
      CloseAllPopups(true);
    }

    /// <summary>
    /// Pops only the top popup, with a fade, and makes the next one active. With no active popup
    /// the NullReferenceException is caught and nothing else happens.
    /// </summary>
    public void CloseActivePopup()
    {
      try
      {
        _popups.Remove(_activePopup);
        _activePopup.Resize -= popup_Resize;
        _activePopup.FadeClose();
        _activePopup.PopupManager = null;

        if (_popups.Count > 0)
        {
          _activePopup = _popups[_popups.Count - 1];
        }
        else
        {
          _activePopup = null;
          Win32.SetFocus(_focusWnd);
        }
      }
      catch (NullReferenceException)
      {
      }
    }

    /// <summary>
    /// Closes from the top down through the given popup: with A, B and C open, ClosePopup(B) closes
    /// C, then B, and leaves A active. A popup that is not open is ignored.
    /// </summary>
    public void ClosePopup(PopupBase popup)
    {
      if (!_popups.Contains(popup))
      {
        return;
      }

      PopupBase p;

      do
      {
        p = _activePopup;
        if (p == null)
        {
          break;
        }

        CloseActivePopup();
      }
      while (p != popup);
    }

    /// <summary>
    /// Returning true removes the message from the queue.
    /// </summary>
    public bool PreFilterMessage(ref Message m)
    {
      if (_activePopup == null)
      {
        return false;
      }
      
      if (m.Msg == Win32.WM.LBUTTONDOWN || m.Msg == Win32.WM.NCLBUTTONDOWN ||
          m.Msg == Win32.WM.RBUTTONDOWN || m.Msg == Win32.WM.NCRBUTTONDOWN)
      {
        var ctl = Control.FromHandle(m.HWnd);

        var bInRibbon = false;
        var bInPopup = false;

        // Walks up the parent chain; the nearest ribbon or popup ancestor decides.
        while (ctl != null)
        {
          if (ctl is RibbonControl)
          {
            bInRibbon = true;
            break;
          }

          if (ctl is PopupBase)
          {
            bInPopup = true;
            break;
          }

          ctl = ctl.Parent;
        }

        if (!bInPopup)
        {
          CloseAllPopups();
          // A left click outside both the popups and the ribbon is swallowed after closing; right
          // clicks and ribbon clicks still reach their target.
          return !bInRibbon &&
            (m.Msg != Win32.WM.RBUTTONDOWN) &&
            (m.Msg != Win32.WM.NCRBUTTONDOWN);
        }
      }
      else if (m.Msg == Win32.WM.KEYDOWN)
      {
        var keycode = m.WParam.ToInt32();

        if (keycode == (int)Keys.Escape)
        {
          // Escape closes only the top popup and marks it as closed with the keyboard.
          _activePopup.ClosedWithKeyboard = true;
          CloseActivePopup();
          return true;
        }     

        // F1 asks for help on the popup's tracked item (or the popup itself).
        if (keycode == (int)Keys.F1 && _activePopup.HandleF1())
        {
          return true;
        }
      }

      // Everything else, including clicks inside a popup, goes to the top popup, which may consume
      // it.
      return _activePopup.PopupMessage(m);
    }    

    void form_Closed(object sender, EventArgs e)
    {
      _formToPopupManager.Remove(_form);

      if (_subClassedPopupOwnerForm != null)
      {
        _subClassedPopupOwnerForm.ReleaseHandle();
        _subClassedPopupOwnerForm = null;
      }

      Application.RemoveMessageFilter(this);
    }

    void popup_Resize(object sender, EventArgs e)
    {
      AdjustPopupPosition((PopupBase)sender, new Rectangle(0, 0, 0, 0));
    }
  }
}
