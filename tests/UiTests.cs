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
            var timer = new Timer { Interval = 50 };
            timer.Tick += (s, e) =>
            {
                var form = Application.OpenForms.OfType<FenmelinMessageForm>().FirstOrDefault();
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
            return (Button)form.Controls[name];
        }

        [Fact]
        public void MessageBoxYesNoReturnsTheButtonPressedWithOnlyYesAndNoShown()
        {
            string[] visible = null;
            var result = ShowAndAct(() => FenmelinMessageBox.Show("Continue?", "Question", FenmelinMessageBox.eDialogButtons.YesNo),
                form =>
                {
                    visible = form.Controls.OfType<Button>().Where(b => b.Visible).Select(b => b.Name).OrderBy(n => n).ToArray();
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
            Assert.Throws<Exception>(() => FenmelinMessageBox.Show("Text", "Title", FenmelinMessageBox.eDialogButtons.OK, new Bitmap(129, 10)));
        }
    }
}
