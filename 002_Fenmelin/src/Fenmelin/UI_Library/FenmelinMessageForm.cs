/*
 * Builds a fixed-size dialog with a 64-pixel zoomed image at the left, a word-wrapping label
 * beside it, and four buttons that each close the form with their own DialogResult.
 */
using System.Windows.Forms;

namespace Fenmelin.UI_Library
{
	public class FenmelinMessageForm : Form
	{
		private System.ComponentModel.IContainer components;

		internal PictureBox picImage;

		internal Label lblText;

		internal Button btnOK;

		internal Button btnCancel;

		internal Button btnYes;

		internal Button btnNo;

		public FenmelinMessageForm()
		{
			InitializeComponent();
		}

		/// <summary>
		/// Releases the designer container only when disposing from code, then hands the rest of
		/// the teardown to the base form.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing && components != null)
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			picImage = new System.Windows.Forms.PictureBox();
			lblText = new System.Windows.Forms.Label();
			btnOK = new System.Windows.Forms.Button();
			btnCancel = new System.Windows.Forms.Button();
			btnYes = new System.Windows.Forms.Button();
			btnNo = new System.Windows.Forms.Button();
			((System.ComponentModel.ISupportInitialize)(picImage)).BeginInit();
			SuspendLayout();
			picImage.Location = new System.Drawing.Point(12, 12);
			picImage.Name = "picImage";
			picImage.Size = new System.Drawing.Size(64, 64);
			picImage.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
			picImage.TabIndex = 0;
			picImage.TabStop = false;
			lblText.AutoSize = true;
			lblText.Font = new System.Drawing.Font("Microsoft Sans Serif", 12f);
			lblText.Location = new System.Drawing.Point(88, 12);
			lblText.MaximumSize = new System.Drawing.Size(300, 0);
			lblText.Name = "lblText";
			lblText.Size = new System.Drawing.Size(0, 20);
			lblText.TabIndex = 1;
			btnYes.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right;
			btnYes.DialogResult = System.Windows.Forms.DialogResult.Yes;
			btnYes.Location = new System.Drawing.Point(130, 92);
			btnYes.Name = "btnYes";
			btnYes.Size = new System.Drawing.Size(80, 30);
			btnYes.TabIndex = 2;
			btnYes.Text = "Yes";
			btnYes.UseVisualStyleBackColor = true;
			btnNo.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right;
			btnNo.DialogResult = System.Windows.Forms.DialogResult.No;
			btnNo.Location = new System.Drawing.Point(220, 92);
			btnNo.Name = "btnNo";
			btnNo.Size = new System.Drawing.Size(80, 30);
			btnNo.TabIndex = 3;
			btnNo.Text = "No";
			btnNo.UseVisualStyleBackColor = true;
			btnOK.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right;
			btnOK.DialogResult = System.Windows.Forms.DialogResult.OK;
			btnOK.Location = new System.Drawing.Point(220, 92);
			btnOK.Name = "btnOK";
			btnOK.Size = new System.Drawing.Size(80, 30);
			btnOK.TabIndex = 4;
			btnOK.Text = "OK";
			btnOK.UseVisualStyleBackColor = true;
			btnCancel.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right;
			btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			btnCancel.Location = new System.Drawing.Point(310, 92);
			btnCancel.Name = "btnCancel";
			btnCancel.Size = new System.Drawing.Size(80, 30);
			btnCancel.TabIndex = 5;
			btnCancel.Text = "Cancel";
			btnCancel.UseVisualStyleBackColor = true;
			base.AutoScaleDimensions = new System.Drawing.SizeF(6f, 13f);
			base.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			base.ClientSize = new System.Drawing.Size(400, 130);
			base.Controls.Add(btnCancel);
			base.Controls.Add(btnOK);
			base.Controls.Add(btnNo);
			base.Controls.Add(btnYes);
			base.Controls.Add(lblText);
			base.Controls.Add(picImage);
			base.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			base.MaximizeBox = false;
			base.MinimizeBox = false;
			base.Name = "FenmelinMessageForm";
			base.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			base.Text = "FenmelinMessageForm";
			((System.ComponentModel.ISupportInitialize)(picImage)).EndInit();
			ResumeLayout(performLayout: false);
			PerformLayout();
		}
	}
}
