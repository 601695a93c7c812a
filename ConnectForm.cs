/*
 * Shows the viewer's connection dialog and keeps the last host, port and display name between runs
 * in a small key=value file under the roaming application-data folder. ConnectForm fills its boxes
 * from ViewerSettings.Load when it is built. Clicking the button or pressing Enter normalises the
 * host text through NetUtil.CleanHost, which may also take a port out of it. The values are then
 * saved through ViewerSettings.Save, copied into the public fields, and the form closes with
 * DialogResult.OK. The pin is never written to the file.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace LanCast
{
    // 上次成功（或曾尝试）过的地址和端口，写到 %APPDATA%\LanCast\viewer.ini，
    // 下次启动直接带出来，不用每次重新输
    static class ViewerSettings
    {
        /// <summary>
        /// Returns null instead of throwing when the folder can't be found, and both Load and Save
        /// treat a null path as "no settings file" and do nothing.
        /// </summary>
        private static string FilePath()
        {
            try
            {
                string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

                if (string.IsNullOrEmpty(appData))
                {
                    return null;
                }

                return System.IO.Path.Combine(System.IO.Path.Combine(appData, "LanCast"), "viewer.ini");
            }
            catch
            {
                return null;
            }
        }

        internal static void Load(out string host, out int port, out string name)
        {
            // Defaults are set first so every out value is filled even when the file is missing or
            // unreadable; an exception partway through keeps whatever keys were already read.
            host = "";
            port = Codec.DefaultPort;
            name = Environment.UserName;

            try
            {
                string path = FilePath();

                if (path == null || !System.IO.File.Exists(path))
                {
                    return;
                }

                string[] lines = System.IO.File.ReadAllLines(path);

                for (int i = 0; i < lines.Length; i++)
                {
                    int eq = lines[i].IndexOf('=');

                    // eq of -1 means the line has no '=', and eq of 0 means the key is empty; both
                    // kinds of line are skipped.
                    if (eq <= 0)
                    {
                        continue;
                    }

                    // Keys are compared in lowercase, so "Host=" and "HOST=" both match; when a
                    // key appears twice, the later line wins.
                    string key = lines[i].Substring(0, eq).Trim().ToLowerInvariant();
                    string val = lines[i].Substring(eq + 1).Trim();

                    if (key == "host")
                    {
                        host = val;
                    }
                    else if (key == "port")
                    {
                        int p;

                        // Only 1..65535 is taken, so "port=0" or "port=70000" keeps the default,
                        // which also stays inside the spinner range that ConnectForm sets.
                        if (int.TryParse(val, out p) && p > 0 && p < 65536)
                        {
                            port = p;
                        }
                    }
                    else if (key == "name" && val.Length > 0)
                    {
                        name = val;
                    }
                }
            }
            catch
            {
            }
        }

        internal static void Save(string host, int port, string name)
        {
            try
            {
                string path = FilePath();

                if (path == null)
                {
                    return;
                }

                string dir = System.IO.Path.GetDirectoryName(path);

                if (!string.IsNullOrEmpty(dir) && !System.IO.Directory.Exists(dir))
                {
                    System.IO.Directory.CreateDirectory(dir);
                }

                System.Text.StringBuilder sb = new System.Text.StringBuilder();

                // Clean strips line breaks and cuts host to 64 and name to 60 characters, so each
                // value stays on one CRLF-terminated line that Load can split back.
                sb.Append("host=").Append(Clean(host, 64)).Append("\r\n");
                sb.Append("port=").Append(port).Append("\r\n");
                sb.Append("name=").Append(Clean(name, 60)).Append("\r\n");

                // Rewrites the whole file each time, as UTF-8 with no byte-order mark.
                System.IO.File.WriteAllText(path, sb.ToString(), new System.Text.UTF8Encoding(false));
            }
            catch
            {
                // 写不进配置目录就算了，不影响连接
            }
        }

        // 去掉换行并限制长度，免得一行值把配置写乱
        private static string Clean(string s, int max)
        {
            if (string.IsNullOrEmpty(s))
            {
                return "";
            }

            // Example: "  pc1\r\n" becomes "pc1" before the length check.
            s = s.Replace("\r", "").Replace("\n", "").Trim();

            if (s.Length <= max)
            {
                return s;
            }

            return s.Substring(0, max);
        }
    }

    // 观看端入口：填写要连接的主机、名字、端口和口令
    internal sealed class ConnectForm : Form
    {
        private readonly Label lblHost = new Label();
        private readonly TextBox txtHost = new TextBox();
        private readonly Label lblName = new Label();
        private readonly TextBox txtName = new TextBox();
        private readonly Label lblPort = new Label();
        private readonly NumericUpDown nudPort = new NumericUpDown();
        private readonly Label lblPin = new Label();
        private readonly TextBox txtPin = new TextBox();
        private readonly Button btnConnect = new Button();
        private readonly Label lblTip = new Label();

        /// <summary>
        /// Filled only by OnConnect, so these fields are meaningful only after the dialog returns
        /// DialogResult.OK.
        /// </summary>
        internal string Host = "";
        internal int Port = Codec.DefaultPort;
        internal string DisplayName = "";
        internal string Pin = "";

        internal ConnectForm()
        {
            string host;
            int port;
            string name;

            ViewerSettings.Load(out host, out port, out name);

            Text = "LanCast · 连接主机";
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(380, 246);
            BackColor = Color.White;

            lblHost.Text = "主机地址";
            lblHost.SetBounds(20, 20, 80, 22);
            txtHost.SetBounds(100, 16, 250, 24);
            txtHost.Text = host;

            lblName.Text = "我的名字";
            lblName.SetBounds(20, 54, 80, 22);
            txtName.SetBounds(100, 50, 250, 24);
            txtName.Text = name;

            lblPort.Text = "端口";
            lblPort.SetBounds(20, 88, 80, 22);
            nudPort.SetBounds(100, 84, 100, 24);
            // Minimum and Maximum are set before Value because NumericUpDown starts with a 0..100
            // range and throws for a Value outside it, so a saved port such as 5959 would fail.
            nudPort.Minimum = 1; nudPort.Maximum = 65535; nudPort.Value = port;

            lblPin.Text = "访问口令";
            lblPin.SetBounds(20, 122, 80, 22);
            txtPin.SetBounds(100, 118, 250, 24);
            txtPin.PasswordChar = '*';
            txtPin.MaxLength = 30;

            btnConnect.Text = "连接并观看";
            btnConnect.SetBounds(100, 156, 150, 32);
            btnConnect.Font = new Font("Microsoft YaHei", 10f);
            btnConnect.Click += OnConnect;

            lblTip.Text = "支持 IPv4 / IPv6，IPv6 带端口写成 [地址]:端口\nF11 全屏（隐藏本机鼠标）/ Esc 退出 · 上次地址会记住";
            lblTip.SetBounds(20, 194, 348, 42);
            lblTip.ForeColor = Color.FromArgb(110, 110, 110);

            Controls.AddRange(new Control[] { lblHost, txtHost, lblName, txtName, lblPort, nudPort, lblPin, txtPin, btnConnect, lblTip });
            // Enter in any text box runs OnConnect as if the button were clicked.
            AcceptButton = btnConnect;
        }

        private void OnConnect(object sender, EventArgs e)
        {
            int port = (int)nudPort.Value;

            // 主机框里也允许写 fe80::1%12:5959 或 [fe80::1]:5959，方便一次粘进来
            string host = NetUtil.CleanHost(txtHost.Text, ref port);

            if (host.Length == 0)
            {
                MessageBox.Show("请填写主机地址（IPv4、IPv6 或计算机名）");

                return;
            }

            // A port taken from the text is already within 1..65535, so writing it back fits the
            // spinner and shows the port actually used.
            if (port != (int)nudPort.Value)
            {
                nudPort.Value = port;
            }

            string name = txtName.Text.Trim();

            if (name.Length == 0)
            {
                name = Environment.UserName;
            }

            // Saved before any connection is tried, so an address that later fails is still
            // remembered.
            ViewerSettings.Save(host, port, name);

            Host = host;
            Port = port;
            DisplayName = name;
            Pin = txtPin.Text;

            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
