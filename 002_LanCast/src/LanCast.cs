using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace LanCast
{
    internal sealed class AddressBox : ListBox
    {
        internal TextHandler Copied;

        internal AddressBox()
        {
            BorderStyle = BorderStyle.FixedSingle;
            IntegralHeight = false;
            HorizontalScrollbar = true;
            Font = new Font("Microsoft YaHei", 9F);
            Click += OnClickRow;
        }

        internal void LoadLocal()
        {
            Items.Clear();
            Codec.LocalAddrs a = Codec.LocalAddresses();
            for (int i = 0; i < a.V4.Count; i++)
                Items.Add(new Item("IPv4   " + a.V4[i], a.V4[i].ToString()));
            for (int i = 0; i < a.V6.Count; i++)
                Items.Add(new Item("IPv6   " + NetUtil.Text(a.V6[i]), NetUtil.Text(a.V6[i])));
            for (int i = 0; i < a.V6Link.Count; i++)
                Items.Add(new Item("IPv6   " + NetUtil.Text(a.V6Link[i]) + "   （链路本地）", NetUtil.Text(a.V6Link[i])));
            if (Items.Count == 0)
                Items.Add(new Item("未检测到可用地址", ""));
        }

        // 优先用事件里的鼠标坐标做命中测试，取不到时再换算屏幕坐标。
        private void OnClickRow(object sender, EventArgs e)
        {
            MouseEventArgs me = e as MouseEventArgs;
            // Click is usually raised with plain EventArgs. The fallback converts the screen
            // cursor position to client coordinates.
            Point p = me != null ? me.Location : PointToClient(Cursor.Position);
            int idx = IndexFromPoint(p);
            if (idx < 0 || idx >= Items.Count)
                return;
            SelectedIndex = idx;
            Item it = Items[idx] as Item;
            // The "no address" placeholder has an empty Value and is never copied.
            if (it == null || it.Value.Length == 0)
                return;
            if (!Copy(it.Value))
                return;
            // Copied is raised only after the clipboard accepted the text.
            if (Copied != null)
                Copied.Invoke(it.Value);
        }

        // 剪贴板偶尔被其它程序短暂占用会失败，重试两次避免"显示已复制但实际上没进去"
        private static bool Copy(string text)
        {
            // Two attempts, with a 40 ms pause after each failure, including the last one.
            for (int i = 0; i < 2; i++)
            {
                try { Clipboard.SetText(text); return true; }
                catch { Thread.Sleep(40); }
            }
            return false;
        }

        private sealed class Item
        {
            internal readonly string Label, Value;
            internal Item(string label, string value) { Label = label; Value = value; }
            public override string ToString() { return Label; }
        }

    }

    internal sealed class Client
    {
        internal TcpClient Tcp;
        internal NetworkStream Stream;
        internal string Name, Ip;
        internal int Version;
        internal Thread Worker;
        /// <summary>
        /// Pending is also the monitor for Wait and Pulse between the producers and SendLoop.
        /// </summary>
        internal readonly Queue<byte[]> Pending = new Queue<byte[]>();
        internal volatile bool Alive = true;
    }

    internal sealed class BroadcastServer
    {
        private readonly List<Client> clients = new List<Client>();
        private readonly object sync = new object();
        private readonly int port, quality, fps, scale;
        private readonly string pin;
        private readonly TextHandler onClients, onStats;
        private readonly bool shareCursor;
        private TcpListener listener;
        private bool dualStack;
        private Thread acceptThread, captureThread, cursorThread;
        private volatile bool running;
        private volatile bool forceKey = true;
        private byte[] lastFull;
        private volatile byte[] lastCursorPacket;
        private long sentTotal;
        private int frameCount;

        internal BroadcastServer(int port, int quality, int fps, int scale, string pin,
            TextHandler onClients, TextHandler onStats)
            : this(port, quality, fps, scale, pin, onClients, onStats, true)
        {
        }

        internal BroadcastServer(int port, int quality, int fps, int scale, string pin,
            TextHandler onClients, TextHandler onStats, bool shareCursor)
        {
            this.port = port;
            this.quality = quality;
            // fps is clamped to 1..60, so 1000 / fps in CaptureLoop is between 16 and 1000 ms and
            // never divides by zero.
            this.fps = Math.Max(1, Math.Min(60, fps));
            this.scale = scale;
            // A null pin becomes empty, and an empty pin accepts any guest.
            this.pin = pin == null ? "" : pin;
            this.onClients = onClients;
            this.onStats = onStats;
            this.shareCursor = shareCursor;
        }

        internal void Start()
        {
            if (running)
                return;
            running = true;
            listener = CreateListener(port);
            acceptThread = new Thread(AcceptLoop);
            acceptThread.IsBackground = true;
            acceptThread.Name = "LanCast-Accept";
            acceptThread.Start();
            captureThread = new Thread(CaptureLoop);
            captureThread.IsBackground = true;
            captureThread.Name = "LanCast-Capture";
            try { captureThread.SetApartmentState(ApartmentState.STA); } catch { }
            captureThread.Start();
            if (shareCursor)
            {
                cursorThread = new Thread(CursorLoop);
                cursorThread.IsBackground = true;
                cursorThread.Name = "LanCast-Cursor";
                cursorThread.Start();
            }
        }

        // 优先 IPv6 双栈监听；服务器没装 IPv6 或被禁用时退回纯 IPv4。
        // IPv6Only=0 后，连上来的 IPv4 会显示成 ::ffff:192.168.x.x。
        private TcpListener CreateListener(int port)
        {
            TcpListener l = null;
            try
            {
                l = new TcpListener(IPAddress.IPv6Any, port);
                // IPv6Only = 0 must be set before Start binds the socket. Otherwise the listener
                // would refuse IPv4.
                l.Server.SetSocketOption(SocketOptionLevel.IPv6, SocketOptionName.IPv6Only, 0);
                l.Start(64);
                dualStack = true;
                return l;
            }
            catch
            {
                dualStack = false;
                // Close the IPv6 socket before binding the IPv4 fallback on the same port.
                try { if (l != null) l.Stop(); } catch { }
            }
            TcpListener v4 = new TcpListener(IPAddress.Any, port);
            v4.Start(64);
            return v4;
        }

        /// <summary>
        /// This is only meaningful after Start has created the listener.
        /// </summary>
        internal bool DualStack { get { return dualStack; } }

        internal void Stop()
        {
            running = false;
            // A later Start on this instance begins with a key frame.
            forceKey = true;
            try { if (listener != null) listener.Stop(); } catch { }
            Client[] snap;
            lock (sync) { snap = clients.ToArray(); }
            for (int i = 0; i < snap.Length; i++)
                CloseClient(snap[i]);
            NotifyClients();
        }

        private void CloseClient(Client c)
        {
            c.Alive = false;
            // Wakes a SendLoop blocked in Monitor.Wait so it sees Alive == false at once.
            try { lock (c.Pending) { Monitor.PulseAll(c.Pending); } } catch { }
            try { if (c.Stream != null) c.Stream.Close(); } catch { }
            try { if (c.Tcp != null) c.Tcp.Close(); } catch { }
        }

        private void AcceptLoop()
        {
            while (running)
            {
                TcpClient tc;
                try { tc = listener.AcceptTcpClient(); }
                catch { break; }
                tc.NoDelay = true;
                NetworkStream ns = null;
                string name = "guest", ip = "?";
                int ver = 1;
                bool ok = false;
                try
                {
                    ns = tc.GetStream();
                    // These timeouts stay on the stream after the handshake and also bound every
                    // later write.
                    ns.ReadTimeout = 8000;
                    ns.WriteTimeout = 8000;
                    byte[] hdr = Codec.ReadExactly(ns, 4);
                    if (BitConverter.ToInt32(hdr, 0) != Codec.HandshakeMagic)
                        throw new Exception("握手失败");
                    // At end of stream this is -1, and the next length read then fails the
                    // handshake.
                    ver = ns.ReadByte();
                    int nl = ns.ReadByte();
                    // The limits of 60 and 30 bytes match the truncation in BuildHandshake.
                    if (nl < 0 || nl > 60)
                        throw new Exception("名称长度异常");
                    name = Encoding.UTF8.GetString(Codec.ReadExactly(ns, nl));
                    int pl = ns.ReadByte();
                    if (pl < 0 || pl > 30)
                        throw new Exception("口令长度异常");
                    string gp = Encoding.UTF8.GetString(Codec.ReadExactly(ns, pl));
                    if (pin.Length > 0 && gp != pin)
                        throw new Exception("口令错误");
                    ip = NetUtil.Text(((IPEndPoint)tc.Client.RemoteEndPoint).Address);
                    ok = true;
                }
                catch { }
                // Also reject if Stop ran while this handshake was in progress.
                if (!ok || !running)
                {
                    try { if (ns != null) ns.Close(); } catch { }
                    try { tc.Close(); } catch { }
                    continue;
                }
                Client c = new Client();
                c.Tcp = tc;
                c.Stream = ns;
                c.Name = name;
                c.Ip = ip;
                c.Version = ver;
                c.Worker = new Thread(SendLoop);
                c.Worker.IsBackground = true;
                c.Worker.Name = "LanCast-Send-" + ip;
                // The client is listed before its worker starts, so EnqueueAll and EnqueueCursor
                // can reach it straight away.
                lock (sync) { clients.Add(c); }
                c.Worker.Start(c);
                lock (c.Pending)
                {
                    if (lastFull != null) c.Pending.Enqueue(lastFull);
                    // v2+ 客户端用来立即知道鼠标指针的当前位置
                    byte[] cp = lastCursorPacket;
                    // Clients reporting a version below ProtocolVersion never receive cursor
                    // packets.
                    if (c.Version >= Codec.ProtocolVersion && cp != null) c.Pending.Enqueue(cp);
                    Monitor.Pulse(c.Pending);
                }
                // Every join forces the next capture to be a key frame. The cached lastFull may be
                // stale or null.
                forceKey = true;
                NotifyClients();
            }
        }

        private void SendLoop(object state)
        {
            Client c = (Client)state;
            try
            {
                while (c.Alive && running)
                {
                    byte[] data;
                    lock (c.Pending)
                    {
                        // The timed wait lets the loop re-check Alive and running even if no Pulse
                        // arrives.
                        while (c.Pending.Count == 0 && c.Alive && running)
                            Monitor.Wait(c.Pending, 250);
                        if (!c.Alive || !running) break;
                        data = c.Pending.Dequeue();
                        // 网络跟不上时丢掉积压的旧增量帧，只保留（若有）关键帧，保证画面始终是最新的
                        if (c.Pending.Count > 12)
                        {
                            c.Pending.Clear();
                            if (lastFull != null) c.Pending.Enqueue(lastFull);
                            // 别把鼠标包也丢了，否则指针位置会停在旧位置
                            byte[] cp = lastCursorPacket;
                            if (c.Version >= Codec.ProtocolVersion && cp != null) c.Pending.Enqueue(cp);
                        }
                    }
                    // The write happens outside the queue lock, so producers never wait on a slow
                    // socket. The 8 s WriteTimeout makes a stalled viewer throw, which lands in
                    // the finally block and removes it.
                    c.Stream.Write(data, 0, data.Length);
                    Interlocked.Add(ref sentTotal, data.Length);
                }
            }
            catch { }
            finally
            {
                // Both this block and CloseClient may close the same stream. A second close is
                // caught and ignored.
                c.Alive = false;
                lock (sync) { clients.Remove(c); }
                try { if (c.Stream != null) c.Stream.Close(); } catch { }
                try { if (c.Tcp != null) c.Tcp.Close(); } catch { }
                NotifyClients();
            }
        }

        private void CaptureLoop()
        {
            uint[] prev = null;
            int prevW = 0, prevH = 0;
            int interval = 1000 / fps;
            int lastKey = Environment.TickCount;
            int lastRefresh = Environment.TickCount;
            int fpsCount = 0;
            int lastStat = Environment.TickCount;
            Grabber grabber = null;
            try
            {
                while (running)
                {
                    int t0 = Environment.TickCount;
                    bool empty;
                    lock (sync) { empty = (clients.Count == 0); }
                    if (empty)
                    {
                        // Dropping the grabber and prev while no one is watching makes the next
                        // capture a key frame, because prev == null counts as sizeChanged.
                        if (grabber != null) { grabber.Dispose(); grabber = null; prev = null; }
                        Thread.Sleep(150);
                        // Resetting these timers keeps an idle period from counting toward the 5 s
                        // empty-frame timer or the stats window.
                        lastKey = Environment.TickCount;
                        lastStat = Environment.TickCount;
                        fpsCount = 0;
                        continue;
                    }
                    try
                    {
                        if (grabber == null) grabber = new Grabber(scale);
                        grabber.Grab();
                        int w = grabber.Width, h = grabber.Height;
                        int cols, rows;
                        uint[] cur = grabber.HashTiles(out cols, out rows);
                        bool sizeChanged = (prev == null || prev.Length != cur.Length || w != prevW || h != prevH);
                        bool full = forceKey || sizeChanged;
                        int changedCount = 0;
                        if (!full)
                        {
                            for (int i = 0; i < cur.Length; i++)
                                if (cur[i] != prev[i]) changedCount++;
                            // Switch to a full frame when at least 35% of tiles changed. Integer
                            // math keeps this exact: with 510 tiles, 179 changed tiles gives 17900
                            // ≥ 17850 and sends a key frame, while 178 changed tiles sends tiles
                            // only.
                            if (changedCount * 100 >= cur.Length * 35)
                                full = true;
                            else if (changedCount > 0 && Environment.TickCount - lastRefresh > 10000)
                                full = true;
                        }
                        byte[] frame = null;
                        if (full)
                        {
                            byte[] jpg = grabber.EncodeFull(quality);
                            // 同时缓存关键帧（用于新客户端首帧 + 队列溢出回退）
                            frame = Codec.BuildFrame(0, w, h, Codec.MakeTile(0, 0, (short)w, (short)h, jpg));
                            lastFull = frame;
                            forceKey = false;
                            lastRefresh = Environment.TickCount;
                        }
                        else if (changedCount > 0)
                        {
                            List<Codec.TileData> ts = new List<Codec.TileData>();
                            for (int r = 0; r < rows; r++)
                            {
                                for (int c = 0; c < cols; c++)
                                {
                                    int i = r * cols + c;
                                    if (cur[i] == prev[i]) continue;
                                    // Edge tiles are clipped to the picture. For example, w = 1000
                                    // gives a last column at x = 960 with wpx = 40. The short
                                    // casts rely on sizes up to 16384, the limit the reader
                                    // enforces.
                                    int x = c * 64, y = r * 64;
                                    int wpx = Math.Min(64, w - x);
                                    int hpx = Math.Min(64, h - y);
                                    byte[] jpg = grabber.EncodeRect(x, y, wpx, hpx, quality);
                                    ts.Add(Codec.MakeTile((short)x, (short)y, (short)wpx, (short)hpx, jpg));
                                }
                            }
                            frame = Codec.BuildFrame(1, w, h, ts.ToArray());
                        }
                        prev = cur; prevW = w; prevH = h;
                        // If nothing has been sent for 5 s, send a frame with no tiles. It carries
                        // only width and height.
                        if (frame == null && Environment.TickCount - lastKey > 5000)
                            frame = Codec.BuildFrame(1, w, h);   // 空帧 = 只携带尺寸，保持连通
                        if (frame != null)
                        {
                            lastKey = Environment.TickCount;
                            Interlocked.Increment(ref frameCount);
                            fpsCount++;
                            EnqueueAll(frame);
                        }
                        if (onStats != null && Environment.TickCount - lastStat >= 1000)
                        {
                            // span is at least 1, so the division can't be by zero. For example,
                            // 27 frames over 1012 ms gives 27 * 1000 / 1012 = 26 fps.
                            int span = Math.Max(1, Environment.TickCount - lastStat);
                            int cfps = fpsCount * 1000 / span;
                            fpsCount = 0;
                            lastStat = Environment.TickCount;
                            long total = Interlocked.Read(ref sentTotal);
                            int n;
                            lock (sync) { n = clients.Count; }
                            onStats.Invoke("在线 " + n + " 台 · " + cfps + " fps · 已广播 " + frameCount + " 帧 · 累计 "
                                + (total / 1024) + " KB · 最近一帧 " + (frame == null ? 0 : frame.Length / 1024) + " KB"
                                + (shareCursor ? " · 鼠标 30Hz" : ""));
                        }
                    }
                    catch (Exception ex)
                    {
                        if (onStats != null) onStats.Invoke("抓屏/编码错误: " + ex.Message);
                        // After a capture or encode error, the grabber is rebuilt on the next
                        // pass, and prev = null forces a key frame.
                        if (grabber != null) { try { grabber.Dispose(); } catch { } grabber = null; }
                        prev = null;
                        Thread.Sleep(300);
                    }
                    int elapsed = Environment.TickCount - t0;
                    // The sleep subtracts the work time, so one loop takes about interval ms. If
                    // work ran longer, the next pass starts at once.
                    int wait = interval - elapsed;
                    if (wait > 0) Thread.Sleep(wait);
                }
            }
            finally
            {
                if (grabber != null) grabber.Dispose();
            }
        }

        // 独立鼠标采样线程：约 30 Hz，位置变化时发包，另外每 30 次采样强制发一包
        private void CursorLoop()
        {
            CursorWire.CursorPacket? prev = null;
            int heartbeatCount = 0;
            // With the 33 ms sleep plus sampling time, 30 samples is a little over 1 s.
            const int heartbeatFrames = 30; // 约 1 s @ 30 Hz
            int sleepMs = 33;
            while (running)
            {
                CursorWire.CursorPacket? cur;
                try { cur = CursorWire.Sample(scale); }
                catch { Thread.Sleep(100); continue; }
                heartbeatCount++;
                // 1 s 强制心跳：不管位置变不变，都发一包
                if (!prev.HasValue || !CursorWire.Same(cur.Value, prev.Value)
                    || heartbeatCount % heartbeatFrames == 0)
                {
                    byte[] pkt = CursorWire.Build(cur.Value);
                    // 缓存最新位置，让新连入的客户端立即收到
                    lastCursorPacket = pkt;
                    EnqueueCursor(pkt);
                    prev = cur;
                }
                Thread.Sleep(sleepMs);
            }
        }

        private void EnqueueCursor(byte[] data)
        {
            Client[] snap;
            lock (sync) { snap = clients.ToArray(); }
            for (int i = 0; i < snap.Length; i++)
            {
                Client cl = snap[i];
                // Older-version clients are skipped, matching the rule in AcceptLoop.
                if (!cl.Alive || cl.Version < Codec.ProtocolVersion) continue;
                try
                {
                    lock (cl.Pending)
                    {
                        cl.Pending.Enqueue(data);
                        Monitor.Pulse(cl.Pending);
                    }
                }
                catch { }
            }
        }

        private void EnqueueAll(byte[] data)
        {
            Client[] snap;
            lock (sync) { snap = clients.ToArray(); }
            for (int i = 0; i < snap.Length; i++)
            {
                Client c = snap[i];
                if (!c.Alive) continue;
                try
                {
                    lock (c.Pending)
                    {
                        c.Pending.Enqueue(data);
                        Monitor.Pulse(c.Pending);
                    }
                }
                catch { }
            }
        }

        private void NotifyClients()
        {
            if (onClients == null) return;
            StringBuilder sb = new StringBuilder();
            Client[] snap;
            lock (sync) { snap = clients.ToArray(); }
            for (int i = 0; i < snap.Length; i++)
            {
                if (sb.Length > 0) sb.Append('\n');
                sb.Append(snap[i].Name).Append("   ").Append(snap[i].Ip);
            }
            onClients.Invoke(sb.ToString());
        }
    }

    internal static class Codec
    {
        internal const int DefaultPort = 5959;
        internal const int TileSize = 64;
        internal const int HandshakeMagic = 826494277;
        internal const int FrameMagic = 1178815813;
        internal const byte ProtocolVersion = 2;

        private static ImageCodecInfo jpegCodec;

        internal sealed class LocalAddrs
        {
            internal readonly List<IPAddress> V4 = new List<IPAddress>();
            internal readonly List<IPAddress> V6 = new List<IPAddress>();
            internal readonly List<IPAddress> V6Link = new List<IPAddress>();
        }

        internal static LocalAddrs LocalAddresses()
        {
            LocalAddrs r = new LocalAddrs();
            try
            {
                foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (ni.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                    if (ni.OperationalStatus != OperationalStatus.Up) continue;
                    UnicastIPAddressInformationCollection uc;
                    try { uc = ni.GetIPProperties().UnicastAddresses; }
                    catch { continue; }
                    foreach (UnicastIPAddressInformation u in uc)
                    {
                        IPAddress a = u.Address;
                        // Has removes duplicates, so an address reported by more than one
                        // interface is listed once.
                        if (IPAddress.IsLoopback(a)) continue;
                        if (a.AddressFamily == AddressFamily.InterNetwork)
                        {
                            if (!Has(r.V4, a)) r.V4.Add(a);
                        }
                        else if (a.AddressFamily == AddressFamily.InterNetworkV6)
                        {
                            if (a.IsIPv6LinkLocal) { if (!Has(r.V6Link, a)) r.V6Link.Add(a); }
                            else if (!Has(r.V6, a)) r.V6.Add(a);
                        }
                    }
                }
            }
            catch { }
            // The DNS fallback runs only when no interface gave an IPv4 address, and it adds only
            // IPv4.
            if (r.V4.Count == 0)
            {
                try
                {
                    IPAddress[] hs = Dns.GetHostAddresses(Dns.GetHostName());
                    for (int i = 0; i < hs.Length; i++)
                        if (hs[i].AddressFamily == AddressFamily.InterNetwork && !Has(r.V4, hs[i]))
                            r.V4.Add(hs[i]);
                }
                catch { }
            }
            return r;
        }

        private static bool Has(List<IPAddress> list, IPAddress a)
        {
            for (int i = 0; i < list.Count; i++)
                if (list[i].Equals(a)) return true;
            return false;
        }

        internal static string LocalIpv4()
        {
            LocalAddrs a = LocalAddresses();
            if (a.V4.Count == 0) return "未检测到";
            // At most two addresses are shown. With three, the result is two addresses followed by
            // "   …".
            return Join(a.V4, 2);
        }

        internal static string LocalIpv6()
        {
            LocalAddrs a = LocalAddresses();
            if (a.V6.Count > 0) return Join(a.V6, 2);
            if (a.V6Link.Count > 0) return Join(a.V6Link, 1) + "  （链路本地，需带 %接口号）";
            return "未检测到（仅 IPv4 可用）";
        }

        internal static string LocalDetail()
        {
            LocalAddrs a = LocalAddresses();
            StringBuilder sb = new StringBuilder();
            sb.Append("IPv4：");
            if (a.V4.Count == 0) sb.Append("未检测到");
            for (int i = 0; i < a.V4.Count; i++) sb.Append("\n    ").Append(a.V4[i]);
            sb.Append("\nIPv6：");
            if (a.V6.Count + a.V6Link.Count == 0) sb.Append("未检测到");
            for (int i = 0; i < a.V6.Count; i++) sb.Append("\n    ").Append(a.V6[i]);
            for (int i = 0; i < a.V6Link.Count; i++) sb.Append("\n    ").Append(a.V6Link[i]).Append("  （链路本地）");
            return sb.ToString();
        }

        private static string Join(List<IPAddress> list, int max)
        {
            StringBuilder sb = new StringBuilder();
            int n = Math.Min(max, list.Count);
            for (int i = 0; i < n; i++)
            {
                if (i > 0) sb.Append("   ");
                sb.Append(NetUtil.Text(list[i]));
            }
            if (list.Count > n) sb.Append("   …");
            return sb.ToString();
        }

        private static ImageCodecInfo JpegCodec()
        {
            // The encoder is cached after the first successful lookup. If none is found, the
            // search repeats on each call.
            if (jpegCodec == null)
            {
                ImageCodecInfo[] all = ImageCodecInfo.GetImageEncoders();
                for (int i = 0; i < all.Length; i++)
                {
                    if (all[i].FormatID == ImageFormat.Jpeg.Guid) { jpegCodec = all[i]; break; }
                }
            }
            return jpegCodec;
        }

        internal static byte[] EncodeJpeg(Bitmap src, long quality)
        {
            ImageCodecInfo c = JpegCodec();
            if (c == null) throw new Exception("系统缺少 JPEG 编码器 (GDI+)");
            using (EncoderParameters ep = new EncoderParameters(1))
            {
                ep.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, quality);
                using (MemoryStream ms = new MemoryStream())
                {
                    src.Save(ms, c, ep);
                    return ms.ToArray();
                }
            }
        }

        internal static Bitmap DecodeJpeg(byte[] data)
        {
            using (MemoryStream ms = new MemoryStream(data))
            using (Image img = Image.FromStream(ms))
                return new Bitmap(img);
        }

        internal static byte[] BuildHandshake(string name, string pin)
        {
            byte[] nb = Encoding.UTF8.GetBytes(name == null ? "" : name);
            byte[] pb = Encoding.UTF8.GetBytes(pin == null ? "" : pin);
            // Cutting at a byte count can split a multi-byte UTF-8 character.
            if (nb.Length > 60) { byte[] t = new byte[60]; Array.Copy(nb, t, 60); nb = t; }
            if (pb.Length > 30) { byte[] t = new byte[30]; Array.Copy(pb, t, 30); pb = t; }
            using (MemoryStream ms = new MemoryStream())
            {
                BinaryWriter w = new BinaryWriter(ms);
                w.Write(HandshakeMagic);
                w.Write(Codec.ProtocolVersion); // 客户端协议版本，主机据此决定是否发送光标包
                w.Write((byte)nb.Length);
                w.Write(nb);
                w.Write((byte)pb.Length);
                w.Write(pb);
                w.Flush();
                return ms.ToArray();
            }
        }

        internal struct TileData
        {
            internal short X, Y, W, H;
            internal byte[] Jpeg;
        }

        internal static TileData MakeTile(short x, short y, short w, short h, byte[] jpeg)
        {
            TileData t = new TileData();
            t.X = x; t.Y = y; t.W = w; t.H = h; t.Jpeg = jpeg;
            return t;
        }

        /// <summary>
        /// Little-endian layout: magic int32, type byte, width int32, height int32, tile count
        /// int16. Then for each tile: X, Y, W, H as int16, JPEG length int32, and the JPEG bytes.
        /// Type 0 is a whole-screen frame and type 1 carries changed tiles only.
        /// </summary>
        internal static byte[] BuildFrame(byte type, int width, int height, params TileData[] tiles)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                BinaryWriter w = new BinaryWriter(ms);
                w.Write(FrameMagic);
                w.Write(type);
                w.Write(width);
                w.Write(height);
                // The count is written as a short, but ReadFrameBody accepts at most 4096 tiles.
                w.Write((short)tiles.Length);
                for (int i = 0; i < tiles.Length; i++)
                {
                    TileData t = tiles[i];
                    w.Write(t.X); w.Write(t.Y); w.Write(t.W); w.Write(t.H);
                    w.Write(t.Jpeg.Length);
                    w.Write(t.Jpeg);
                }
                w.Flush();
                return ms.ToArray();
            }
        }

        internal struct Frame
        {
            internal byte Type;
            internal int Width, Height;
            internal TileData[] Tiles;
            // 本包 payload 总字节数，由 ReadFrame 累加算出
            internal int PayloadBytes;
        }

        internal static Frame ReadFrame(BinaryReader br)
        {
            return ReadFrame(br, null);
        }

        // 读取：先看 4 字节确定类型（视频帧 or 鼠标指针包）。
        // 鼠标包交给 onCursor 后继续读下一包；视频包 magic 已消耗，交给 ReadFrameBody
        internal static Frame ReadFrame(BinaryReader br, CursorHandler onCursor)
        {
            while (true)
            {
                int magic = br.ReadInt32();
                if (magic == FrameMagic) return ReadFrameBody(br);
                if (magic == 1381319501)
                {
                    CursorWire.CursorPacket cp = CursorWire.Read(br);
                    if (onCursor != null) onCursor(cp);
                    continue; // 鼠标包被处理完（或忽略），继续读下一包
                }
                // Any other leading value means the stream does not speak this protocol.
                throw new Exception("未知数据包，端口可能被其它程序占用");
            }
        }

        // 视频帧 body：magic 已消耗，从 type 字节开始
        private static Frame ReadFrameBody(BinaryReader br)
        {
            Frame f = new Frame();
            f.Type = br.ReadByte();
            f.Width = br.ReadInt32();
            f.Height = br.ReadInt32();
            // The reader accepts sizes from 16 to 16384 on each side.
            if (f.Width < 16 || f.Width > 16384 || f.Height < 16 || f.Height > 16384)
                throw new Exception("画面尺寸异常");
            int n = br.ReadInt16();
            if (n < 0 || n > 4096) throw new Exception("帧数据异常");
            f.Tiles = new TileData[n];
            f.PayloadBytes = 0;
            for (int i = 0; i < n; i++)
            {
                TileData t = new TileData();
                t.X = br.ReadInt16(); t.Y = br.ReadInt16(); t.W = br.ReadInt16(); t.H = br.ReadInt16();
                int len = br.ReadInt32();
                // Each tile is capped at 32 MiB, so a bad length can't force a huge allocation.
                if (len < 0 || len > 32 * 1024 * 1024) throw new Exception("帧长度异常");
                byte[] b = br.ReadBytes(len);
                // ReadBytes returns fewer bytes when the stream ends.
                if (b.Length != len) throw new Exception("连接中断");
                t.Jpeg = b;
                f.Tiles[i] = t;
                f.PayloadBytes += len;
            }
            return f;
        }

        internal static byte[] ReadExactly(Stream s, int len)
        {
            byte[] buf = new byte[len];
            int off = 0;
            while (off < len)
            {
                int n = s.Read(buf, off, len - off);
                // Read returns 0 only when the connection has closed.
                if (n <= 0) throw new Exception("连接中断");
                off += n;
            }
            return buf;
        }
    }
}
