/*
 * Shows a help window with a title, a read-only rich text body and a support link. Callers pass
 * the title to the constructor, then call appendText and appendBoldText in turn to build the body.
 * Each call sets the font at the caret before appending, so each run keeps its own style. When the
 * form is shown, focus moves to the title and the body scrolls back to its start.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Fenmelin.UI_Library
{
	public class FenmelinHelpBox : Form
	{
		private System.ComponentModel.IContainer components;

		private RichTextBox richTextBoxInfo;

		private Label labelTitle;

		private PictureBox pictureBox2;

		private LinkLabel linkLabel1;

		public FenmelinHelpBox(string label)
		{
			InitializeComponent();
			labelTitle.Text = label;
			Shown += onShown;
			richTextBoxInfo.MouseMove += richTextBoxInfo_MouseMove;
		}

		public void appendText(string text)
		{
			richTextBoxInfo.SelectionFont = new Font(richTextBoxInfo.Font, FontStyle.Regular);
			richTextBoxInfo.AppendText(text);
		}

		public void appendBoldText(string text)
		{
			richTextBoxInfo.SelectionFont = new Font(richTextBoxInfo.Font, FontStyle.Bold);
			richTextBoxInfo.AppendText(text);
		}

		private void onShown(object sender, EventArgs e)
		{
			labelTitle.Focus();
			richTextBoxInfo.SelectionStart = 0;
			richTextBoxInfo.ScrollToCaret();
		}

		/// <summary>
		/// Captures the mouse while the pointer is over the text box and releases it once the
		/// pointer leaves the box's client area.
		/// </summary>
		private void richTextBoxInfo_MouseMove(object sender, MouseEventArgs e)
		{
			if (!richTextBoxInfo.ClientRectangle.Contains(e.Location))
			{
				richTextBoxInfo.Capture = false;
			}
			else if (!richTextBoxInfo.Capture)
			{
				richTextBoxInfo.Capture = true;
			}
		}

		private void linkLabel1_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
		{
			linkLabel1.LinkVisited = true;
			System.Diagnostics.Process.Start("https://support.fenmelin.com/support/home");
		}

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
			System.ComponentModel.ComponentResourceManager componentResourceManager = new System.ComponentModel.ComponentResourceManager(typeof(FenmelinHelpBox));
			richTextBoxInfo = new System.Windows.Forms.RichTextBox();
			labelTitle = new System.Windows.Forms.Label();
			pictureBox2 = new System.Windows.Forms.PictureBox();
			linkLabel1 = new System.Windows.Forms.LinkLabel();
			((System.ComponentModel.ISupportInitialize)(pictureBox2)).BeginInit();
			SuspendLayout();
			richTextBoxInfo.BackColor = System.Drawing.Color.White;
			richTextBoxInfo.BorderStyle = System.Windows.Forms.BorderStyle.None;
			richTextBoxInfo.Cursor = System.Windows.Forms.Cursors.Arrow;
			richTextBoxInfo.Location = new System.Drawing.Point(12, 135);
			richTextBoxInfo.Name = "richTextBoxInfo";
			richTextBoxInfo.ReadOnly = true;
			richTextBoxInfo.Size = new System.Drawing.Size(500, 474);
			richTextBoxInfo.TabIndex = 0;
			richTextBoxInfo.Text = "";
			labelTitle.Anchor = System.Windows.Forms.AnchorStyles.None;
			labelTitle.Font = new System.Drawing.Font("Microsoft Sans Serif", 18f);
			labelTitle.ForeColor = System.Drawing.Color.FromArgb(0, 20, 110);
			labelTitle.Location = new System.Drawing.Point(12, 90);
			labelTitle.Name = "labelTitle";
			labelTitle.Size = new System.Drawing.Size(500, 29);
			labelTitle.TabIndex = 1;
			labelTitle.Text = "Title";
			labelTitle.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			pictureBox2.Anchor = System.Windows.Forms.AnchorStyles.Top;
			pictureBox2.BackColor = System.Drawing.Color.Transparent;
			pictureBox2.Image = (System.Drawing.Image)componentResourceManager.GetObject("pictureBox2.Image");
			pictureBox2.InitialImage = null;
			pictureBox2.Location = new System.Drawing.Point(17, 12);
			pictureBox2.Name = "pictureBox2";
			pictureBox2.Size = new System.Drawing.Size(495, 65);
			pictureBox2.SizeMode = System.Windows.Forms.PictureBoxSizeMode.CenterImage;
			pictureBox2.TabIndex = 15;
			pictureBox2.TabStop = false;
			linkLabel1.AutoSize = true;
			linkLabel1.Font = new System.Drawing.Font("Microsoft Sans Serif", 18f);
			linkLabel1.Location = new System.Drawing.Point(222, 621);
			linkLabel1.Name = "linkLabel1";
			linkLabel1.Size = new System.Drawing.Size(290, 29);
			linkLabel1.TabIndex = 16;
			linkLabel1.TabStop = true;
			linkLabel1.Tag = "https://support.fenmelin.com/support/home";
			linkLabel1.Text = "support.fenmelin.com";
			linkLabel1.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(linkLabel1_LinkClicked);
			base.AutoScaleDimensions = new System.Drawing.SizeF(6f, 13f);
			base.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			BackColor = System.Drawing.Color.White;
			base.ClientSize = new System.Drawing.Size(524, 659);
			base.Controls.Add(linkLabel1);
			base.Controls.Add(pictureBox2);
			base.Controls.Add(labelTitle);
			base.Controls.Add(richTextBoxInfo);
			base.Icon = (System.Drawing.Icon)componentResourceManager.GetObject("$this.Icon");
			base.Name = "FenmelinHelpBox";
			base.Text = "Help";
			((System.ComponentModel.ISupportInitialize)(pictureBox2)).EndInit();
			ResumeLayout(performLayout: false);
			PerformLayout();
		}
	}
}
