using System.Drawing;
using System.Windows.Forms;

namespace ValleTia.StudioAppFramework
{
	/// <summary>
	/// Asks for a new name: a text box with OK and Cancel.
	/// </summary>
	internal class RenameDlg : Form
	{
		private TextBox _textBox;

		public RenameDlg()
		{
			Text = Properties.Resources.MenuButtonRename;
			FormBorderStyle = FormBorderStyle.FixedDialog;
			StartPosition = FormStartPosition.CenterParent;
			MinimizeBox = MaximizeBox = ShowInTaskbar = false;
			ClientSize = new Size(300, 76);

			_textBox = new TextBox { Bounds = new Rectangle(10, 10, 280, 20) };
			Button ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Bounds = new Rectangle(134, 42, 75, 24) };
			Button cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Bounds = new Rectangle(215, 42, 75, 24) };
			Controls.AddRange(new Control[] { _textBox, ok, cancel });
			AcceptButton = ok;
			CancelButton = cancel;
		}

		/// <summary>
		/// The name shown in the text box.
		/// </summary>
		public string Value
		{
			get { return _textBox.Text; }
			set { _textBox.Text = value; }
		}
	}
}
