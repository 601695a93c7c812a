/*
 * Streams the screen to LAN viewers over TCP as tiled JPEG frames. Start opens a listener and runs
 * an accept thread, a capture thread and, if enabled, a cursor thread. Each viewer that passes the
 * handshake gets a Client with its own queue and send thread. The capture loop compares tile
 * hashes and builds either a full keyframe or a diff of changed tiles, then puts the same packet
 * into every queue. The clients list is guarded by sync, and each queue by its own lock, which
 * doubles as the Monitor its send thread waits on.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace LanCast {
    /// <summary>
    /// Per-viewer state. Pending is both the outgoing packet queue and the monitor SendLoop waits
    /// on. Alive is cleared either by CloseClient or by the send thread's own exit.
    /// </summary>
    internal sealed class Client {
        internal TcpClient Tcp;
        internal NetworkStream Stream;
        internal string Name;
        internal string Ip;
        internal int Version;
        internal readonly Queue<byte[]> Pending = new Queue<byte[]>();
        internal volatile bool Alive = true;
        internal Thread Worker;
    }

    internal sealed class BroadcastServer {
        private readonly int port, quality, fps, scale;
        private readonly string pin;
        private readonly TextHandler onClients, onStats;
        private readonly bool shareCursor;
        /// <summary>
        /// Starts true so the first frame sent is a keyframe. It is set again whenever a viewer
        /// joins or falls behind, and on Stop.
        /// </summary>
        private volatile bool forceKey = true;
        private TcpListener listener;
        private bool dualStack;
        private Thread acceptThread, captureThread, cursorThread;
        private volatile bool running;
        private readonly List<Client> clients = new List<Client>();
        private readonly object sync = new object();
        /// <summary>
        /// The most recent keyframe packet. It is replayed to viewers that join or fall behind, so
        /// they get a whole canvas without waiting for the next keyframe.
        /// </summary>
        private byte[] lastFull;
        /// <summary>
        /// The latest cursor packet. It is volatile because the cursor thread writes it while the
        /// accept and send threads read it.
        /// </summary>
        private volatile byte[] lastCursorPacket;
        /// <summary>
        /// Bytes written to all viewers. It is added to with Interlocked from every send thread and
        /// read by the capture thread for stats.
        /// </summary>
        private long sentTotal;
        private int frameCount;

        /// <summary>
        /// Shares the cursor unless the longer overload is used.
        /// </summary>
        internal BroadcastServer(int port, int quality, int fps, int scale, string pin, TextHandler onClients, TextHandler onStats)
            : this(port, quality, fps, scale, pin, onClients, onStats, true) { }

        internal BroadcastServer(int port, int quality, int fps, int scale, string pin, TextHandler onClients, TextHandler onStats, bool shareCursor) {
            // fps is clamped to 1..60, so 0 becomes 1 and 120 becomes 60, and CaptureLoop's 1000 /
            // fps interval lies between 16 and 1000 ms. A null pin becomes empty, which turns off
            // the PIN check in AcceptLoop.
            this.port = port; this.quality = quality; this.fps = Math.Max(1, Math.Min(60, fps)); this.scale = scale;
            this.pin = pin ?? ""; this.onClients = onClients; this.onStats = onStats;
            this.shareCursor = shareCursor;
        }

        internal void Start() {
            if (this.running) return;
            // Threads of an earlier run end first, so they do not run on beside the new ones.
            if (this.captureThread != null) this.captureThread.Join();
            if (this.cursorThread != null) this.cursorThread.Join();
            // running is set only once the listener exists, so a busy port leaves Start retryable.
            this.listener = CreateListener(this.port);
            this.running = true;
            this.acceptThread = new Thread(this.AcceptLoop);
            this.acceptThread.IsBackground = true; this.acceptThread.Name = "LanCast-Accept";
            this.acceptThread.Start();
            this.captureThread = new Thread(this.CaptureLoop);
            this.captureThread.IsBackground = true; this.captureThread.Name = "LanCast-Capture";
            // If switching the apartment state fails, the error is ignored and capture starts
            // anyway.
            try { this.captureThread.SetApartmentState(ApartmentState.STA); } catch { }
            this.captureThread.Start();
            if (this.shareCursor) {
                this.cursorThread = new Thread(this.CursorLoop);
                this.cursorThread.IsBackground = true; this.cursorThread.Name = "LanCast-Cursor";
                this.cursorThread.Start();
            }
        }

        /// One listener for both families: [::] with V6Only=0 takes IPv4 too (arrives as
        /// ::ffff:a.b.c.d, which IPAddress.Equals matches). Fall back to classic IPv4-only.
        private TcpListener CreateListener(int port) {
            TcpListener l = null;
            try {
                l = new TcpListener(IPAddress.IPv6Any, port);
                l.Server.SetSocketOption(SocketOptionLevel.IPv6, SocketOptionName.IPv6Only, 0);
                // Allows up to 64 connections to wait to be accepted.
                l.Start(64);
                this.dualStack = true;
                return l;
            } catch {
                this.dualStack = false;
                // The failed IPv6 listener is stopped so it does not hold the port for the IPv4
                // attempt. If that attempt fails too, the exception leaves Start before running is
                // set.
                try { if (l != null) l.Stop(); } catch { }
            }
            TcpListener v4 = new TcpListener(IPAddress.Any, port);
            v4.Start(64);
            return v4;
        }

        /// <summary>
        /// Reports which kind of listener the last Start made: true only for the [::] socket that
        /// also takes IPv4.
        /// </summary>
        internal bool DualStack { get { return this.dualStack; } }

        internal void Stop() {
            // Clearing running ends each loop at its next check. Stopping the listener unblocks
            // AcceptTcpClient. Stop joins no thread; the next Start joins the capture and cursor
            // threads.
            this.running = false;
            this.forceKey = true;
            try { if (this.listener != null) this.listener.Stop(); } catch { }
            Client[] snap;
            // The list is copied under sync because each send thread removes its client from the
            // list as it exits.
            lock (this.sync) snap = this.clients.ToArray();
            for (int i = 0; i < snap.Length; i++) this.CloseClient(snap[i]);
            this.NotifyClients();
        }

        private void CloseClient(Client c) {
            c.Alive = false;
            // PulseAll wakes a send thread blocked on the queue, so it sees Alive false without
            // waiting out its 250 ms timeout.
            try { lock (c.Pending) System.Threading.Monitor.PulseAll(c.Pending); } catch { }
            try { if (c.Stream != null) c.Stream.Close(); } catch { }
            try { if (c.Tcp != null) c.Tcp.Close(); } catch { }
        }

        private void AcceptLoop() {
            while (this.running) {
                TcpClient tcp;
                // Once Stop closes the listener, AcceptTcpClient throws, and that ends the loop.
                try { tcp = this.listener.AcceptTcpClient(); } catch { break; }
                tcp.NoDelay = true;
                NetworkStream ns = null;
                string name = "guest", ip = "?"; int ver = 1; bool ok = false;
                try {
                    ns = tcp.GetStream();
                    // The 8-second timeouts bound a handshake on a silent connection. The write
                    // timeout stays on the stream SendLoop uses, so a viewer that takes longer
                    // than that to absorb a write ends its send thread.
                    ns.ReadTimeout = 8000; ns.WriteTimeout = 8000;
                    // Handshake as read here: an int32 magic read with BitConverter, a version
                    // byte, a length byte and UTF-8 name, then a length byte and UTF-8 PIN. This
                    // matches Codec.BuildHandshake.
                    int magic = BitConverter.ToInt32(Codec.ReadExactly(ns, 4), 0);
                    if (magic != Codec.HandshakeMagic) throw new Exception("握手失败");
                    // The version only decides cursor packets: a viewer below
                    // Codec.ProtocolVersion gets frame packets only.
                    ver = ns.ReadByte();
                    int nl = ns.ReadByte();
                    // A negative length is ReadByte's end-of-stream result. The upper limits equal
                    // the truncation in Codec.BuildHandshake.
                    if (nl < 0 || nl > 60) throw new Exception("名称长度异常");
                    name = Encoding.UTF8.GetString(Codec.ReadExactly(ns, nl));
                    int pl = ns.ReadByte();
                    if (pl < 0 || pl > 30) throw new Exception("口令长度异常");
                    string given = Encoding.UTF8.GetString(Codec.ReadExactly(ns, pl));
                    // When the server PIN is empty, whatever PIN the viewer sends is accepted.
                    if (this.pin.Length > 0 && given != this.pin) throw new Exception("口令错误");
                    ip = NetUtil.Text(((IPEndPoint)tcp.Client.RemoteEndPoint).Address);
                    ok = true;
                } catch { }
                // Any handshake failure, or Stop arriving during the handshake, closes the socket
                // and goes back to waiting for the next connection.
                if (!ok || !this.running) {
                    try { if (ns != null) ns.Close(); } catch { }
                    try { tcp.Close(); } catch { }
                    continue;
                }
                Client c = new Client();
                c.Tcp = tcp; c.Stream = ns; c.Name = name; c.Ip = ip; c.Version = ver;
                c.Worker = new Thread(this.SendLoop);
                c.Worker.IsBackground = true; c.Worker.Name = "LanCast-Send-" + ip;
                // Once the client is in the list, the capture loop sees a viewer and starts
                // grabbing.
                lock (this.sync) this.clients.Add(c);
                c.Worker.Start(c);
                lock (c.Pending) {
                    // The stored keyframe and, for new enough viewers, the cursor packet are
                    // queued so the viewer can draw a whole picture at once. The Pulse wakes the
                    // worker if it is already waiting.
                    if (this.lastFull != null) c.Pending.Enqueue(this.lastFull);
                    byte[] cp = this.lastCursorPacket;
                    if (c.Version >= Codec.ProtocolVersion && cp != null) c.Pending.Enqueue(cp);
                    System.Threading.Monitor.Pulse(c.Pending);
                }
                // Every client needs its own fresh keyframe, otherwise it may decode the
                // tiles we are about to send as P-diffs against a canvas it never received,
                // which shows up as ghosting / echoed UI until the next keyframe interval.
                this.forceKey = true;
                this.NotifyClients();
            }
        }

        /// <summary>
        /// Sends one viewer's queued packets in order. It waits in 250 ms slices so Stop is noticed
        /// even without a pulse. Any write failure falls into finally, which removes the client,
        /// closes its socket and updates the viewer list, so a dead viewer leaves on its own.
        /// </summary>
        private void SendLoop(object state) {
            Client c = (Client)state;
            try {
                while (c.Alive && this.running) {
                    byte[] data;
                    lock (c.Pending) {
                        while (c.Pending.Count == 0 && c.Alive && this.running)
                            System.Threading.Monitor.Wait(c.Pending, 250);
                        if (!c.Alive || !this.running) break;
                        data = c.Pending.Dequeue();
                        // More than 12 packets waiting means the viewer is falling behind.
                        // Dropping diffs alone would break later diffs, so the backlog is replaced
                        // with the self-contained latest keyframe and cursor packet. That keyframe
                        // may be older than the dropped diffs, so a fresh one is asked for.
                        if (c.Pending.Count > 12) {
                            c.Pending.Clear();
                            this.forceKey = true;
                            if (this.lastFull != null) c.Pending.Enqueue(this.lastFull);
                            byte[] cp = this.lastCursorPacket;
                            if (c.Version >= Codec.ProtocolVersion && cp != null) c.Pending.Enqueue(cp);
                        }
                    }
                    // The write happens outside the queue lock, so producers can keep queuing
                    // while this viewer's socket is slow.
                    c.Stream.Write(data, 0, data.Length);
                    // Interlocked is used because several send threads add to the total at once.
                    Interlocked.Add(ref this.sentTotal, data.Length);
                }
            } catch {
            } finally {
                c.Alive = false;
                lock (this.sync) this.clients.Remove(c);
                try { if (c.Stream != null) c.Stream.Close(); } catch { }
                try { if (c.Tcp != null) c.Tcp.Close(); } catch { }
                this.NotifyClients();
            }
        }

        /// <summary>
        /// Each pass checks for viewers, grabs the screen, hashes its tiles and compares them with
        /// the previous pass. It then builds a keyframe, a diff or, after 5 s of quiet, an empty
        /// diff, queues it for all viewers and sleeps the rest of the frame interval.
        /// </summary>
        private void CaptureLoop() {
            uint[] prev = null;
            int prevW = 0, prevH = 0;
            int frameInterval = 1000 / this.fps;
            int lastSend = Environment.TickCount, lastKey = Environment.TickCount;
            int fpsCounter = 0, fpsTick = Environment.TickCount;
            Grabber grabber = null;
            try {
                while (this.running) {
                    int t0 = Environment.TickCount;
                    bool active;
                    lock (this.sync) active = this.clients.Count > 0;
                    if (!active) {
                        // With no viewers the grabber is released. Clearing prev makes the first
                        // frame after viewers return a keyframe. Resetting lastSend and the fps
                        // counters keeps idle time out of the heartbeat and the fps figure.
                        if (grabber != null) { grabber.Dispose(); grabber = null; prev = null; }
                        Thread.Sleep(150);
                        lastSend = Environment.TickCount; fpsTick = Environment.TickCount; fpsCounter = 0;
                        continue;
                    }
                    try {
                        // The grabber is created on first use, and again after an error or an idle
                        // period disposed it.
                        if (grabber == null) grabber = new Grabber(this.scale);
                        grabber.Grab();
                        int w = grabber.Width, h = grabber.Height;
                        int cols, rows;
                        uint[] hashes = grabber.HashTiles(out cols, out rows);
                        // A diff only makes sense against a canvas of the same size and tile grid,
                        // so a missing or mismatched hash set forces a keyframe.
                        bool needKey = prev == null || prev.Length != hashes.Length || w != prevW || h != prevH;
                        if (this.forceKey) needKey = true;

                        int dirtyCount = 0;
                        if (!needKey) {
                            for (int i = 0; i < hashes.Length; i++) if (hashes[i] != prev[i]) dirtyCount++;
                            // Example: with 500 tiles, 175 changed gives 17500 >= 17500, so one
                            // full frame is sent; 174 changed gives a diff. A full frame is also
                            // sent when something changed more than 10 s after the last keyframe.
                            if (dirtyCount * 100 >= hashes.Length * 35) needKey = true;
                            else if (dirtyCount > 0 && Environment.TickCount - lastKey > 10000) needKey = true;
                        }

                        byte[] packet = null;
                        if (needKey) {
                            byte[] jpg = grabber.EncodeFull(this.quality);
                            // Type 0 is a keyframe: one tile at the origin covering the whole w x
                            // h image.
                            packet = Codec.BuildFrame(0, w, h,
                                Codec.MakeTile(0, 0, (short)w, (short)h, jpg));
                            // Stored so AcceptLoop and SendLoop can replay it.
                            this.lastFull = packet;
                            this.forceKey = false;
                            lastKey = Environment.TickCount;
                        } else if (dirtyCount > 0) {
                            List<Codec.TileData> diff = new List<Codec.TileData>();
                            for (int row = 0; row < rows; row++)
                                for (int col = 0; col < cols; col++) {
                                    int idx = row * cols + col;
                                    if (hashes[idx] != prev[idx]) {
                                        // Tiles on the right and bottom edges are clipped. For
                                        // example, at width 1000 column 15 starts at x 960 and is
                                        // 40 pixels wide.
                                        int x = col * Codec.TileSize, y = row * Codec.TileSize;
                                        int tw = Math.Min(Codec.TileSize, w - x), th = Math.Min(Codec.TileSize, h - y);
                                        byte[] jpg = grabber.EncodeRect(x, y, tw, th, this.quality);
                                        diff.Add(Codec.MakeTile((short)x, (short)y, (short)tw, (short)th, jpg));
                                    }
                                }
                            // Type 1 carries only the changed tiles, which the viewer paints over
                            // the canvas it already has.
                            packet = Codec.BuildFrame(1, w, h, diff.ToArray());
                        }
                        // The hashes are kept after a keyframe too, so the next pass diffs against
                        // what was just sent.
                        prev = hashes; prevW = w; prevH = h;

                        // After more than 5 s without a packet, an empty type-1 frame is sent so
                        // viewers keep receiving data while the screen is still.
                        if (packet == null && Environment.TickCount - lastSend > 5000) {
                            packet = Codec.BuildFrame(1, w, h);
                        }
                        if (packet != null) {
                            lastSend = Environment.TickCount;
                            Interlocked.Increment(ref this.frameCount);
                            fpsCounter++;
                            this.EnqueueAll(packet);
                        }

                        if (this.onStats != null && Environment.TickCount - fpsTick >= 1000) {
                            // Counts only passes that sent a packet. For example, 45 packets over
                            // 1500 ms gives 45 * 1000 / 1500 = 30. Math.Max guards against a zero
                            // divisor.
                            int fps = fpsCounter * 1000 / Math.Max(1, Environment.TickCount - fpsTick);
                            fpsCounter = 0; fpsTick = Environment.TickCount;
                            long total = Interlocked.Read(ref this.sentTotal);
                            int n; lock (this.sync) n = this.clients.Count;
                            // The last-frame size shows 0 when this pass sent nothing.
                            this.onStats("在线 " + n + " 台 · " + fps + " fps · 已广播 " + this.frameCount
                                + " 帧 · 累计 " + (total / 1024) + " KB · 最近一帧 "
                                + (packet == null ? 0 : packet.Length / 1024) + " KB"
                                + (this.shareCursor ? " · 鼠标 30Hz" : ""));
                        }
                    } catch (Exception ex) {
                        // After a capture or encode error, the grabber is rebuilt and prev is
                        // cleared, so the next success is a keyframe. The 300 ms pause spaces out
                        // repeated failures.
                        if (this.onStats != null) this.onStats("抓屏/编码错误: " + ex.Message);
                        if (grabber != null) { try { grabber.Dispose(); } catch { } grabber = null; }
                        prev = null;
                        Thread.Sleep(300);
                    }
                    // Only the remainder of the interval is slept. At 20 fps the interval is 50
                    // ms, so a 35 ms pass sleeps 15 ms, and a pass longer than 50 ms starts the
                    // next one at once.
                    int sleep = frameInterval - (Environment.TickCount - t0);
                    if (sleep > 0) Thread.Sleep(sleep);
                }
            } finally {
                if (grabber != null) grabber.Dispose();
            }
        }

        /// <summary>
        /// Polls the cursor every 1000 / RefreshHz ms and sends a packet when it changes. Every
        /// RefreshHz-th poll is sent even if unchanged, so viewers are brought back in step about
        /// once a second.
        /// </summary>
        private void CursorLoop() {
            CursorWire.CursorPacket last = new CursorWire.CursorPacket();
            bool have = false;
            int ticks = 0;
            int pollMs = 1000 / CursorWire.RefreshHz;
            while (this.running) {
                CursorWire.CursorPacket cur;
                // A failed sample is retried after 100 ms and does not count as a tick.
                try { cur = CursorWire.Sample(this.scale); } catch { Thread.Sleep(100); continue; }
                ticks++;
                if (!have || !CursorWire.Same(cur, last) || ticks % CursorWire.RefreshHz == 0) {
                    byte[] data = CursorWire.Build(cur);
                    // Kept so viewers that join later or fall behind receive the current cursor at
                    // once.
                    this.lastCursorPacket = data;
                    this.EnqueueCursor(data);
                    last = cur; have = true;
                }
                Thread.Sleep(pollMs);
            }
        }

        /// <summary>
        /// Same as EnqueueAll, except viewers that announced a version below ProtocolVersion are
        /// skipped, so they receive frame packets only.
        /// </summary>
        private void EnqueueCursor(byte[] data) {
            Client[] snap;
            lock (this.sync) snap = this.clients.ToArray();
            for (int i = 0; i < snap.Length; i++) {
                Client c = snap[i];
                if (!c.Alive) continue;
                if (c.Version < Codec.ProtocolVersion) continue;
                try { lock (c.Pending) { c.Pending.Enqueue(data); System.Threading.Monitor.Pulse(c.Pending); } } catch { }
            }
        }

        /// <summary>
        /// The same array instance goes into every live viewer's queue. The snapshot lets sync be
        /// released before each queue is locked and pulsed.
        /// </summary>
        private void EnqueueAll(byte[] data) {
            Client[] snap;
            lock (this.sync) snap = this.clients.ToArray();
            for (int i = 0; i < snap.Length; i++) {
                Client c = snap[i];
                if (!c.Alive) continue;
                try { lock (c.Pending) { c.Pending.Enqueue(data); System.Threading.Monitor.Pulse(c.Pending); } } catch { }
            }
        }

        /// <summary>
        /// Builds one "name   ip" line per viewer, separated by newlines; with no viewers the
        /// callback gets an empty string. It is called from the accept, send and stopping threads,
        /// and runs the callback outside the sync lock.
        /// </summary>
        private void NotifyClients() {
            if (this.onClients == null) return;
            StringBuilder sb = new StringBuilder();
            lock (this.sync) {
                Client[] snap = this.clients.ToArray();
                for (int i = 0; i < snap.Length; i++) {
                    if (sb.Length > 0) sb.Append('\n');
                    sb.Append(snap[i].Name).Append("   ").Append(snap[i].Ip);
                }
            }
            this.onClients(sb.ToString());
        }
    }
}
