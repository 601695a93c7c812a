/*
 * Runs the viewer side. A background thread connects, sends a handshake, then reads frames and
 * cursor packets, while the UI thread only paints. ReceiveLoop applies each frame to
 * ViewerPanel.Canvas under CanvasLock: a keyframe replaces the canvas and a delta frame patches
 * tiles into it. It posts Invalidate calls and status text through BeginInvoke, and OnPaint scales
 * the canvas to fit, then draws the remote cursor and a status bar over it. The volatile alive
 * flag is the shutdown signal both threads share. Closing the window clears it and closes the
 * socket to wake the reader; a read error while it is still set returns the user with a note or a
 * dialog.
 */
using System;
using System.Drawing;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;

namespace LanCast
{
    // 观看端画布：收到的是增量块，这里缓存一张完整画面，渲染时等比缩放到窗口
    internal sealed class ViewerPanel : Panel
    {
        /// <summary>
        /// Canvas and the cursor fields are written on the receive thread and read in OnPaint on
        /// the UI thread, and CanvasLock guards them.
        /// </summary>
        internal Bitmap Canvas;
        internal readonly object CanvasLock = new object();
        internal string Status = "正在连接…";
        internal int Fps;
        internal Cursor RemoteCursor;
        internal Point RemotePos;
        internal bool RemoteVisible;
        internal bool HasCursor;

        internal ViewerPanel()
        {
            // Double-buffered full painting avoids flicker, and ResizeRedraw repaints on every
            // resize so the fitted rectangle is recomputed.
            SetStyle(ControlStyles.UserPaint
                   | ControlStyles.ResizeRedraw
                   | ControlStyles.AllPaintingInWmPaint
                   | ControlStyles.OptimizedDoubleBuffer, true);

            BackColor = Color.Black;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;

            g.Clear(Color.Black);

            double scale = 1.0;
            int ox = 0;
            int oy = 0;
            bool ready = false;

            // Cursor values are copied under the lock so the cursor can be drawn after the lock is
            // released.
            Cursor rc = null;
            Point rp = default(Point);
            bool rv = false;

            lock (CanvasLock)
            {
                if (Canvas != null && Canvas.Width > 0 && Canvas.Height > 0)
                {
                    // Example: canvas 1920x1080 in a 960x600 client gives sx 0.5 and sy 0.556, so
                    // scale is 0.5, the image is 960x540, ox is 0 and oy is 30 (black bands above
                    // and below).
                    double sx = (double)ClientSize.Width / Canvas.Width;
                    double sy = (double)ClientSize.Height / Canvas.Height;

                    scale = Math.Min(sx, sy);

                    // At least one pixel is kept so a very small window still draws something.
                    int dw = Math.Max(1, (int)(Canvas.Width * scale));
                    int dh = Math.Max(1, (int)(Canvas.Height * scale));

                    ox = (ClientSize.Width - dw) / 2;
                    oy = (ClientSize.Height - dh) / 2;

                    g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                    g.DrawImage(Canvas, new Rectangle(ox, oy, dw, dh));

                    ready = true;
                }

                if (HasCursor)
                {
                    rc = RemoteCursor;
                    rp = RemotePos;
                    rv = RemoteVisible;
                }
            }

            // 画面缩放观看时，主机那边鼠标还是以前的原大小，这里把相对位置一起放大缩小过来
            if (ready && rv && rc != null)
            {
                try
                {
                    Size cs = rc.Size;
                    Point hot = rc.HotSpot;
                    int w = Math.Max(1, (int)Math.Round(cs.Width * scale));
                    int h = Math.Max(1, (int)Math.Round(cs.Height * scale));
                    // The hotspot is subtracted so it lands on the reported point; position
                    // (400,300), hotspot (10,10), scale 0.5 and ox 0 give x = 195.
                    int x = ox + (int)Math.Round((rp.X - hot.X) * scale);
                    int y = oy + (int)Math.Round((rp.Y - hot.Y) * scale);

                    // Drawing errors are swallowed so a bad cursor doesn't stop the status bar
                    // from being painted.
                    rc.Draw(g, new Rectangle(x, y, w, h));
                }
                catch
                {
                }
            }

            using (Brush bar = new SolidBrush(Color.FromArgb(200, 0, 0, 0)))
            {
                // The 30-pixel bar is drawn over the bottom of the image, not beside it.
                g.FillRectangle(bar, 0, ClientSize.Height - 30, ClientSize.Width, 30);
            }

            string line = Status + "   ·   " + Fps + " fps" + (HasCursor ? "   ·   鼠标已同步" : "") + "   ·   F11 全屏 / Esc 退出";

            using (Brush tb = new SolidBrush(Color.White))
            {
                g.DrawString(line, Font, tb, 10f, ClientSize.Height - 25);
            }
        }
    }

