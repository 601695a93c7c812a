using System;
using System.Windows.Forms;

namespace LanCast
{
    static class Program
    {
        /// <summary>
        /// Windows Forms needs the UI thread in a single-threaded apartment.
        /// </summary>
        [STAThread]

        static int Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // 命令行便捷参数：LanCast.exe --host [端口]  /  LanCast.exe --viewer [主机] [端口]
            if (args.Length > 0)
            {
                string cmd = args[0].ToLowerInvariant();

                try
                {
                    if (cmd == "--host")
                    {
                        int port = args.Length > 1 ? int.Parse(args[1]) : Codec.DefaultPort;
                        Application.Run(new HostForm(port, true));

                        return 0;
                    }

                    if (cmd == "--viewer")
                    {
                        string host = args.Length > 1 ? args[1] : "127.0.0.1";
                        int port = args.Length > 2 ? int.Parse(args[2]) : Codec.DefaultPort;
                        Application.Run(new ViewerWindow(host, port, "命令行", ""));

                        return 0;
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message, "LanCast", MessageBoxButtons.OK, MessageBoxIcon.Warning);

                    return 2;
                }
            }

            Application.Run(new MainForm());

            return 0;
        }
    }
}
