/*
 * Builds and shows a modal message dialog on FenmelinMessageForm in place of the standard message
 * box. The MessageBoxButtons/MessageBoxIcon overload maps its arguments to eDialogButtons and a
 * system icon bitmap, then calls the main overload. The main overload sets the title, image, text
 * and button layout, sizes the form to the text, shows it modally and disposes it.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Fenmelin.UI_Library
{
	public static class FenmelinMessageBox
	{
		public enum eDialogButtons
		{
			OK,
			OKCancel,
			YesNo,
			YesNoCancel
		}

		public static DialogResult Show(string Text, string Title, MessageBoxButtons buttons, MessageBoxIcon icon)
		{
			eDialogButtons dialogButtons = eDialogButtons.OK;
			Image image = null;
			// Buttons values outside these four cases, such as RetryCancel, keep the OK default.
			switch (buttons)
			{
			case MessageBoxButtons.OK:
				dialogButtons = eDialogButtons.OK;
				break;
			case MessageBoxButtons.OKCancel:
				dialogButtons = eDialogButtons.OKCancel;
				break;
			case MessageBoxButtons.YesNo:
				dialogButtons = eDialogButtons.YesNo;
				break;
			case MessageBoxButtons.YesNoCancel:
				dialogButtons = eDialogButtons.YesNoCancel;
				break;
			}
			// Error and Stop share Hand's value, Warning shares Exclamation's and Information
			// shares Asterisk's, so those names land in these cases too.
			switch (icon)
			{
			case MessageBoxIcon.None:
				image = null;
				break;
			case MessageBoxIcon.Question:
				image = SystemIcons.Question.ToBitmap();
				break;
			case MessageBoxIcon.Hand:
				image = SystemIcons.Error.ToBitmap();
				break;
			case MessageBoxIcon.Exclamation:
				image = SystemIcons.Warning.ToBitmap();
				break;
			case MessageBoxIcon.Asterisk:
				image = SystemIcons.Information.ToBitmap();
				break;
			}
			return Show(Text, Title, dialogButtons, image);
		}

		public static DialogResult Show(string Text, string Title = "", eDialogButtons Buttons = eDialogButtons.OK, Image Image = null)
		{
			FenmelinMessageForm fenmelinMessageForm = new FenmelinMessageForm();
			fenmelinMessageForm.Text = Title;
			if (Image != null)
			{
				// An image taller or wider than 128 pixels throws before the form is shown.
				if (Image.Height < 0 || Image.Height > 128)
				{
					throw new Exception("Invalid image height. Valid height ranges from 0 to 128.");
				}
				if (Image.Width < 0 || Image.Width > 128)
				{
					throw new Exception("Invalid image width. Valid width ranges from 0 to 128.");
				}
				fenmelinMessageForm.picImage.Image = Image;
			}
			else
			{
				fenmelinMessageForm.picImage.Visible = false;
			}
			// Text must not be null, because its Length is read here. Past 200 characters, the
			// form widens by 50 and the label's maximum width by 75 for each full 200 characters:
			// 450 characters give 2 steps, so +100 and +150.
			if (Text.Length > 200)
			{
				fenmelinMessageForm.Width = fenmelinMessageForm.Width + 50 * (Text.Length / 200);
				fenmelinMessageForm.lblText.MaximumSize = new Size(fenmelinMessageForm.lblText.MaximumSize.Width + 75 * (Text.Length / 200), fenmelinMessageForm.lblText.MaximumSize.Height);
				fenmelinMessageForm.lblText.Font = new Font("Microsoft Sans Serif", 14f, FontStyle.Regular, GraphicsUnit.Point, 0);
				Text += "\n\n\n";
			}
			fenmelinMessageForm.lblText.Text = Text;
			switch (Buttons)
			{
			case eDialogButtons.OK:
				fenmelinMessageForm.btnYes.Visible = false;
				fenmelinMessageForm.btnNo.Visible = false;
				fenmelinMessageForm.btnCancel.Visible = false;
				fenmelinMessageForm.btnOK.Visible = true;
				fenmelinMessageForm.btnOK.BringToFront();
				break;
			case eDialogButtons.OKCancel:
				fenmelinMessageForm.btnYes.Visible = false;
				fenmelinMessageForm.btnNo.Visible = false;
				fenmelinMessageForm.btnOK.BringToFront();
				fenmelinMessageForm.btnCancel.BringToFront();
				break;
			case eDialogButtons.YesNo:
				fenmelinMessageForm.btnOK.Visible = false;
				fenmelinMessageForm.btnCancel.Visible = false;
				// Yes and No move to the OK and Cancel positions, so the two-button layout lines
				// up with OK/Cancel.
				fenmelinMessageForm.btnYes.Location = fenmelinMessageForm.btnOK.Location;
				fenmelinMessageForm.btnYes.BringToFront();
				fenmelinMessageForm.btnNo.Location = fenmelinMessageForm.btnCancel.Location;
				fenmelinMessageForm.btnNo.BringToFront();
				break;
			case eDialogButtons.YesNoCancel:
				fenmelinMessageForm.btnOK.Visible = false;
				fenmelinMessageForm.btnCancel.BringToFront();
				fenmelinMessageForm.btnYes.BringToFront();
				fenmelinMessageForm.btnNo.BringToFront();
				break;
			}
			// When the label is taller than 64 pixels, the form's height becomes the label's
			// bottom edge plus 78 pixels.
			if (fenmelinMessageForm.lblText.Height > 64)
			{
				fenmelinMessageForm.Height = fenmelinMessageForm.lblText.Top + fenmelinMessageForm.lblText.Height + 78;
			}
			// The form is disposed as soon as the modal call returns; only its DialogResult is
			// kept.
			DialogResult result = fenmelinMessageForm.ShowDialog();
			fenmelinMessageForm.Dispose();
			return result;
		}
	}
}