    // 观看端窗口：后台线程收帧并解码 -> 主线程刷新显示
    internal sealed class ViewerWindow : Form
    {
        private readonly string host;
        private readonly int port;
        private readonly string name;
        private readonly string pin;

        private readonly ViewerPanel panel = new ViewerPanel();
        /// <summary>
        /// alive and sock are read and written on both the UI thread and the receive thread.
        /// </summary>
        private volatile bool alive = true;
        private Thread worker;
        private volatile Socket sock;

        private FormWindowState prevState;
        private FormBorderStyle prevBorder;
        private bool isFull;

        /// <summary>
        /// Counts frames over the whole session; a count above zero makes a later disconnect
        /// silent.
        /// </summary>
        internal int ReceivedFrames;

        internal ViewerWindow(string host, int port, string name, string pin)
        {
            // 直接传进来的地址也过一遍清理，命令行与内部调用都兼容
            this.host = NetUtil.CleanHost(host, ref port);
            this.port = port;
            this.name = name;
            this.pin = pin;

            Text = "LanCast 观看端 · " + this.host;
            StartPosition = FormStartPosition.CenterScreen;
            Size = new Size(1100, 720);
            BackColor = Color.Black;
            KeyPreview = true;

            panel.Dock = DockStyle.Fill;
            Controls.Add(panel);

            Load += OnLoad;
            FormClosing += OnClosing;
            KeyDown += OnKeyDown;
        }

        private void OnLoad(object sender, EventArgs e)
        {
            worker = new Thread(ReceiveLoop);
            worker.IsBackground = true;
            worker.Name = "LanCast-Receive";

            try
            {
                // STA is only attempted; if setting it fails, the thread still starts.
                worker.SetApartmentState(ApartmentState.STA);
            }
            catch
            {
            }

            worker.Start();
        }

        private void OnClosing(object sender, FormClosingEventArgs e)
        {
            // Cleared first, so the socket error caused by closing is treated in ReceiveLoop's
            // catch as a normal shutdown and shows nothing.
            alive = false;

            RestoreMouseCursor();

            // 中断收帧线程
            try
            {
                if (worker != null && worker.IsAlive)
                {
                    worker.Interrupt();
                }

                // Interrupt does not end a blocking socket read; closing the socket does.
                if (sock != null)
                {
                    sock.Close();
                }
            }
            catch
            {
            }

            // Disposal happens under the lock, so it waits for any frame being applied.
            lock (panel.CanvasLock)
            {
                if (panel.Canvas != null)
                {
                    panel.Canvas.Dispose();
                    panel.Canvas = null;
                }
            }
        }

        private bool localHidden;

        /// <summary>
        /// Cursor.Hide and Cursor.Show change a display counter, so the flag makes sure each Hide
        /// gets exactly one Show.
        /// </summary>
        private void RestoreMouseCursor()
        {
            if (!localHidden)
            {
                return;
            }

            localHidden = false;

            try
            {
                Cursor.Show();
            }
            catch
            {
            }
        }

