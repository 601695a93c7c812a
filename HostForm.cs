/*
 * Host settings window. It collects the port, JPEG quality, frame rate, scale, an optional PIN and
 * the cursor option, and on Start builds a BroadcastServer from them; the same button then stops
 * it. The server field is the single running flag: non-null means broadcasting, and UpdateClients,
 * UpdateStats and the Start button all branch on it. The server reports viewers and statistics
 * through two string callbacks, which are moved onto the UI thread before they touch controls when
 * called from another thread. The address list copies an address on click and shows a short
 * confirmation that a 4-second timer resets.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace LanCast
{
    // ----------------------------------------------------------
    //  主机（广播端）界面
    // ----------------------------------------------------------
    internal sealed class HostForm : Form
    {
        /// <summary>
        /// When true, the server starts as soon as the window is first shown, using the default
        /// control values and the given port.
        /// </summary>
        private readonly bool autoStart;
        private BroadcastServer server;

        private readonly Label lblIps = new Label();
        private readonly Label lblCopy = new Label();
        private readonly AddressBox lstAddrs = new AddressBox();
        private readonly Label lblPort = new Label();
        private readonly NumericUpDown nudPort = new NumericUpDown();
        private readonly Label lblQuality = new Label();
        private readonly NumericUpDown nudQuality = new NumericUpDown();
        private readonly Label lblFps = new Label();
        private readonly NumericUpDown nudFps = new NumericUpDown();
        private readonly Label lblScale = new Label();
        private readonly ComboBox cmbScale = new ComboBox();
        private readonly Label lblPin = new Label();
        private readonly TextBox txtPin = new TextBox();
        private readonly CheckBox chkCursor = new CheckBox();
        private readonly Button btnStart = new Button();
        private readonly Label lblStatus = new Label();
        private readonly Label lblList = new Label();
        private readonly ListBox lstClients = new ListBox();
        private readonly Label lblHint = new Label();
        private readonly System.Windows.Forms.Timer copyTimer = new System.Windows.Forms.Timer();

        internal HostForm(int port, bool autoStart)
        {
            this.autoStart = autoStart;
            Text = "LanCast · 广播主机";
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            ClientSize = new Size(560, 474);
            BackColor = Color.White;

            lblIps.Text = "本机地址（单击一行即复制）";
            lblIps.SetBounds(14, 8, 280, 20);
            lblIps.Font = new Font("Microsoft YaHei", 9F);
            lblCopy.Text = "单击地址即可复制";
            lblCopy.SetBounds(300, 8, 244, 20);
            lblCopy.TextAlign = ContentAlignment.TopRight;
            lblCopy.ForeColor = Color.FromArgb(120, 120, 120);
            lstAddrs.SetBounds(14, 30, 530, 76);
            lstAddrs.LoadLocal();
            lstAddrs.Copied = OnAddressCopied;

            lblPort.Text = "端口";
            lblPort.SetBounds(14, 118, 40, 22);
            nudPort.SetBounds(54, 114, 80, 24);
            nudPort.Minimum = 1;
            nudPort.Maximum = 65535;
            // A port outside 1..65535 makes NumericUpDown throw here, so callers must pass a valid
            // port.
            nudPort.Value = port;

            lblQuality.Text = "画质";
            lblQuality.SetBounds(146, 118, 40, 22);
            nudQuality.SetBounds(186, 114, 60, 24);
            nudQuality.Minimum = 30;
            nudQuality.Maximum = 95;
            nudQuality.Value = 65;

            lblFps.Text = "帧率";
            lblFps.SetBounds(258, 118, 40, 22);
            nudFps.SetBounds(298, 114, 55, 24);
            nudFps.Minimum = 1;
            nudFps.Maximum = 60;
            nudFps.Value = 15;

            lblScale.Text = "缩放";
            lblScale.SetBounds(364, 118, 40, 22);
            cmbScale.SetBounds(404, 114, 70, 24);
            cmbScale.DropDownStyle = ComboBoxStyle.DropDownList;
            cmbScale.Items.AddRange(new object[] { "100%", "75%", "50%" });
            cmbScale.SelectedIndex = 0;

            lblPin.Text = "访问口令（可留空）";
            lblPin.SetBounds(14, 156, 130, 22);
            txtPin.SetBounds(146, 152, 150, 24);
            txtPin.PasswordChar = '*';
            // The PIN is passed to BroadcastServer exactly as typed, possibly empty.
            txtPin.MaxLength = 30;
            chkCursor.Text = "共享鼠标指针";
            chkCursor.SetBounds(446, 154, 110, 22);
            chkCursor.Checked = true;

            btnStart.Text = "启动广播";
            btnStart.SetBounds(320, 150, 120, 30);
            btnStart.Font = new Font("Microsoft YaHei", 10F);
            btnStart.Click += OnStart;

            lblStatus.Text = "未启动";
            lblStatus.SetBounds(14, 190, 530, 22);
            lblStatus.ForeColor = Color.FromArgb(60, 110, 60);

            lblList.Text = "已连接的观看端";
            lblList.SetBounds(14, 218, 530, 20);
            lstClients.SetBounds(14, 240, 530, 150);
            lstClients.BorderStyle = BorderStyle.FixedSingle;

            lblHint.Text = "首次运行请在防火墙放行所选 TCP 端口（IPv4 与 IPv6 同时可用）。"
                + "\n观看端用同一个 exe 输入上面的地址即可；IPv6 带端口时写成 [地址]:端口。"
                + "\n建议用 100% 缩放：缩放本身要多花一次全屏处理，反而更慢。"
                + "\n鼠标指针单独同步（30 Hz，不占画面带宽）；停止广播后观看端会自动退出。";
            lblHint.SetBounds(14, 388, 530, 74);
            lblHint.ForeColor = Color.FromArgb(110, 110, 110);

            // One timer serves every copy notice, and the label reverts 4 seconds after the most
            // recent click.
            copyTimer.Interval = 4000;
            copyTimer.Tick += OnCopyTimeout;

            Controls.AddRange(new Control[]
            {
                lblIps, lblCopy, lstAddrs, lblPort, nudPort, lblQuality, nudQuality, lblFps, nudFps,
                lblScale, cmbScale, lblPin, txtPin, chkCursor, btnStart,
                lblStatus, lblList, lstClients, lblHint,
            });
            FormClosing += OnClosing;
            Shown += OnShown;
        }

        private void OnShown(object sender, EventArgs e)
        {
            // Starting from Shown rather than the constructor means a start failure is reported on
            // a window that is already visible.
            if (autoStart) StartServer();
        }

        private void OnAddressCopied(string address)
        {
            // Addresses longer than 22 characters are cut to 20 plus an ellipsis, so a
            // 39-character IPv6 address shows only its first 20 characters.
            string tip = address.Length > 22 ? address.Substring(0, 20) + "…" : address;
            lblCopy.Text = "已复制 " + tip;
            lblCopy.ForeColor = Color.FromArgb(30, 120, 60);
            // Stop then Start restarts the countdown, so each of several quick clicks gets the
            // full 4 seconds.
            copyTimer.Stop();
            copyTimer.Start();
        }

        private void OnCopyTimeout(object sender, EventArgs e)
        {
            copyTimer.Stop();
            // Keeps the handler from writing to controls once the form has been disposed.
            if (IsDisposed) return;
            lblCopy.Text = "单击地址即可复制";
            lblCopy.ForeColor = Color.FromArgb(120, 120, 120);
        }

        private void OnStart(object sender, EventArgs e)
        {
            if (server == null) StartServer();
            else StopServer();
        }

        private void StartServer()
        {
            try
            {
                int scale = 100;
                // The scale comes from the item text. 75% and 50% are recognised by prefix;
                // anything else, including no selection, means 100.
                string s = cmbScale.SelectedItem == null ? "100%" : cmbScale.SelectedItem.ToString();
                if (s.StartsWith("75")) scale = 75;
                else if (s.StartsWith("50")) scale = 50;
                // The server's constructor and Start both run inside the try, so a failure in
                // either lands in the catch below. UpdateClients and UpdateStats are handed over
                // as the callbacks.
                server = new BroadcastServer((int)nudPort.Value, (int)nudQuality.Value,
                    (int)nudFps.Value, scale, txtPin.Text, UpdateClients, UpdateStats,
                    chkCursor.Checked);
                server.Start();
                btnStart.Text = "停止广播";
                lblStatus.ForeColor = Color.FromArgb(60, 110, 60);
                // DualStack, as reported by the server, decides whether the status line mentions
                // IPv6.
                lblStatus.Text = "广播中 · TCP " + nudPort.Value
                    + (server.DualStack ? " · IPv4 + IPv6" : " · 仅 IPv4") + " · 等待观看端连接";
                // Settings are locked while the server runs because it was built from their
                // values. StopServer unlocks them.
                nudPort.Enabled = nudQuality.Enabled = nudFps.Enabled = false;
                cmbScale.Enabled = txtPin.Enabled = chkCursor.Enabled = false;
            }
            catch (Exception ex)
            {
                // Clearing server makes the button try to start again instead of stopping a server
                // that never ran. The red status stays until a later start or StopServer resets it.
                server = null;
                lblStatus.ForeColor = Color.Red;
                lblStatus.Text = "启动失败（端口被占用？）：" + ex.Message;
            }
        }

        private void StopServer()
        {
            // Accepts a null server, so it can reset the UI from any state.
            if (server != null)
            {
                server.Stop();
                server = null;
            }
            btnStart.Text = "启动广播";
            lblStatus.ForeColor = Color.FromArgb(60, 110, 60);
            lblStatus.Text = "已停止";
            nudPort.Enabled = nudQuality.Enabled = nudFps.Enabled = true;
            cmbScale.Enabled = txtPin.Enabled = chkCursor.Enabled = true;
            // With server now null, late UpdateClients calls cannot refill the cleared list.
            lstClients.Items.Clear();
        }

        private void UpdateClients(string text)
        {
            if (InvokeRequired)
            {
                // BeginInvoke queues the call without blocking the calling thread, and the method
                // then runs again on the UI thread.
                BeginInvoke((TextHandler)UpdateClients, text);
                return;
            }
            // A callback queued before Stop can still arrive. The server check keeps it from
            // refilling the list or overwriting the stopped status.
            if (server == null) return;
            lstClients.Items.Clear();
            // One viewer per line. Empty or null text gives zero entries, and the status then
            // reads 0 online.
            string[] lines = string.IsNullOrEmpty(text) ? new string[0] : text.Split('\n');
            for (int i = 0; i < lines.Length; i++) lstClients.Items.Add(lines[i]);
            lblStatus.Text = "广播中 · 在线 " + lines.Length + " 台";
        }

        private void UpdateStats(string text)
        {
            if (InvokeRequired)
            {
                BeginInvoke((TextHandler)UpdateStats, text);
                return;
            }
            // Stats overwrite the whole status line, including the online count written by
            // UpdateClients.
            if (server != null) lblStatus.Text = "广播中 · " + text;
        }

        private void OnClosing(object sender, FormClosingEventArgs e)
        {
            // Stops broadcasting when the window closes. The field is not cleared, because the
            // form is going away.
            if (server != null) server.Stop();
        }
    }
}
