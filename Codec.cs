/*
 * Holds the wire format and helpers shared by sender and viewer: local address discovery for
 * display, JPEG encode and decode through GDI+, the viewer's handshake, and frame packets made of
 * positioned JPEG tiles. BuildFrame and ReadFrameBody mirror each other field for field in
 * BinaryWriter's little-endian order. ReadFrame also passes cursor packets found between frames to
 * a callback.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;

namespace LanCast {
    internal static class Codec {
        internal const int DefaultPort = 5959;
        internal const int TileSize = 64;
        /// <summary>
        /// Each packet starts with one of these int32 values. ReadFrame treats any leading value
        /// other than these and the cursor magic as a foreign stream.
        /// </summary>
        internal const int HandshakeMagic = 0x31434D45;
        internal const int FrameMagic = 0x46434D45;
        /// <summary>
        /// Viewers announcing at least this version are sent cursor packets.
        /// </summary>
        internal const byte ProtocolVersion = 2;
        /// <summary>
        /// Cached after the first successful lookup. It stays null, and is searched for again,
        /// while no JPEG encoder is found.
        /// </summary>
        private static ImageCodecInfo jpegCodec;

        internal sealed class LocalAddrs {
            internal readonly List<IPAddress> V4 = new List<IPAddress>();
            internal readonly List<IPAddress> V6 = new List<IPAddress>();      // global + ULA
            internal readonly List<IPAddress> V6Link = new List<IPAddress>();  // fe80::/10, needs %ifindex to work
        }

        /// <summary>
        /// Collects unicast addresses of interfaces that are up and not loopback, sorted into IPv4,
        /// routable IPv6 and link-local IPv6 without duplicates. An enumeration error keeps
        /// whatever was gathered so far. If no IPv4 address turns up, the host name's DNS addresses
        /// are tried, for IPv4 only.
        /// </summary>
        internal static LocalAddrs LocalAddresses() {
            LocalAddrs a = new LocalAddrs();
            try {
                foreach (NetworkInterface n in NetworkInterface.GetAllNetworkInterfaces()) {
                    if (n.NetworkInterfaceType == NetworkInterfaceType.Loopback ||
                        n.OperationalStatus != OperationalStatus.Up) continue;
                    UnicastIPAddressInformationCollection p;
                    // An interface whose properties cannot be read is skipped instead of ending
                    // the whole scan.
                    try { p = n.GetIPProperties().UnicastAddresses; } catch { continue; }
                    foreach (UnicastIPAddressInformation u in p) {
                        IPAddress ip = u.Address;
                        if (IPAddress.IsLoopback(ip)) continue;
                        if (ip.AddressFamily == AddressFamily.InterNetwork) {
                            if (!Has(a.V4, ip)) a.V4.Add(ip);
                        } else if (ip.AddressFamily == AddressFamily.InterNetworkV6) {
                            if (ip.IsIPv6LinkLocal) { if (!Has(a.V6Link, ip)) a.V6Link.Add(ip); }
                            else if (!Has(a.V6, ip)) a.V6.Add(ip);
                        }
                    }
                }
            } catch { }
            if (a.V4.Count == 0) {
                try {
                    IPAddress[] all = Dns.GetHostAddresses(Dns.GetHostName());
                    for (int i = 0; i < all.Length; i++)
                        if (all[i].AddressFamily == AddressFamily.InterNetwork && !Has(a.V4, all[i])) a.V4.Add(all[i]);
                } catch { }
            }
            return a;
        }

        private static bool Has(List<IPAddress> list, IPAddress a) {
            for (int i = 0; i < list.Count; i++) if (list[i].Equals(a)) return true;
            return false;
        }

        /// <summary>
        /// Shows at most two IPv4 addresses, with an ellipsis when more exist.
        /// </summary>
        internal static string LocalIpv4() {
            LocalAddrs a = LocalAddresses();
            if (a.V4.Count == 0) return "未检测到";
            return Join(a.V4, 2);
        }

        /// <summary>
        /// Prefers up to two routable IPv6 addresses. Otherwise it shows one link-local address
        /// with a note about the interface suffix, and failing that, a message that only IPv4 is
        /// available.
        /// </summary>
        internal static string LocalIpv6() {
            LocalAddrs a = LocalAddresses();
            if (a.V6.Count > 0) return Join(a.V6, 2);
            if (a.V6Link.Count > 0) return Join(a.V6Link, 1) + "  （链路本地，需带 %接口号）";
            return "未检测到（仅 IPv4 可用）";
        }

        internal static string LocalDetail() {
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

        /// <summary>
        /// For example, three addresses with max 2 give "a   b   …".
        /// </summary>
        private static string Join(List<IPAddress> list, int max) {
            StringBuilder sb = new StringBuilder();
            int n = Math.Min(max, list.Count);
            for (int i = 0; i < n; i++) {
                if (i > 0) sb.Append("   ");
                sb.Append(NetUtil.Text(list[i]));
            }
            if (list.Count > n) sb.Append("   …");
            return sb.ToString();
        }

        private static ImageCodecInfo JpegCodec() {
            if (jpegCodec == null) {
                ImageCodecInfo[] encoders = ImageCodecInfo.GetImageEncoders();
                for (int i = 0; i < encoders.Length; i++)
                    if (encoders[i].FormatID == ImageFormat.Jpeg.Guid) { jpegCodec = encoders[i]; break; }
            }
            return jpegCodec;
        }

        /// <summary>
        /// The quality is handed to GDI+ as its Quality encoder parameter. An exception is thrown
        /// if the system has no JPEG encoder.
        /// </summary>
        internal static byte[] EncodeJpeg(Bitmap src, long quality) {
            ImageCodecInfo ici = JpegCodec();
            if (ici == null) throw new Exception("系统缺少 JPEG 编码器 (GDI+)");
            using (EncoderParameters ep = new EncoderParameters(1)) {
                ep.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, quality);
                using (MemoryStream ms = new MemoryStream()) {
                    src.Save(ms, ici, ep);
                    return ms.ToArray();
                }
            }
        }

        /// <summary>
        /// Image.FromStream needs its stream kept open for the image's lifetime. Copying into a new
        /// Bitmap lets both the stream and the decoded image be disposed here.
        /// </summary>
        internal static Bitmap DecodeJpeg(byte[] data) {
            using (MemoryStream ms = new MemoryStream(data)) {
                using (Image img = Image.FromStream(ms)) {
                    return new Bitmap(img);
                }
            }
        }

        /// <summary>
        /// The name and PIN are cut to 60 and 30 bytes, the limits AcceptLoop enforces, so each
        /// length fits its single byte. Layout: int32 magic, version byte, name length and bytes,
        /// PIN length and bytes.
        /// </summary>
        internal static byte[] BuildHandshake(string name, string pin) {
            byte[] nm = Encoding.UTF8.GetBytes(name ?? "");
            byte[] pn = Encoding.UTF8.GetBytes(pin ?? "");
            if (nm.Length > 60) { byte[] t = new byte[60]; Array.Copy(nm, t, 60); nm = t; }
            if (pn.Length > 30) { byte[] t = new byte[30]; Array.Copy(pn, t, 30); pn = t; }
            using (MemoryStream ms = new MemoryStream()) {
                BinaryWriter bw = new BinaryWriter(ms);
                bw.Write(HandshakeMagic);
                bw.Write(ProtocolVersion);
                bw.Write((byte)nm.Length); bw.Write(nm);
                bw.Write((byte)pn.Length); bw.Write(pn);
                bw.Flush();
                return ms.ToArray();
            }
        }

        internal static TileData MakeTile(short x, short y, short w, short h, byte[] jpeg) {
            TileData t = new TileData();
            t.X = x; t.Y = y; t.W = w; t.H = h; t.Jpeg = jpeg;
            return t;
        }

        /// <summary>
        /// Layout: int32 magic, type byte, int32 width and height, int16 tile count, then per tile
        /// x, y, w, h as int16, an int32 JPEG length and the JPEG bytes. That is a 15-byte header
        /// plus 12 bytes per tile, so an empty diff is 15 bytes.
        /// </summary>
        internal static byte[] BuildFrame(byte type, int width, int height, params TileData[] tiles) {
            using (MemoryStream ms = new MemoryStream()) {
                BinaryWriter bw = new BinaryWriter(ms);
                bw.Write(FrameMagic);
                bw.Write(type);
                bw.Write(width); bw.Write(height);
                bw.Write((short)tiles.Length);
                for (int i = 0; i < tiles.Length; i++) {
                    bw.Write(tiles[i].X); bw.Write(tiles[i].Y);
                    bw.Write(tiles[i].W); bw.Write(tiles[i].H);
                    bw.Write(tiles[i].Jpeg.Length);
                    bw.Write(tiles[i].Jpeg);
                }
                bw.Flush();
                return ms.ToArray();
            }
        }

        internal static Frame ReadFrame(BinaryReader br) {
            return ReadFrame(br, null);
        }

        /// <summary>
        /// Consumes any number of cursor packets until a frame magic arrives. Any other magic
        /// throws, because the stream can no longer be parsed in step.
        /// </summary>
        internal static Frame ReadFrame(BinaryReader br, CursorHandler onCursor) {
            while (true) {
                int magic = br.ReadInt32();
                if (magic == FrameMagic) break;
                if (magic == CursorWire.Magic) {
                    CursorWire.CursorPacket cp = CursorWire.Read(br);
                    if (onCursor != null) onCursor(cp);
                    continue;
                }
                throw new Exception("未知数据包，端口可能被其它程序占用");
            }
            return ReadFrameBody(br);
        }

        private static Frame ReadFrameBody(BinaryReader br) {
            Frame f = new Frame();
            f.Type = br.ReadByte();
            f.Width = br.ReadInt32();
            f.Height = br.ReadInt32();
            // Each side must be 16..16384 pixels, and the tile count 0..4096, so a corrupt header
            // fails before large arrays are allocated.
            if (f.Width < 16 || f.Width > 16384 || f.Height < 16 || f.Height > 16384) throw new Exception("画面尺寸异常");
            int n = br.ReadInt16();
            if (n < 0 || n > 4096) throw new Exception("帧数据异常");
            f.Tiles = new TileData[n];
            f.PayloadBytes = 0;
            for (int i = 0; i < n; i++) {
                TileData t = new TileData();
                t.X = br.ReadInt16(); t.Y = br.ReadInt16();
                t.W = br.ReadInt16(); t.H = br.ReadInt16();
                int len = br.ReadInt32();
                // Each tile is capped at 32 << 20 = 33,554,432 bytes.
                if (len < 0 || len > 32 << 20) throw new Exception("帧长度异常");
                byte[] data = br.ReadBytes(len);
                // ReadBytes returns fewer bytes only when the stream ends, so a short result means
                // the connection closed.
                if (data.Length != len) throw new Exception("连接中断");
                t.Jpeg = data;
                f.Tiles[i] = t;
                f.PayloadBytes += len;
            }
            return f;
        }

        /// <summary>
        /// Loops because Stream.Read may return fewer bytes than asked, and 0 means the peer
        /// closed. A len of 0 returns an empty array without reading.
        /// </summary>
        internal static byte[] ReadExactly(Stream s, int len) {
            byte[] data = new byte[len];
            int off = 0;
            while (off < len) {
                int n = s.Read(data, off, len - off);
                if (n <= 0) throw new Exception("连接中断");
                off += n;
            }
            return data;
        }

        /// <summary>
        /// Type 0 is a keyframe with one full-size tile; type 1 is a diff, possibly with no tiles.
        /// PayloadBytes sums only the JPEG lengths.
        /// </summary>
        internal struct Frame {
            internal byte Type;
            internal int Width, Height;
            internal TileData[] Tiles;
            internal int PayloadBytes;
        }

        internal struct TileData {
            internal short X, Y, W, H;
            internal byte[] Jpeg;
        }
    }
}
