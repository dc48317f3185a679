using System;
using System.Drawing;
using System.Windows.Forms;

namespace SetlistEditor
{
    /// <summary>
    /// Shows the text that Save Output would write, read-only, so it can be checked or copied
    /// before anything is saved.
    /// </summary>
    public static class OutputDialog
    {
        public static void ShowOutput(IWin32Window owner, string text, int count)
        {
            using (Form dialog = new Form())
            {
                dialog.Text = String.Format("Output ({0} songs)", count);
                dialog.ClientSize = new Size(640, 480);
                dialog.StartPosition = FormStartPosition.CenterParent;
                dialog.MinimizeBox = false;
                dialog.ShowInTaskbar = false;

                // A fixed-width font keeps the tab-separated columns lined up.
                TextBox textBox = new TextBox
                {
                    Dock = DockStyle.Fill,
                    Multiline = true,
                    ReadOnly = true,
                    ScrollBars = ScrollBars.Both,
                    WordWrap = false,
                    Font = new Font(FontFamily.GenericMonospace, 10f),
                    Text = text
                };
                Button closeButton = new Button { Text = "Close", Dock = DockStyle.Bottom, Height = 34, DialogResult = DialogResult.OK };

                dialog.Controls.Add(textBox);
                dialog.Controls.Add(closeButton);
                dialog.AcceptButton = closeButton;
                dialog.CancelButton = closeButton;
                dialog.ShowDialog(owner);
            }
        }
    }
}
