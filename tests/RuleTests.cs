/*
 * Checks the formats and helpers the jobs rest on, using in-memory streams where possible: host
 * text parsing, frame parsing and its refusal messages, cursor packets, address text, connect
 * errors and handshake layout. The frame test builds one valid frame and changes one field at a
 * known offset at a time, so each refusal path is reached alone. Two tests use a real loopback
 * port, for the connect error text and for the server dropping a bad handshake.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;
using Xunit;

namespace LanCast.Tests
{
    // The rules the jobs rest on: wire formats, address handling and their error paths.
    public class RuleTests
    {
        [Fact]
        public void CleanHostTakesPortsOffHostText()
        {
            int port = 5959;
            // Brackets, scheme, path and a numeric port come off the text, and that port is
            // written through ref.
            Assert.Equal("fe80::1", NetUtil.CleanHost("[fe80::1]:6000", ref port));
            Assert.Equal(6000, port);

            port = 5959;
            Assert.Equal("192.168.1.5", NetUtil.CleanHost("http://192.168.1.5:6000/x", ref port));
            Assert.Equal(6000, port);

            port = 5959;
            Assert.Equal("pc-1", NetUtil.CleanHost("pc-1:5959", ref port));
            Assert.Equal("fe80::1%12", NetUtil.CleanHost("fe80::1%12", ref port));
            // A port part that is not a number is left in the text, and the port stays 5959.
            Assert.Equal("host:abc", NetUtil.CleanHost("host:abc", ref port));
            Assert.Equal("", NetUtil.CleanHost("", ref port));
            Assert.Equal(5959, port);
        }

        private static byte[] OneTileFrame()
        {
            // A 64x64 keyframe with one tile whose payload is 10 bytes, so PayloadBytes reads as
            // 10.
            return Codec.BuildFrame(0, 64, 64, Codec.MakeTile(0, 0, 64, 64, new byte[10]));
        }

        private static string Refusal(byte[] data)
        {
            // Returns the message of whatever exception ReadFrame throws; the test fails if none
            // is thrown.
            Exception ex = Assert.ThrowsAny<Exception>(delegate { Codec.ReadFrame(new BinaryReader(new MemoryStream(data))); });
            return ex.Message;
        }

        private static byte[] Patch(byte[] data, int offset, int value, int size)
        {
            byte[] d = (byte[])data.Clone();
            byte[] v = BitConverter.GetBytes(value);
            // Writes the first size bytes of value in BitConverter order over a copy, so the good
            // frame is never changed.
            Array.Copy(v, 0, d, offset, size);
            return d;
        }

        [Fact]
        public void ReadFrameRefusesBrokenFrames()
        {
            byte[] good = OneTileFrame();
            Assert.Equal(10, Codec.ReadFrame(new BinaryReader(new MemoryStream(good))).PayloadBytes);

            // Layout: magic 0-3, type 4, width 5-8, height 9-12, count 13-14, tile x,y,w,h 15-22, length 23-26.
            Assert.Equal("未知数据包，端口可能被其它程序占用", Refusal(Patch(good, 0, 0x12345678, 4)));
            Assert.Equal("画面尺寸异常", Refusal(Patch(good, 5, 15, 4)));
            // Width 15 and height 16385 are refused while 64 passes, so both fields are checked
            // against bounds.
            Assert.Equal("画面尺寸异常", Refusal(Patch(good, 9, 16385, 4)));
            Assert.Equal("帧数据异常", Refusal(Patch(good, 13, 4097, 2)));
            Assert.Equal("帧长度异常", Refusal(Patch(good, 23, (32 << 20) + 1, 4)));
            byte[] cut = new byte[good.Length - 3];
            Array.Copy(good, cut, cut.Length);
            // Three bytes short cuts into the tile payload, so the stream ends in the middle of a
            // read.
            Assert.Equal("连接中断", Refusal(cut));
        }

        [Fact]
        public void CursorPacketsKeepNegativeCoordinatesAndUnknownShapesAreArrows()
        {
            CursorWire.CursorPacket p = new CursorWire.CursorPacket();
            p.Visible = true; p.Shape = 2; p.X = -5; p.Y = -300;
            byte[] data = CursorWire.Build(p);
            Assert.Equal(CursorWire.Magic, BitConverter.ToInt32(data, 0));
            // Build puts the magic first and Read starts after it, hence the offset of 4.
            BinaryReader r = new BinaryReader(new MemoryStream(data, 4, data.Length - 4));
            Assert.True(CursorWire.Same(p, CursorWire.Read(r)));

            Assert.Same(Cursors.Hand, CursorWire.FromCode(2));
            // Code 2 maps to the hand cursor and an unknown code falls back to the arrow.
            Assert.Same(Cursors.Arrow, CursorWire.FromCode(200));
        }

        [Fact]
        public void MappedIpv4IsWrittenAsIpv4()
        {
            // An IPv4-mapped IPv6 address is written in plain dotted form; other IPv6 addresses
            // stay as they are.
            Assert.Equal("10.1.2.3", NetUtil.Text(IPAddress.Parse("::ffff:10.1.2.3")));
            Assert.Equal("fd00::2", NetUtil.Text(IPAddress.Parse("fd00::2")));
        }

        [Fact]
        public void ConnectToClosedPortGivesTheRefusalReason()
        {
            int port = Wire.FreePort();
            IPAddress used;
            string error;
            // On failure Connect returns null and puts the reason into error, naming host:port and
            // the port again.
            Assert.Null(NetUtil.Connect("127.0.0.1", port, 3000, out used, out error));
            Assert.Equal("127.0.0.1:" + port + "：目标没有在广播（端口 " + port + " 没有监听），或防火墙拦住了", error);
        }

        [Fact]
        public void HandshakeCutsNameAndPinInUtf8Bytes()
        {
            // Thirty 3-byte UTF-8 characters are 90 bytes, cut to 60 (20 whole characters); the
            // 40-byte PIN is cut to 30.
            byte[] hs = Codec.BuildHandshake(new string('名', 30), new string('p', 40));
            Assert.Equal(Codec.HandshakeMagic, BitConverter.ToInt32(hs, 0));
            Assert.Equal(Codec.ProtocolVersion, hs[4]);
            Assert.Equal(60, hs[5]);
            Assert.Equal(30, hs[6 + 60]);
            // Layout: magic 0-3, version 4, name length 5, 60 name bytes, PIN length, 30 PIN
            // bytes: 97 bytes.
            Assert.Equal(6 + 60 + 1 + 30, hs.Length);
        }

        [Fact]
        public void ServerDropsWrongHandshakeMagic()
        {
            int port = Wire.FreePort();
            BroadcastServer server = new BroadcastServer(port, 65, 15, 100, "", null, null);
            server.Start();
            try
            {
                byte[] hs = Codec.BuildHandshake("测试", "");
                // Flipping one byte of the magic must make the server close without sending
                // anything.
                hs[0] ^= 0xFF;
                using (TcpClient c = Wire.Join(port, hs))
                    Assert.Equal(0, Wire.ReadToEnd(c));
            }
            finally { server.Stop(); }
        }
    }
}
