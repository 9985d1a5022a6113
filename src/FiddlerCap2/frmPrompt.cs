/*
 * Builds a small modal dialog in code and returns the one line of text the user typed. Both
 * overloads build a new form on each call, show it modally and read the text box only when OK
 * closed it.
 */
using System.Drawing;
using System.Windows.Forms;

namespace FiddlerCap2
{
	/// <summary>
	/// A modal dialog that asks the user for one line of text
	/// </summary>
	public class frmPrompt : Form
	{
		private readonly TextBox txtUserInput = new TextBox();

		/// <returns>The text entered; sDefault on Cancel</returns>
		public static string GetUserString(string sTitle, string sPrompt, string sDefault)
		{
			return GetUserString(sTitle, sPrompt, sDefault, false);
		}

		/// <returns>The text entered; on Cancel, null if bReturnNullIfCancelled, else sDefault</returns>
		public static string GetUserString(string sTitle, string sPrompt, string sDefault, bool bReturnNullIfCancelled)
		{
			// The using block disposes the form and its controls after the answer is taken; the
			// string is read before disposal, so returning from inside is fine.
			using (var oPrompt = new frmPrompt())
			{
				var btnOK = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(216, 88) };
				var btnCancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(297, 88) };
				oPrompt.Controls.Add(new Label { Text = sPrompt, Location = new Point(12, 9), Size = new Size(360, 44) });
				oPrompt.txtUserInput.Text = sDefault;
				oPrompt.txtUserInput.SetBounds(12, 58, 360, 20);
				oPrompt.Controls.AddRange(new Control[] { oPrompt.txtUserInput, btnOK, btnCancel });
				oPrompt.Text = sTitle;
				oPrompt.ClientSize = new Size(384, 122);
				oPrompt.FormBorderStyle = FormBorderStyle.FixedDialog;
				oPrompt.MaximizeBox = oPrompt.MinimizeBox = false;
				oPrompt.StartPosition = FormStartPosition.CenterParent;
				// AcceptButton and CancelButton let Enter and Esc close the dialog as OK or
				// Cancel. Closing it with the window's close box also counts as Cancel, so the
				// default or null comes back.
				oPrompt.AcceptButton = btnOK;
				oPrompt.CancelButton = btnCancel;
				if (DialogResult.OK == oPrompt.ShowDialog()) { return oPrompt.txtUserInput.Text; }
				// Example: if the user cancels with sDefault "x", this returns "x", or null when
				// bReturnNullIfCancelled is set.
				return bReturnNullIfCancelled ? null : sDefault;
			}
		}
	}
}
