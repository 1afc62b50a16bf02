/*
 * Drives the library's forms on the UI thread. Modal message boxes are handled by a timer that
 * finds the open form and clicks a button, then the tests check which buttons and image were
 * shown. Other tests check the help box text, ProgBar's clamping and cancel path, and the COM port
 * list. Parallel test runs are turned off for the whole assembly, so only one form test runs at a
 * time.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Fenmelin.UI_Library;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Fenmelin.Tests
{
    public class UiTests
    {
        // Waits for the modal message form to open, hands it to act, and returns what Show returned.
        private static DialogResult ShowAndAct(Func<DialogResult> show, Action<Form> act)
        {
            // A WinForms timer ticks on the message loop that the modal dialog pumps, so it fires
            // while show() is still blocked.
            var timer = new Timer { Interval = 50 };
            timer.Tick += (s, e) =>
            {
                var form = Application.OpenForms.OfType<FenmelinMessageForm>().FirstOrDefault();
                // The tick waits until the form is visible and stops the timer first, so act runs
                // only once.
                if (form != null && form.Visible)
                {
                    timer.Stop();
                    act(form);
                }
            };
            timer.Start();
            return show();
        }

        private static Button Button(Form form, string name)
        {
            // Controls are found by the Name the designer gives them.
            return (Button)form.Controls[name];
        }

        [Fact]
        public void MessageBoxYesNoReturnsTheButtonPressedWithOnlyYesAndNoShown()
        {
            string[] visible = null;
            var result = ShowAndAct(() => FenmelinMessageBox.Show("Continue?", "Question", FenmelinMessageBox.eDialogButtons.YesNo),
                form =>
                {
                    // Only visible buttons are listed, sorted by name so the comparison does not
                    // depend on control order.
                    visible = form.Controls.OfType<Button>().Where(b => b.Visible).Select(b => b.Name).OrderBy(n => n).ToArray();
                    // Once shown, Yes sits exactly where OK sits.
                    Assert.Equal(Button(form, "btnOK").Location, Button(form, "btnYes").Location);
                    Button(form, "btnYes").PerformClick();
                });

            Assert.Equal(DialogResult.Yes, result);
            Assert.Equal(new[] { "btnNo", "btnYes" }, visible);
        }

        [Fact]
        public void MessageBoxStandardOverloadMapsButtonsAndIcon()
        {
            string[] visible = null;
            bool hasImage = false;
            var result = ShowAndAct(() => FenmelinMessageBox.Show("Save changes?", "Question", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question),
                form =>
                {
                    visible = form.Controls.OfType<Button>().Where(b => b.Visible).Select(b => b.Name).OrderBy(n => n).ToArray();
                    // A standard icon is mapped to an image in the picture box.
                    hasImage = ((PictureBox)form.Controls["picImage"]).Image != null;
                    Button(form, "btnCancel").PerformClick();
                });

            Assert.Equal(DialogResult.Cancel, result);
            Assert.Equal(new[] { "btnCancel", "btnNo", "btnYes" }, visible);
            Assert.True(hasImage);
        }

        [Fact]
        public void MessageBoxRefusesAnImageOver128Pixels()
        {
            // A width of 129 is over the 128-pixel limit, so Show throws.
            Assert.Throws<Exception>(() => FenmelinMessageBox.Show("Text", "Title", FenmelinMessageBox.eDialogButtons.OK, new Bitmap(129, 10)));
        }

        [Fact]
        public void HelpBoxShowsTitleAndAppendedTextInOrder()
        {
            using (var box = new FenmelinHelpBox("Calibration"))
            {
                box.appendText("Regular ");
                box.appendBoldText("Bold");
                box.Show();
                // DoEvents lets the shown form handle its pending messages before the text is
                // read.
                Application.DoEvents();

                var text = (RichTextBox)box.Controls["richTextBoxInfo"];
                Assert.Equal("Calibration", box.Controls["labelTitle"].Text);
                // Mono's RichTextBox does not carry SelectionFont into AppendText, so only the order is checked.
                Assert.Equal("Regular Bold", text.Text);
            }
        }

        [Fact]
        public void ProgBarAddsReportsClampsAtMaxAndCancelsTheToken()
        {
            using (var bar = new ProgBar())
            using (var source = new System.Threading.CancellationTokenSource())
            {
                bar.setMax(10);
                // Report adds to the value: 4 + 4 = 8. A third report would give 12, which is
                // clamped to the maximum of 10.
                IProgress<int> progress = bar;
                progress.Report(4);
                progress.Report(4);
                Assert.Equal(8, bar.Value);
                progress.Report(4);
                Assert.Equal(10, bar.Value);
                // set replaces the value, so 3 plus one increment is 4. A set of 25 is clamped to
                // 10.
                bar.set(3);
                bar.increment();
                Assert.Equal(4, bar.Value);
                bar.set(25);
                Assert.Equal(10, bar.Value);

                object clicked = null;
                // The handler receives the Cancel button as its sender.
                bar.OnCancelClick = (sender, e) => clicked = sender;
                bar.setCancellationSource(source);
                bar.Show();
                Application.DoEvents();
                var cancel = (Button)bar.Controls["buttonCancel"];
                // Clicking Cancel both cancels the attached source and calls OnCancelClick.
                cancel.PerformClick();
                Assert.True(source.IsCancellationRequested);
                Assert.Same(cancel, clicked);
            }
        }

        [Fact]
        public void ComPortListFillsTheComboBoxAndLabel()
        {
            // The combo box lists the same names, in the same order, as GetPortNames.
            string[] names = System.IO.Ports.SerialPort.GetPortNames();
            var box = new ComboBox();
            var label = new Label();
            ComPort.getComPorts(box, label);

            Assert.Equal(names, box.Items.Cast<string>());
            Assert.Equal(names.Length > 0 ? 0 : -1, box.SelectedIndex);
            // The first port is selected when any exist, and the selection is -1 otherwise. For
            // example, one port gives "Found 1 COM port" and three give "Found 3 COM ports".
            Assert.Equal(names.Length == 0 ? "No COM ports found" : "Found " + names.Length + " COM port" + (names.Length == 1 ? "" : "s"), label.Text);
        }
    }
}
