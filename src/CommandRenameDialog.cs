/*
 * A modal dialog that edits the display name of a command while showing the command it stands for.
 * The caller reads CommandDisplayName and RestoreOriginalName after it closes. The restore button
 * sets the flag, loads the original name into the text box and closes with OK. Closing with OK is
 * blocked when the trimmed name is empty, unless the user is restoring.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace CalriVik.AutoCADPlugin
{
    internal sealed class CommandRenameDialog : Form
    {
        private readonly TextBox _name = new TextBox();

        public string CommandDisplayName
        {
            // The text is trimmed, so a name of only spaces counts as empty and fails the closing
            // check.
            get { return _name.Text.Trim(); }
        }

        /// <summary>
        /// This is set only by the restore button, so a caller can tell a reset from an ordinary
        /// save.
        /// </summary>
        public bool RestoreOriginalName { get; private set; }

        public CommandRenameDialog(string commandName, string currentName, string originalName)
        {
            Text = "修改显示名称";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(470, 206);
            Font = new Font("Microsoft YaHei UI", 9f);
            BackColor = Color.FromArgb(242, 245, 248);

            Label commandTitle = new Label
            {
                Text = "执行命令：" + commandName,
                AutoEllipsis = true,
                Dock = DockStyle.Top,
                Height = 44,
                Padding = new Padding(18, 14, 18, 0),
                Font = new Font("Microsoft YaHei UI", 10f, FontStyle.Bold),
                ForeColor = Color.FromArgb(30, 41, 53)
            };
            Label note = new Label
            {
                Text = "这里只修改界面和轮盘中的显示名称，不会改变实际执行命令。",
                Dock = DockStyle.Top,
                Height = 38,
                Padding = new Padding(18, 6, 18, 0),
                ForeColor = Color.FromArgb(99, 115, 129)
            };
            Panel editor = new Panel { Dock = DockStyle.Top, Height = 54, Padding = new Padding(18, 8, 18, 8) };
            _name.Dock = DockStyle.Fill;
            _name.Text = currentName ?? "";
            _name.MaxLength = 80;
            editor.Controls.Add(_name);

            FlowLayoutPanel buttons = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom,
                Height = 62,
                Padding = new Padding(18, 12, 12, 10),
                FlowDirection = FlowDirection.RightToLeft,
                WrapContents = false
            };
            Button save = new Button { Text = "保存名称", AutoSize = true, DialogResult = DialogResult.OK };
            Button cancel = new Button { Text = "取消", AutoSize = true, DialogResult = DialogResult.Cancel };
            // The caption passes through Shorten, so a 12-character original name shows its first
            // 9 characters and an ellipsis.
            Button restore = new Button { Text = "恢复“" + Shorten(originalName) + "”", AutoSize = true };
            // Setting the flag before Close lets OnFormClosing skip the empty check, even when
            // originalName is null and the box ends up blank.
            restore.Click += delegate {
                RestoreOriginalName = true;
                _name.Text = originalName ?? "";
                DialogResult = DialogResult.OK;
                Close();
            };
            // With RightToLeft flow, the first control added sits at the right edge: save, then
            // cancel to its left, then restore leftmost.
            buttons.Controls.Add(save);
            buttons.Controls.Add(cancel);
            buttons.Controls.Add(restore);

            Controls.Add(buttons);
            // Docked controls added later are laid out first, so adding in reverse order stacks
            // commandTitle, note, then editor from the top, with buttons at the bottom.
            Controls.Add(editor);
            Controls.Add(note);
            Controls.Add(commandTitle);
            AcceptButton = save;
            CancelButton = cancel;
            // Selecting all the text on Shown means typing replaces the current name at once.
            Shown += delegate { _name.Focus(); _name.SelectAll(); };
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Only an OK result is checked, so Cancel closes without validation.
            if (DialogResult == DialogResult.OK && !RestoreOriginalName && CommandDisplayName.Length == 0)
            {
                MessageBox.Show(this, "显示名称不能为空。", "无法保存", MessageBoxButtons.OK, MessageBoxIcon.Information);
                e.Cancel = true;
                return;
            }
            base.OnFormClosing(e);
        }

        private static string Shorten(string value)
        {
            string text = (value ?? "原名").Trim();
            // A 10-character name stays whole. An 11-character name becomes 9 characters plus "…",
            // still 10 in all.
            return text.Length <= 10 ? text : text.Substring(0, 9) + "…";
        }
    }
}
