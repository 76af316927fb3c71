/*
 * Builds a fixed-size, always-on-top tool window with a read-only text area and two buttons.
 * ShowReport fills in the text and moves the window to a corner of the screen. The extended window
 * styles and ShowWithoutActivation together keep the keyboard focus in the window that already had
 * it.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace CalriVik.AutoCADPlugin
{
    // A small tip window for IME failures: shown modeless and without activation, so typing in
    // CAD goes on. "不再显示" runs the callback that turns the reports off.
    internal sealed class ImeErrorReportWindow : Form
    {
        /// <summary>
        /// The tool-window style keeps the form out of the taskbar and Alt+Tab; the no-activate
        /// style stops clicks on it from taking focus.
        /// </summary>
        private const int WS_EX_TOOLWINDOW = 0x00000080;
        private const int WS_EX_NOACTIVATE = 0x08000000;
        private readonly TextBox _text = new TextBox();

        public ImeErrorReportWindow(Action disableReports)
        {
            Text = "CAD 输入法切换报告";
            FormBorderStyle = FormBorderStyle.FixedToolWindow;
            StartPosition = FormStartPosition.Manual;
            ShowInTaskbar = false;
            TopMost = true;
            Size = new Size(460, 260);
            Font = new Font("Microsoft YaHei UI", 9F);
            _text.Multiline = true;
            _text.ReadOnly = true;
            _text.TabStop = false;
            _text.ScrollBars = ScrollBars.Vertical;
            _text.Dock = DockStyle.Fill;
            // The right-to-left flow puts the first-added button, 关闭, at the far right.
            var actions = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 40, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(6) };
            var close = new Button { Text = "关闭", AutoSize = true };
            close.Click += delegate { Close(); };
            var disable = new Button { Text = "不再显示", AutoSize = true };
            disable.Click += delegate
            {
                // A null callback is allowed; the button then only closes the window.
                disableReports?.Invoke();
                Close();
            };
            actions.Controls.Add(close);
            actions.Controls.Add(disable);
            // The text box is added first, so the bottom-docked panel, added last, takes its strip
            // before Fill takes the rest.
            Controls.Add(_text);
            Controls.Add(actions);
        }

        /// <summary>
        /// A constant flag describing how this window is shown; nothing in the window reads it.
        /// </summary>
        public static bool IsNonBlockingNoActivate
        {
            get { return true; }
        }

        protected override bool ShowWithoutActivation
        {
            get { return true; }
        }

        protected override CreateParams CreateParams
        {
            get
            {
                var parameters = base.CreateParams;
                parameters.ExStyle |= WS_EX_TOOLWINDOW | WS_EX_NOACTIVATE;
                return parameters;
            }
        }

        // Shows the text at the lower right of the owner's screen and returns at once.
        public void ShowReport(string text, IntPtr owner)
        {
            _text.Text = text ?? "";
            var area = (owner == IntPtr.Zero ? Screen.PrimaryScreen : Screen.FromHandle(owner)).WorkingArea;
            // Uses a 16-pixel margin from the right and bottom of the working area, which excludes
            // the taskbar; a second call while the window is visible only replaces the text and
            // moves it.
            Location = new Point(area.Right - Width - 16, area.Bottom - Height - 16);
            if (!Visible) Show();
        }
    }
}
