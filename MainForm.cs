/*
 * Start window where the user picks the host or viewer role and can copy this machine's addresses.
 * Choosing a role hides this window and opens one child: a HostForm, or a ViewerWindow built from
 * a ConnectForm dialog. The childOpen flag blocks a second child, and when the child's FormClosed
 * fires it is disposed and this window returns. A session that ends in failure can leave a message
 * in the static PendingNote, which this window shows once as a warning-coloured tip; a 6-second
 * timer then restores the default text.
 */
using System;
using System.Drawing;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;

namespace LanCast
{
    // =====================================================================
    //  LanCast —— 局域网单向屏幕广播（仅主机 → 观看端）
    //  首页：选择本机作为主机（共享屏幕）还是观看端，并可单击复制本机地址。
    // =====================================================================
    internal sealed class MainForm : Form
    {
        private const string DefaultTip = "把同一个 exe 复制到每台电脑，双击即用；观看端无需安装。"
            + "\n单向广播 · 鼠标指针同步 · 无远程控制 · 无声音 · 纯局域网";

        /// <summary>
        /// True from ShowChild until the child closes. OnHost and OnView ignore clicks in the
        /// meantime.
        /// </summary>
        private bool childOpen;
        /// <summary>
        /// Static, so another window can leave a message without holding a reference to this form.
        /// ShowRoleWindow reads it and clears it.
        /// </summary>
        internal static string PendingNote;   // 会话中途失败时交还给首页显示

        private readonly Button btnHost = new Button();
        private readonly Button btnView = new Button();
        private readonly Label lblIps = new Label();
        private readonly AddressBox lstAddrs = new AddressBox();
        private readonly Label lblTitle = new Label();
        private readonly Label lblTip = new Label();
        private readonly System.Windows.Forms.Timer noteTimer = new System.Windows.Forms.Timer();

        internal MainForm()
        {
            Text = "LanCast 局域网单向屏幕广播";
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            ClientSize = new Size(430, 328);
            BackColor = Color.White;

            lblTitle.Text = "选择本机的角色";
            lblTitle.Font = new Font("Microsoft YaHei", 13F, FontStyle.Regular);
            lblTitle.SetBounds(20, 16, 390, 28);

            btnHost.Text = "①  共享我的屏幕（主机）";
            btnHost.Font = new Font("Microsoft YaHei", 11F);
            btnHost.SetBounds(20, 58, 390, 52);
            btnHost.Click += OnHost;

            btnView.Text = "②  输入主机 IP 观看（观看端）";
            btnView.Font = new Font("Microsoft YaHei", 11F);
            btnView.SetBounds(20, 122, 390, 52);
            btnView.Click += OnView;

            lblIps.Text = "本机地址（单击一行即复制）";
            lblIps.SetBounds(20, 182, 390, 18);
            lblIps.Font = new Font("Microsoft YaHei", 9F);
            lstAddrs.SetBounds(20, 202, 390, 58);
            lstAddrs.LoadLocal();
            lstAddrs.Copied = OnAddressCopied;
            lblTip.Text = DefaultTip;
            lblTip.SetBounds(20, 268, 390, 44);
            lblTip.ForeColor = Color.FromArgb(110, 110, 110);
            noteTimer.Interval = 6000;
            noteTimer.Tick += OnNoteTimeout;

            Controls.AddRange(new Control[] { lblTitle, btnHost, btnView, lblIps, lstAddrs, lblTip });
        }

        private void OnHost(object sender, EventArgs e)
        {
            if (childOpen) return;
            // A host opened from here never starts on its own; the user presses Start in HostForm.
            ShowChild(new HostForm(Codec.DefaultPort, false));
        }

        private void OnView(object sender, EventArgs e)
        {
            if (childOpen) return;
            // Hidden before the modal dialog opens. On cancel, ShowRoleWindow brings it back; on
            // OK, the dialog's values open the viewer.
            Hide();
            using (ConnectForm cf = new ConnectForm())
            {
                if (cf.ShowDialog() != DialogResult.OK)
                {
                    ShowRoleWindow();
                    return;
                }
                // The viewer is built inside the using block, so cf's values are read before the
                // dialog is disposed.
                ShowChild(new ViewerWindow(cf.Host, cf.Port, cf.DisplayName, cf.Pin));
            }
        }

        private void ShowChild(Form child)
        {
            childOpen = true;
            Hide();
            // Subscribed before Show, so closing the child at any point brings this window back.
            child.FormClosed += OnChildClosed;
            child.Show();
            child.Activate();
        }

        private void OnChildClosed(object sender, FormClosedEventArgs e)
        {
            Form child = (Form)sender;
            // The handler detaches itself and disposes the child, then the role window returns
            // with any pending note.
            child.FormClosed -= OnChildClosed;
            try { child.Dispose(); } catch { }
            childOpen = false;
            ShowRoleWindow();
        }

        private void ShowRoleWindow()
        {
            // Does nothing once this form is disposed.
            if (IsDisposed) return;
            childOpen = false;
            string note = PendingNote;
            PendingNote = null;
            // Shown only once, because PendingNote was already cleared above.
            if (note != null) ShowTip(note, Color.FromArgb(160, 70, 40));
            Show();
            WindowState = FormWindowState.Normal;
            BringToFront();
            Activate();
        }

        private void OnAddressCopied(string address)
        {
            // Addresses longer than 20 characters show the first 18 plus an ellipsis.
            string tip = address.Length > 20 ? address.Substring(0, 18) + "…" : address;
            ShowTip("已复制：" + tip + "\n粘贴发给对方即可，观看端填这个地址",
                Color.FromArgb(30, 120, 60));
        }

        private void ShowTip(string text, Color color)
        {
            lblTip.Text = text;
            lblTip.ForeColor = color;
            // Restarting the timer gives each new tip its full 6 seconds before OnNoteTimeout
            // restores the default text.
            noteTimer.Stop();
            noteTimer.Start();
        }

        private void OnNoteTimeout(object sender, EventArgs e)
        {
            noteTimer.Stop();
            if (IsDisposed) return;
            lblTip.Text = DefaultTip;
            lblTip.ForeColor = Color.FromArgb(110, 110, 110);
        }
    }
}
