/*
 * Builds a fixed-size, screen-centred 400 by 300 dialog with only two controls, a Cancel button at
 * the bottom left and an Ok button at the bottom right.
 */
using System.Drawing;
using System.Windows.Forms;

namespace DotNet
{
	public class ChooseDialog : Form
	{
		Button btnOk;
		Button btnCancel;

		public ChooseDialog(){
			Size = new Size(400,300);
			StartPosition = FormStartPosition.CenterScreen;
			FormBorderStyle = FormBorderStyle.FixedDialog;
			MaximizeBox = false;
			ShowInTaskbar = false;

			btnOk = new Button();
			btnOk.Location = new Point(300,240);
			btnOk.Size = new Size(80,25);
			// Setting DialogResult makes a click close a dialog shown with ShowDialog and return
			// OK to the caller.
			btnOk.DialogResult = DialogResult.OK;
			btnOk.Text = "Ok";
			btnOk.FlatStyle = FlatStyle.Popup;
			btnOk.Parent = this;

			btnCancel = new Button();
			btnCancel.Location = new Point(20,240);
			btnCancel.Size = new Size(80,25);
			btnCancel.DialogResult = DialogResult.Cancel;
			btnCancel.Text = "Cancel";
			btnCancel.FlatStyle = FlatStyle.Popup;
			btnCancel.Parent = this;
		}
	}
}