        private void OnKeyDown(object sender, KeyEventArgs e)
        {
            // F11 always toggles full screen; Esc acts only while in full screen.
            if (e.KeyCode == Keys.F11 || (e.KeyCode == Keys.Escape && isFull))
            {
                // Esc 只在全屏时用来退出全屏
                if (e.KeyCode == Keys.F11)
                {
                    ToggleFull();
                    e.Handled = true;

                    return;
                }

                ToggleFull();
                e.Handled = true;
            }
        }

        private void ToggleFull()
        {
            if (!isFull)
            {
                prevState = WindowState;
                prevBorder = FormBorderStyle;

                // Going to Normal first makes the Maximized assignment a real state change made
                // after the border is gone, so the window maximizes borderless even if it was
                // already maximized.
                WindowState = FormWindowState.Normal;
                FormBorderStyle = FormBorderStyle.None;
                WindowState = FormWindowState.Maximized;

                isFull = true;

                // 全屏时藏起本机指针，只看画面里的远端光标
                try
                {
                    Cursor.Hide();
                    localHidden = true;
                }
                catch
                {
                }
            }
            else
            {
                WindowState = FormWindowState.Normal;
                FormBorderStyle = prevBorder;
                // The border is restored before the old state, so a window that was maximized is
                // maximized again with its frame.
                WindowState = prevState;

                isFull = false;

                RestoreMouseCursor();
            }
        }

        private void SetStatus(string text)
        {
            // Once closing has started, no more status updates are posted.
            if (!alive || IsDisposed)
            {
                return;
            }

            try
            {
                // BeginInvoke queues the update without waiting, so the receive thread is never
                // held up by painting; it throws if there is no handle, and that is ignored.
                BeginInvoke(new TextHandler(ApplyStatus), text);
            }
            catch
            {
            }
        }

        private void ApplyStatus(string text)
        {
            panel.Status = text;
            panel.Invalidate();
        }

        private void ReceiveLoop()
        {
            try
            {
                SetStatus("正在连接 " + host + ":" + port + " …");

                IPAddress used;
                string err;

                // Each resolved address gets 6000 ms before the next one is tried.
                sock = NetUtil.Connect(host, port, 6000, out used, out err);

                if (sock == null)
                {
                    throw new Exception(err == null ? "连接失败" : err);
                }

                sock.NoDelay = true;

                NetworkStream net = new NetworkStream(sock, true);

                byte[] hs = Codec.BuildHandshake(name, pin);

                net.Write(hs, 0, hs.Length);
                net.Flush();

                System.IO.BinaryReader reader = new System.IO.BinaryReader(net);
                // Handed to Codec.ReadFrame as the handler for cursor packets.
                CursorHandler onCursor = OnRemoteCursor;

                string peer = NetUtil.Text(used);
                int frames = 0;
                int lastTick = Environment.TickCount;

                while (alive)
                {
                    Codec.Frame f = Codec.ReadFrame(reader, onCursor);

                    Apply(f);

                    ReceivedFrames++;
                    frames++;

                    int now = Environment.TickCount;

                    // Frame rate is recomputed about once a second; 45 frames in 1500 ms show 30
                    // fps.
                    if (now - lastTick >= 1000)
                    {
                        panel.Fps = frames * 1000 / Math.Max(1, now - lastTick);
                        frames = 0;
                        lastTick = now;
                    }

                    string kind = f.Type == 0
                        ? "关键帧"
                        : "增量 " + f.Tiles.Length + " 块";

                    // KB uses integer division, so a 15,000-byte frame shows as 14 KB.
                    SetStatus("已连接 " + peer + " · " + f.Width + "x" + f.Height + " · " + kind + " · " + (f.PayloadBytes / 1024) + " KB/帧");
                }
            }
            catch (Exception ex)
            {
                // If alive is still set, the error was not caused by this window closing, so it
                // counts as a real disconnect.
                if (alive)
                {
                    alive = false;

                    // A session that showed at least one frame returns quietly; a failure before
                    // any frame gets a dialog.
                    LeaveOnDisconnect(ReceivedFrames > 0, ex.Message);
                }
            }
            finally
            {
                try
                {
                    if (sock != null)
                    {
                        sock.Close();
                    }
                }
                catch
                {
                }
            }
        }

