/*
 * Fills a combo box with the serial port names the system reports, selects the first if any, and
 * optionally writes a count to a status label.
 */
using System.IO.Ports;
using System.Windows.Forms;

namespace Fenmelin.UI_Library
{
	public static class ComPort
	{
		public static void getComPorts(ComboBox cbox, Label status)
		{
			int num = 0;
			cbox.Text = "";
			cbox.Items.Clear();
			string[] portNames = SerialPort.GetPortNames();
			foreach (string item in portNames)
			{
				cbox.Items.Add(item);
				num++;
			}
			cbox.SelectedIndex = ((num > 0) ? 0 : (-1));
			if (status != null)
			{
				status.Text = ((num == 0) ? "No COM ports found" : ("Found " + num + " COM port" + ((num == 1) ? "" : "s")));
			}
		}
	}
}
