/*
 * Opens a small form and, once it is shown, exercises the library's controls in turn: the COM port
 * list, a help box with mixed text, a progress bar stepped to its maximum, and a Yes/No message
 * box.
 */
using System;
using System.Threading;
using System.Windows.Forms;
using Fenmelin.UI_Library;

namespace UiExample
{
	internal static class Program
	{
		[STAThread]
		private static void Main()
		{
			Form form = new Form();
			ComboBox ports = new ComboBox();
			Label status = new Label();
			ports.SetBounds(12, 12, 150, 21);
			status.SetBounds(170, 15, 150, 21);
			form.Text = "UI example";
			form.Controls.Add(ports);
			form.Controls.Add(status);
			// The work runs in Shown, so the combo box and label already exist on screen when
			// ComPort fills them.
			form.Shown += delegate
			{
				ComPort.getComPorts(ports, status);
				Console.WriteLine("Ports: " + status.Text);

				FenmelinHelpBox help = new FenmelinHelpBox("Example help");
				help.appendText("Regular text, then ");
				help.appendBoldText("bold text.");
				help.Show();

				ProgBar progress = new ProgBar();
				progress.setMax(10);
				progress.Show();
				// The loop blocks the UI thread, so DoEvents is what lets the bar repaint. Ten
				// steps at 100 ms take about one second.
				while (progress.Value < progress.Max)
				{
					progress.increment();
					Application.DoEvents();
					Thread.Sleep(100);
				}
				Console.WriteLine("Progress: " + progress.Value + " of " + progress.Max);

				// This call blocks until Yes or No is pressed.
				DialogResult answer = FenmelinMessageBox.Show("Did the bar reach the end?", "Question", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
				Console.WriteLine("Answer: " + answer);
			};
			Application.Run(form);
		}
	}
}
