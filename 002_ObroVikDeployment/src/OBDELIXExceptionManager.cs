/*
 * Builds a modal, fixed-size window in code and shows it: a label with the message, a read-only
 * scrolling box with the detail text and the exception, and a right-aligned row of buttons chosen
 * from the MessageBoxButtons value. The button the user presses is returned as the DialogResult.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ObroVik
{
	/// <summary>
	/// Shows an error to the user: the message, and a 'Details' section with the detail text and
	/// the exception.
	/// </summary>
	public static class OBDELIXExceptionManager
	{
		/// <summary>
		/// Default and Button1 both make the first button the accept button, the one Enter presses.
		/// ButtonN picks index N-1, and an index past the last button sets no accept button, as
		/// Button3 does with OK alone.
		/// </summary>
		public enum UserErrorDefaultButton
		{
			Default,
			Button1,
			Button2,
			Button3
		}

		public static DialogResult ShowDialog(string message, string detail, Exception exception,
			MessageBoxButtons buttons, MessageBoxIcon icon, UserErrorDefaultButton defaultButton)
		{
			using (Form form = new Form())
			{
				// Hand has the same value as Error and Stop, so all three give the title "Error";
				// the icon itself is never drawn.
				form.Text = icon == MessageBoxIcon.Hand ? "Error" : "ObroVik";
				form.ClientSize = new Size(480, 260);
				form.FormBorderStyle = FormBorderStyle.FixedDialog;
				form.StartPosition = FormStartPosition.CenterScreen;
				form.MinimizeBox = false;
				form.MaximizeBox = false;

				Label text = new Label();
				text.Text = message;
				text.SetBounds(12, 12, 456, 40);
				form.Controls.Add(text);

				TextBox details = new TextBox();
				details.Name = "Details";
				details.Multiline = true;
				details.ReadOnly = true;
				details.ScrollBars = ScrollBars.Vertical;
				details.Text = detail + Environment.NewLine + Environment.NewLine +
					(exception != null ? exception.ToString() : string.Empty);
				details.SetBounds(12, 58, 456, 150);
				form.Controls.Add(details);

				DialogResult[] results;
				switch (buttons)
				{
					case MessageBoxButtons.OKCancel: results = new DialogResult[] { DialogResult.OK, DialogResult.Cancel }; break;
					case MessageBoxButtons.AbortRetryIgnore: results = new DialogResult[] { DialogResult.Abort, DialogResult.Retry, DialogResult.Ignore }; break;
					case MessageBoxButtons.YesNoCancel: results = new DialogResult[] { DialogResult.Yes, DialogResult.No, DialogResult.Cancel }; break;
					case MessageBoxButtons.YesNo: results = new DialogResult[] { DialogResult.Yes, DialogResult.No }; break;
					case MessageBoxButtons.RetryCancel: results = new DialogResult[] { DialogResult.Retry, DialogResult.Cancel }; break;
					// OK, and any value not listed above, gives a single OK button.
					default: results = new DialogResult[] { DialogResult.OK }; break;
				}
				for (int i = 0; i < results.Length; i++)
				{
					Button button = new Button();
					button.Text = results[i].ToString();
					button.DialogResult = results[i];
					// Buttons sit 90 px apart, and the last ends 22 px from the right edge: with
					// three buttons, x is 198, 288 and 378.
					button.SetBounds(form.ClientSize.Width - 90 * (results.Length - i) - 12, 222, 80, 26);
					form.Controls.Add(button);
					if (i == Math.Max(0, (int)defaultButton - 1))
						form.AcceptButton = button;
				}
				return form.ShowDialog();
			}
		}
	}
}
