/*
 * A small WinForms message dialog: an icon, the text and one button with the given text, under
 * the given caption. ShowDialog blocks the calling thread, which must be an STA thread, until the
 * dialog is closed.
 */
using System.Drawing;
using System.Windows.Forms;

namespace ElneRel.Dialogs.MessageBox
{
    public static class MessageBox
    {
        private const int TextWidth = 400;

        public static DialogResult ShowDialog(string caption, string text, string buttonText, Bitmap icon)
        {
            var button = new Button { Text = buttonText, DialogResult = DialogResult.OK, AutoSize = true, Anchor = AnchorStyles.Right };
            var layout = new TableLayoutPanel { ColumnCount = 2, AutoSize = true, Padding = new Padding(12) };
            layout.Controls.Add(new PictureBox { Image = icon, SizeMode = PictureBoxSizeMode.AutoSize }, 0, 0);
            layout.Controls.Add(new Label { Text = text, AutoSize = true, MaximumSize = new Size(TextWidth, 0) }, 1, 0);
            layout.Controls.Add(button, 1, 1);

            using (var form = new Form
            {
                Text = caption,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                MaximizeBox = false,
                MinimizeBox = false,
                StartPosition = FormStartPosition.CenterScreen,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                AcceptButton = button
            })
            {
                form.Controls.Add(layout);
                return form.ShowDialog();
            }
        }
    }
}
