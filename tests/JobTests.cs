/*
 * Exercises each user-facing job end to end on the real desktop: BroadcastServer captures the
 * screen and streams frames, viewers are bare TcpClients reading through Codec.ReadFrame, and the
 * forms run by pumping the message loop. Screen changes come from a borderless colored window at
 * the top-left corner, so the server has changed tiles to send as a diff frame. The later tests
 * check the viewer window, pointer drawing, saved connect settings and the address list of the
 * role window.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace LanCast.Tests
{
    // One test a job, through the classes as Program, MainForm and HostForm join them.
    public class JobTests
    {
        private static Form ShowPatch(Color color)
        {
            // A borderless window placed at (0,0) so that recoloring it changes a known region of
            // the captured screen.
            Form f = new Form();
            f.StartPosition = FormStartPosition.Manual;
            f.FormBorderStyle = FormBorderStyle.None;
            f.Bounds = new Rectangle(0, 0, 200, 200);
            f.BackColor = color;
            f.Show();
            // The condition is always false, so this waits the full 300 ms and lets the window
            // paint before any capture.
            Wire.Pump(delegate { return false; }, 300);
            return f;
        }

        // Changes a small part of the screen, so the next capture has changed tiles.
        private static void Recolor(Form patch, Color color)
        {
            patch.BackColor = color;
            patch.Refresh();
            Wire.Pump(delegate { return false; }, 200);
        }

        // Reads frames until a diff frame that carries tiles.
        private static Codec.Frame ReadDiff(BinaryReader r, CursorHandler onCursor)
        {
            // Keyframes and tileless diff frames are skipped; after six frames without tiles the
            // test fails. onCursor receives any cursor packets read along the way.
            for (int i = 0; i < 6; i++)
            {
                Codec.Frame f = Codec.ReadFrame(r, onCursor);
                if (f.Type == 1 && f.Tiles.Length > 0) return f;
            }
            throw new Exception("no diff frame");
        }

        [Fact]
        public void BroadcastSendsKeyFrameThenChangedTiles()
        {
            int port = Wire.FreePort();
            // The same argument list is used by most tests here; the empty fifth argument means no
            // PIN is asked for, as the PIN test shows by passing "1234" instead.
            BroadcastServer server = new BroadcastServer(port, 65, 15, 100, "", null, null);
            using (Form patch = ShowPatch(Color.Red))
            {
                server.Start();
                try
                {
                    using (TcpClient c = Wire.Join(port, Codec.BuildHandshake("测试", "")))
                    {
                        BinaryReader r = new BinaryReader(c.GetStream());
                        Codec.Frame key = Codec.ReadFrame(r);
                        // The first frame after the handshake is a keyframe (type 0) holding one
                        // tile that covers the whole virtual screen.
                        Assert.Equal(0, key.Type);
                        Assert.Single(key.Tiles);
                        using (Bitmap b = Codec.DecodeJpeg(key.Tiles[0].Jpeg))
                            Assert.Equal(SystemInformation.VirtualScreen.Size, b.Size);

                        Recolor(patch, Color.Blue);
                        Codec.Frame diff = ReadDiff(r, null);
                        Assert.Equal(key.Width, diff.Width);
                        // Diff tiles are cut to at most TileSize on each side, while the frame
                        // keeps the keyframe's width.
                        Assert.True(diff.Tiles[0].W <= Codec.TileSize && diff.Tiles[0].H <= Codec.TileSize);

                        // A viewer that stops reading falls behind (noise makes the changed tiles
                        // large enough to fill the socket) and its backlog is dropped. When it
                        // reads again, a keyframe of the screen as it is now comes before any
                        // tileless keep-alive frame.
                        using (Bitmap noise = new Bitmap(640, 640))
                        {
                            // Random pixels compress badly as JPEG, so the changed tiles are
                            // large; the fixed seed makes every run send the same data.
                            Random rnd = new Random(1);
                            for (int y = 0; y < noise.Height; y++)
                                for (int x = 0; x < noise.Width; x++) noise.SetPixel(x, y, Color.FromArgb(rnd.Next(256), rnd.Next(256), rnd.Next(256)));
                            patch.Size = noise.Size;
                            patch.BackgroundImage = noise;
                            // Fifty mirror flips with 80 ms pumps give about four seconds of fresh
                            // changes while the test reads nothing.
                            for (int i = 0; i < 50; i++)
                            {
                                noise.RotateFlip(RotateFlipType.RotateNoneFlipX);
                                patch.Refresh();
                                Wire.Pump(delegate { return false; }, 80);
                            }
                            patch.BackgroundImage = null;
                        }
                        Recolor(patch, Color.Lime);
                        while (true)
                        {
                            Codec.Frame f = Codec.ReadFrame(r);
                            // Every frame seen here must carry tiles, so a tileless keep-alive
                            // before the fresh keyframe fails the test; diff frames are skipped
                            // until a keyframe shows the lime patch.
                            Assert.NotEmpty(f.Tiles);
                            if (f.Type != 0) continue;
                            using (Bitmap b = Codec.DecodeJpeg(f.Tiles[0].Jpeg))
                                if (b.GetPixel(100, 100).G > 200) break;
                        }
                    }
                }
                finally { server.Stop(); }
            }
        }

        [Fact]
        public void PinGuardsTheBroadcast()
        {
            int port = Wire.FreePort();
            string listed = null;
            // The callback keeps the latest listing text, written by the server and polled by Pump
            // below.
            BroadcastServer server = new BroadcastServer(port, 65, 15, 100, "1234",
                delegate (string text) { listed = text; }, null);
            server.Start();
            try
            {
                using (TcpClient wrong = Wire.Join(port, Codec.BuildHandshake("甲", "0000")))
                    Assert.Equal(0, Wire.ReadToEnd(wrong));

                using (TcpClient right = Wire.Join(port, Codec.BuildHandshake("小明", "1234")))
                {
                    Assert.Equal(0, Codec.ReadFrame(new BinaryReader(right.GetStream())).Type);
                    // The listing joins the viewer's name, three spaces and its address; the last
                    // text seen becomes the failure message.
                    Assert.True(Wire.Pump(delegate { return listed == "小明   127.0.0.1"; }, 5000), listed);
                }
            }
            finally { server.Stop(); }
        }

        [Fact]
        public void PointerGoesToVersion2ViewersOnly()
        {
            int port = Wire.FreePort();
            Cursor.Position = new Point(300, 200);
            Rectangle screen = SystemInformation.VirtualScreen;
            // The fourth argument here is 50 instead of 100, and the expected pointer coordinates
            // below scale by the same 50/100.
            BroadcastServer server = new BroadcastServer(port, 65, 15, 50, "", null, null);
            using (Form patch = ShowPatch(Color.Red))
            {
                server.Start();
                try
                {
                    Thread.Sleep(300);
                    byte[] v1 = Codec.BuildHandshake("旧版", "");
                    // Byte 4 of the handshake holds the protocol version, as RuleTests checks, so
                    // this viewer announces version 1.
                    v1[4] = 1;
                    using (TcpClient c2 = Wire.Join(port, Codec.BuildHandshake("新版", "")))
                    using (TcpClient c1 = Wire.Join(port, v1))
                    {
                        List<CursorWire.CursorPacket> got2 = new List<CursorWire.CursorPacket>();
                        List<CursorWire.CursorPacket> got1 = new List<CursorWire.CursorPacket>();
                        BinaryReader r2 = new BinaryReader(c2.GetStream());
                        BinaryReader r1 = new BinaryReader(c1.GetStream());
                        CursorHandler on2 = delegate (CursorWire.CursorPacket p) { got2.Add(p); };
                        CursorHandler on1 = delegate (CursorWire.CursorPacket p) { got1.Add(p); };
                        // The keyframes are read first so the frames read later follow the cursor
                        // move.
                        Codec.ReadFrame(r2, on2);
                        Codec.ReadFrame(r1, on1);

                        // Moving the pointer and then recoloring the patch makes the server send a
                        // diff; cursor packets that come before it reach on1 or on2.
                        Cursor.Position = new Point(310, 210);
                        Thread.Sleep(300);
                        Recolor(patch, Color.Blue);
                        ReadDiff(r1, on1);
                        ReadDiff(r2, on2);

                        Assert.Empty(got1);
                        CursorWire.CursorPacket last = got2[got2.Count - 1];
                        Assert.True(last.Visible);
                        // Example: with a 1920-wide screen, 1920 * 50 / 100 = 960 and 310 * 960 /
                        // 1920 = 155; multiplying before dividing keeps the integer rounding as
                        // written.
                        Assert.Equal(310 * (screen.Width * 50 / 100) / screen.Width, last.X);
                        Assert.Equal(210 * (screen.Height * 50 / 100) / screen.Height, last.Y);
                    }
                }
                finally { server.Stop(); }
            }
        }

        private static string Status(Form f)
        {
            // Returns the status label's text once it starts with either prefix asserted below,
            // and null until then.
            foreach (Control c in f.Controls)
                if (c is Label && (c.Text.StartsWith("广播中") || c.Text.StartsWith("启动失败"))) return c.Text;
            return null;
        }

        [Fact]
        public void HostWindowBroadcastsUntilClosed()
        {
            int port = Wire.FreePort();
            HostForm host = new HostForm(port, true);
            host.Show();
            Wire.Pump(delegate { return Status(host) != null; }, 5000);
            // A started host shows a status starting with the first prefix and the port number.
            Assert.StartsWith("广播中 · TCP " + port, Status(host));
            using (TcpClient c = Wire.Join(port, Codec.BuildHandshake("测试", "")))
            {
                Assert.Equal(0, Codec.ReadFrame(new BinaryReader(c.GetStream())).Type);
                host.Close();
                // Closing the window must stop the broadcast: a result of -1 would mean the
                // connection stayed open for 10 s.
                Assert.True(Wire.ReadToEnd(c) >= 0);
            }

            // Holding the port on all interfaces makes a second host fail to bind, which must show
            // the failure status rather than throw.
            TcpListener holder = new TcpListener(System.Net.IPAddress.Any, port);
            holder.Start();
            try
            {
                using (HostForm busy = new HostForm(port, true))
                {
                    busy.Show();
                    Wire.Pump(delegate { return Status(busy) != null; }, 5000);
                    Assert.StartsWith("启动失败（端口被占用？）：", Status(busy));
                    busy.Close();
                }
            }
            finally { holder.Stop(); }
        }

        [Fact]
        public void ViewerWindowShowsFramesAndLeavesWhenHostStops()
        {
            int port = Wire.FreePort();
            BroadcastServer server = new BroadcastServer(port, 65, 15, 100, "", null, null);
            server.Start();
            ViewerWindow viewer = new ViewerWindow("127.0.0.1", port, "测试", "");
            try
            {
                // Cleared first so the note checked at the end can only come from this run.
                MainForm.PendingNote = null;
                viewer.Show();
                Assert.True(Wire.Pump(delegate { return viewer.ReceivedFrames > 0; }, 15000));
            }
            finally { server.Stop(); }
            // This runs after the finally block, so the server is already stopped and the viewer
            // must close itself.
            Assert.True(Wire.Pump(delegate { return viewer.IsDisposed; }, 15000));
            Assert.Equal("远程主机已停止广播，已返回角色选择", MainForm.PendingNote);
        }

        [Fact]
        public void ViewerDrawsTheHostPointer()
        {
            // The panel is 30 pixels taller than the canvas, the rows the comment below treats as
            // the status bar.
            using (ViewerPanel panel = new ViewerPanel())
            using (Bitmap shot = new Bitmap(200, 130))
            {
                panel.Size = shot.Size;
                panel.Canvas = new Bitmap(200, 100);
                // A black canvas means any bright pixel in the top 100 rows can only come from the
                // pointer drawn at (100,40).
                using (Graphics g = Graphics.FromImage(panel.Canvas)) g.Clear(Color.Black);
                panel.RemoteCursor = Cursors.Arrow;
                panel.RemotePos = new Point(100, 40);
                panel.RemoteVisible = true;
                panel.HasCursor = true;
                panel.DrawToBitmap(shot, new Rectangle(Point.Empty, shot.Size));

                // Rows above the status bar show only the black canvas and the pointer.
                int lit = 0;
                for (int y = 0; y < 100; y++)
                    for (int x = 0; x < 200; x++)
                        if (shot.GetPixel(x, y).GetBrightness() > 0.5f) lit++;
                Assert.True(lit > 20, lit + " lit pixels");
            }
        }

        [Fact]
        public void ConnectSettingsAreRemembered()
        {
            string dir = Path.Combine(Path.GetTempPath(), "lancast-" + Guid.NewGuid().ToString("N"));
            string old = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
            // The old value is restored and the temporary folder removed in finally, even when an
            // assertion fails.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", dir);
            try
            {
                string host, name;
                int port;
                // A scoped IPv6 address keeps its %12 zone through a save and load.
                ViewerSettings.Save("fe80::1%12", 6000, "小明");
                ViewerSettings.Load(out host, out port, out name);
                Assert.Equal("fe80::1%12", host);
                Assert.Equal(6000, port);
                Assert.Equal("小明", name);

                // Line breaks are removed from host and name, and a port above 65535 loads back as
                // 5959.
                ViewerSettings.Save("pc\r\n-1", 70000, "小\n红");
                ViewerSettings.Load(out host, out port, out name);
                Assert.Equal("pc-1", host);
                Assert.Equal(5959, port);
                Assert.Equal("小红", name);
            }
            finally
            {
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", old);
                if (Directory.Exists(dir)) Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void RoleWindowListsLocalAddresses()
        {
            Codec.LocalAddrs local = Codec.LocalAddresses();
            List<string> want = new List<string>();
            // Expected order: IPv4 addresses, then IPv6, then link-local IPv6, each written by
            // NetUtil.Text; with none, one empty item.
            foreach (List<System.Net.IPAddress> list in new[] { local.V4, local.V6, local.V6Link })
                foreach (System.Net.IPAddress a in list) want.Add(NetUtil.Text(a));
            if (want.Count == 0) want.Add("");

            using (MainForm main = new MainForm())
            {
                AddressBox box = null;
                foreach (Control c in main.Controls) if (c is AddressBox) box = (AddressBox)c;
                List<string> shown = new List<string>();
                foreach (object item in box.Items)
                    shown.Add((string)item.GetType().GetField("Value", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(item));
                Assert.Equal(want, shown);
                if (shown[0] == "") Assert.Equal("未检测到可用地址", box.Items[0].ToString());
            }
        }
    }
}
