/*
 * Hosts any control as a popup filling the form, passes filtered messages to it when it implements
 * IPopupControl, and detaches it before closing so it is not disposed with the form.
 */
namespace ValleTia.StudioAppFramework
{
	using System.ComponentModel;
	using System.Drawing.Drawing2D;
	using System.Windows.Forms;

	internal class PopupContainer : PopupBase
	{
		public PopupContainer(Control ctl)
		{
			Text = "SafPopupContainer";
			Controls.Add(ctl);
			ctl.Dock = DockStyle.Fill;
		}
    
    public override bool PopupMessage(Message m)
    {
	    return Controls[0] is IPopupControl && (Controls[0] as IPopupControl).PopupMessage(m);
    }

    protected override void OnClosing(CancelEventArgs e)
    {
	    Controls.Clear();
	    base.OnClosing(e);
    }
	}
}
