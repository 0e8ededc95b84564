/*
 * Small WinForms helpers: a lazily loaded application icon and a modal single-line text prompt
 * built in code.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ElreNix
{
    internal static class UiHelper
    {
        private static Icon _appIcon;
        public static Icon AppIcon
        {
            get
            {
                if (_appIcon == null)
                {
                    // The icon comes from the running executable. If extraction fails the field
                    // stays null, so later reads try again and callers must allow for null.
                    try { _appIcon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
                }
                return _appIcon;
            }
        }

        // 简单文本输入框
        public static string AskText(IWin32Window owner, string title, string label, string defaultValue)
        {
            // Returns the trimmed text on OK, and null on Cancel or close, so callers can tell a
            // cancel from empty input.
            // The font is not disposed with the form, so it is released here after the form.
            using (Font font = new Font("Microsoft YaHei UI", 9f))
            using (Form f = new Form())
            {
                f.Text = title;
                f.StartPosition = FormStartPosition.CenterParent;
                f.FormBorderStyle = FormBorderStyle.FixedDialog;
                f.MinimizeBox = false; f.MaximizeBox = false; f.ShowInTaskbar = false;
                f.ClientSize = new Size(430, 122);
                f.Font = font;
                Label l = new Label();
                l.Text = label; l.AutoSize = true; l.Location = new Point(12, 14);
                TextBox t = new TextBox();
                t.Location = new Point(12, 40); t.Width = 400;
                t.Text = defaultValue ?? "";
                Button ok = new Button(); ok.Text = "确定"; ok.DialogResult = DialogResult.OK;
                ok.Location = new Point(226, 76); ok.Width = 88;
                Button cancel = new Button(); cancel.Text = "取消"; cancel.DialogResult = DialogResult.Cancel;
                cancel.Location = new Point(324, 76); cancel.Width = 88;
                // Controls added here belong to the form and are disposed with it at the end of
                // the using block.
                f.Controls.AddRange(new Control[] { l, t, ok, cancel });
                // Enter clicks OK and Escape clicks Cancel, and each closes the dialog with its
                // DialogResult.
                f.AcceptButton = ok; f.CancelButton = cancel;
                DialogResult r = f.ShowDialog(owner);
                return r == DialogResult.OK ? t.Text.Trim() : null;
            }
        }
    }
}