        // 从已经看过画面的会话掉线（主机退出、广播停止）时，悄悄退回角色选择，不弹对话框；
        // 连上之前的失败还是得弹一下，提示用户地址或口令不对
        private void LeaveOnDisconnect(bool hadFrames, string reason)
        {
            // Without a handle BeginInvoke would throw, so nothing is posted.
            if (IsDisposed || !IsHandleCreated)
            {
                return;
            }

            try
            {
                BeginInvoke(new VoidHandler(delegate ()
                {
                    if (IsDisposed)
                    {
                        return;
                    }

                    if (hadFrames)
                    {
                        MainForm.PendingNote = "远程主机已停止广播，已返回角色选择";
                    }
                    else
                    {
                        MessageBox.Show(this, "连接失败：" + reason, "LanCast", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        MainForm.PendingNote = "上次连接失败，请检查地址与主机是否已启动广播";
                    }

                    // Close runs OnClosing with alive already cleared, so it does not treat this
                    // as a second disconnect.
                    Close();
                }));
            }
            catch
            {
            }
        }

        private void OnRemoteCursor(CursorWire.CursorPacket p)
        {
            lock (panel.CanvasLock)
            {
                // Runs on the receive thread; the shape code is turned into a Cursor through
                // CursorWire.FromCode.
                panel.RemoteCursor = CursorWire.FromCode(p.Shape);
                panel.RemotePos = new Point(p.X, p.Y);
                panel.RemoteVisible = p.Visible;
                panel.HasCursor = true;
            }

            // Repainting is posted to the UI thread only while the window is live and has a
            // handle.
            if (alive && IsHandleCreated)
            {
                BeginInvoke(new VoidHandler(panel.Invalidate));
            }
        }

        private void Apply(Codec.Frame f)
        {
            try
            {
                lock (panel.CanvasLock)
                {
                    if (f.Type == 0)
                    {
                        // A keyframe carries the whole screen in its first tile; it is decoded
                        // before the old canvas is disposed, so a decode error leaves the old
                        // canvas in place.
                        Bitmap full = Codec.DecodeJpeg(f.Tiles[0].Jpeg);

                        if (panel.Canvas != null)
                        {
                            panel.Canvas.Dispose();
                        }

                        panel.Canvas = full;
                    }
                    else
                    {
                        // A delta frame with no canvas, or with a different size, is dropped until
                        // the next keyframe; a 1280x720 delta over a 1920x1080 canvas is ignored.
                        if (panel.Canvas == null || panel.Canvas.Width != f.Width || panel.Canvas.Height != f.Height)
                        {
                            return;
                        }

                        using (Graphics g = Graphics.FromImage(panel.Canvas))
                        {
                            for (int i = 0; i < f.Tiles.Length; i++)
                            {
                                Codec.TileData t = f.Tiles[i];

                                using (Bitmap bmp = Codec.DecodeJpeg(t.Jpeg))
                                {
                                    // Each tile is drawn into its own rectangle and scaled if its
                                    // decoded size differs.
                                    g.DrawImage(bmp, new Rectangle(t.X, t.Y, t.W, t.H));
                                }
                            }
                        }
                    }
                }

                if (alive && IsHandleCreated)
                {
                    BeginInvoke(new VoidHandler(panel.Invalidate));
                }
            }
            catch (ObjectDisposedException)
            {
            }
            catch (InvalidOperationException)
            {
            }
        }
    }

    /// <summary>
    /// The handler type Codec.ReadFrame takes for cursor packets; the other two delegates wrap
    /// calls posted with BeginInvoke.
    /// </summary>
    internal delegate void CursorHandler(CursorWire.CursorPacket p);
    internal delegate void TextHandler(string text);
    internal delegate void VoidHandler();
}
