/*
 * Shows a progress window with a bar, an optional info line and a Cancel button. Callers set the
 * maximum, then advance the bar directly or through IProgress<int>.Report from any thread. Cancel
 * notifies OnCancelClick and the cancellation source.
 */
using System;
using System.Threading;
using System.Windows.Forms;

namespace Fenmelin.UI_Library
{
	public class ProgBar : Form, IProgress<int>
	{
		public Action<object, EventArgs> OnCancelClick;

		public CancellationTokenSource cTokenSrc;

		private System.ComponentModel.IContainer components;

		private ProgressBar bar;

		private Button buttonCancel;

		private Label labelInfo;

		public int Value => bar.Value;

		public int Max => bar.Maximum;

		public ProgBar()
		{
			InitializeComponent();
		}

		public void setMax(int max)
		{
			bar.Maximum = max;
		}

		/// <summary>
		/// Only values above the maximum are clamped; lower values go to the bar unchanged.
		/// </summary>
		public void set(int i)
		{
			bar.Value = ((i > bar.Maximum) ? bar.Maximum : i);
		}

		public void increment()
		{
			bar.Value = ((bar.Value + 1 > bar.Maximum) ? bar.Maximum : (bar.Value + 1));
		}

		public void setCancellationSource(CancellationTokenSource cTokenSrc)
		{
			this.cTokenSrc = cTokenSrc;
		}

		public void setHeaderLabel(string text)
		{
			base.Text = text;
		}

		public void setLabelText(string info)
		{
			labelInfo.Text = info;
			labelInfo.Visible = true;
		}

		private void buttonCancel_Click(object sender, EventArgs e)
		{
			// Tells the caller through OnCancelClick, when set, and signals the token, when a source was set.
			OnCancelClick?.Invoke(sender, e);
			cTokenSrc?.Cancel();
		}

		/// <summary>
		/// A Report call from a worker thread is passed to the form's thread with a blocking
		/// Invoke.
		/// </summary>
		void IProgress<int>.Report(int value)
		{
			if (InvokeRequired)
			{
				Invoke((MethodInvoker)delegate
				{
					progressHelper(value);
				});
			}
			else
			{
				progressHelper(value);
			}
		}

		/// <summary>
		/// The value is added as an increment, not set as a position: with a maximum of 100 and the
		/// bar at 80, adding 30 gives 110, which is capped at 100.
		/// </summary>
		private void progressHelper(int value)
		{
			if (value > bar.Maximum)
			{
				bar.Value = bar.Maximum;
			}
			else if (bar.Value + value < bar.Maximum)
			{
				bar.Value += value;
			}
			else
			{
				bar.Value = bar.Maximum;
			}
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
			System.ComponentModel.ComponentResourceManager componentResourceManager = new System.ComponentModel.ComponentResourceManager(typeof(ProgBar));
			bar = new System.Windows.Forms.ProgressBar();
			buttonCancel = new System.Windows.Forms.Button();
			labelInfo = new System.Windows.Forms.Label();
			SuspendLayout();
			bar.Location = new System.Drawing.Point(44, 41);
			bar.Name = "bar";
			bar.Size = new System.Drawing.Size(284, 40);
			bar.TabIndex = 0;
			buttonCancel.Font = new System.Drawing.Font("Microsoft Sans Serif", 15f, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, 0);
			buttonCancel.Location = new System.Drawing.Point(135, 125);
			buttonCancel.Name = "buttonCancel";
			buttonCancel.Size = new System.Drawing.Size(104, 37);
			buttonCancel.TabIndex = 1;
			buttonCancel.Text = "Cancel";
			buttonCancel.UseVisualStyleBackColor = true;
			buttonCancel.Click += new System.EventHandler(buttonCancel_Click);
			labelInfo.Font = new System.Drawing.Font("Microsoft Sans Serif", 12f);
			labelInfo.Location = new System.Drawing.Point(45, 90);
			labelInfo.Name = "labelInfo";
			labelInfo.Size = new System.Drawing.Size(284, 23);
			labelInfo.TabIndex = 2;
			labelInfo.Text = "labelInfo";
			labelInfo.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			labelInfo.Visible = false;
			base.AutoScaleDimensions = new System.Drawing.SizeF(6f, 13f);
			base.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			base.ClientSize = new System.Drawing.Size(373, 174);
			base.Controls.Add(labelInfo);
			base.Controls.Add(buttonCancel);
			base.Controls.Add(bar);
			base.Icon = (System.Drawing.Icon)componentResourceManager.GetObject("$this.Icon");
			base.Name = "ProgBar";
			base.Text = "ProgBar";
			ResumeLayout(performLayout: false);
		}
	}
}
