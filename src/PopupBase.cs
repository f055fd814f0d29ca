/*
 * Base form for popups: borderless, hidden and parked off screen until the popup manager places
 * and shows it. It paints a window-colored body with a square or rounded border and can fade out
 * over eight timer ticks before closing. Subclasses override NeedFocus, HasValidContent,
 * SetMaxHeight, HandleF1 and PopupMessage, which the manager calls. If the popup is deactivated in
 * favor of a window that is not a control of this application, it asks its manager to close all
 * popups.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using ABB.Robotics.RobotStudio.Environment;
using Timer = System.Windows.Forms.Timer;

namespace ValleTia.StudioAppFramework
{
	internal abstract class PopupBase : Form
	{
		bool _closedWithKeyboard;
		PopupManager _popupManager;
		Point _preferredLocation;
		bool _rounded;

		public PopupBase()
		{
			SetStyle(ControlStyles.AllPaintingInWmPaint, true);
			SetStyle(ControlStyles.UserPaint, true);
			SetStyle(ControlStyles.DoubleBuffer, true);
			SetStyle(ControlStyles.SupportsTransparentBackColor, true);
			SetStyle(ControlStyles.StandardDoubleClick, false);
			SetStyle(ControlStyles.StandardClick, false);
			SetStyle(ControlStyles.Selectable, false);

			SuspendLayout();

			Visible = false;
			TabStop = false;

			DockPadding.All = 1;
			StartPosition = FormStartPosition.Manual;
			ShowInTaskbar = false;
			FormBorderStyle = FormBorderStyle.None;
			Size = Size.Empty;
			// Starts off screen; the manager sets the real location before showing it.
			Location = new Point(-1000, -1000);

			ResumeLayout(false);
		}

		public bool ClosedWithKeyboard
		{
			get => _closedWithKeyboard;
      set => _closedWithKeyboard = value;
    }

    public PopupManager PopupManager
    {
      get => _popupManager;
      set => _popupManager = value;
    }

    public Point PreferredLocation
    {
      get => _preferredLocation;
      set => _preferredLocation = value;
    }

    public virtual bool NeedFocus => false;

    public virtual bool HasValidContent => true;

    public virtual bool Rounded
    {
      get => _rounded;

      set
      {
          _rounded = value;
          Invalidate();
      }
    }

    /// <summary>
    /// Only shrinks; a popup that is already shorter keeps its height.
    /// </summary>
    public virtual void SetMaxHeight(int maxHeight)
    {
        if (maxHeight < Height)
        {
            Height = maxHeight;
        }
    }

    public void ShowNoActivate()
    {
        // -1 is HWND_TOPMOST, so the window goes above the others and is shown without activation,
        // leaving focus and the active caption with the owner.
        Win32.SetWindowPos(Handle, new IntPtr(-1), 0, 0, 0, 0,
                                 (Win32.SWP.NOSIZE | Win32.SWP.NOMOVE | Win32.SWP.NOACTIVATE | Win32.SWP.SHOWWINDOW));
        Visible = true;
    }

    protected override CreateParams CreateParams
    {
      get
      {
	      const int CS_DROPSHADOW = 0x00020000;
	      const int CS_SAVEBITS = 0x00000800;
	      var cp = base.CreateParams;
        cp.ClassStyle |= CS_DROPSHADOW;
        cp.ClassStyle |= CS_SAVEBITS;
        return cp;
      }
    }

    public virtual void FadeClose()
    {
        var closeTimer = new Timer();
        // Eight ticks of 10 ms set the opacity to 7/8, 6/8 and so on, down to 0 on the eighth;
        // then the timer is disposed and the form closed. The tick count lives in the timer's Tag.
        closeTimer.Interval =10;
        closeTimer.Tag = 0;
        closeTimer.Tick += closeTimer_Tick;
        closeTimer.Start();
    }

    void closeTimer_Tick(object sender, EventArgs e)
    {
        var t = (Timer)sender;
        var times = (int)t.Tag;
        times++;
        t.Tag = times;
        try
        {
            Opacity = (8 - times) / 8.0;
        }
        catch
        {
        }
        if (times == 8)
        {
            t.Stop();
            t.Dispose();
            Close();
        }
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);

        // Corners are rounded with a 5-pixel ellipse, and the region is one pixel larger than the
        // form because its right and bottom edges are exclusive. A zero handle removes any region.
        var hrgn = _rounded ? 
		        Win32.CreateRoundRectRgn(0, 0, Width + 1, Height + 1, 5, 5) : 
		        IntPtr.Zero;

        Win32.SetWindowRgn(Handle, hrgn, 1);
    }

    public virtual bool HandleF1()
    {
	    return false;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
	    base.OnPaint(e);
	    var gr = e.Graphics;

	    var r = new Rectangle(1, 1, Width - 2, Height - 2);
	    gr.FillRectangle(SystemBrushes.Window, r);

	    r = new Rectangle(0, 0, Width - 1, Height - 1);

	    if (_rounded)
	    {
		    gr.DrawPath(ThemeColors.PopupBorderPen, Draw.GetRectPath(r));
		    r.Inflate(-1, -1);
		    gr.DrawPath(ThemeColors.PopupBorderShadowPen, Draw.GetRectPath(r));
	    }
	    else
	    {
		    gr.DrawRectangle(ThemeColors.BorderPen, r);
	    }
    }

    protected override void WndProc(ref Message m)
    {
	    if (m.Msg == Win32.WM.ACTIVATE)
	    {
		    if (m.WParam == (IntPtr) Win32.WA.INACTIVE)
		    {
			    // LParam is the window being activated; FromHandle returns null when that window
			    // is not a WinForms control of this process.
			    var ctl = Control.FromHandle(m.LParam);
			    if (ctl == null)
			    {
				    if (PopupManager != null)
				    {
					    PopupManager.CloseAllPopups();
				    }
			    }
		    }
	    }

	    base.WndProc(ref m);
    }

    public virtual bool PopupMessage(Message m)
    {
	    return false;
    }

    protected override void OnClosing(CancelEventArgs e)
    {
	    base.OnClosing(e);
    }
	}
}
