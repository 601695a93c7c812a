/*
 * Defines the cursor side-channel. Sample reads the system cursor through GetCursorInfo, maps its
 * handle to an index in a fixed table of standard WinForms cursors, and rescales its
 * virtual-screen position to the broadcast frame size. Build packs the result into 14
 * little-endian bytes, and Read unpacks the 10 bytes that follow the magic. Same lets a sender
 * skip packets that did not change, and FromCode turns a received index back into a Cursor. The
 * order of the Shapes table is the wire meaning of the shape byte, so both ends must use the same
 * order.
 */
using System;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace LanCast
{
    // ----------------------------------------------------------
    //  鼠标指针同步协议与采样
    //  ----------------------------------------------------------
    //  指针不画进画面帧，而是单独发一个 14 字节的小包：
    //    魔数(4) · 可见(1) · 形状编号(1) · X(4) · Y(4)，均为小端。
    //  坐标按广播缩放后的画面尺寸换算；形状编号对应下面的系统光标表。
    // ==========================================================
    internal static class CursorWire
    {
        internal const int Magic = 0x5255434D;      // 小端字节为 'MCUR'
        internal const int RefreshHz = 30;          // 采样/发送频率（约 33 ms/次）
        internal const int ProtocolWithCursor = 2;  // 服务端会发指针包

        /// <summary>
        /// The index in this array is the shape code sent on the wire. Index 0 (Arrow) is also the
        /// fallback for unmatched handles and out-of-range codes.
        /// </summary>
        private static readonly Cursor[] Shapes =
        {
            Cursors.Arrow,       Cursors.IBeam,     Cursors.Hand,      Cursors.WaitCursor,
            Cursors.Cross,       Cursors.SizeAll,   Cursors.SizeNS,    Cursors.SizeWE,
            Cursors.SizeNESW,    Cursors.SizeNWSE,  Cursors.No,        Cursors.Help,
            Cursors.UpArrow,     Cursors.HSplit,    Cursors.VSplit,    Cursors.AppStarting,
            Cursors.Default,
        };
        /// <summary>
        /// Native cursor handles that run parallel to Shapes. The static constructor fills them
        /// once, so Sample compares plain IntPtr values instead of touching Cursor objects on every
        /// tick.
        /// </summary>
        private static readonly IntPtr[] Handles;

        [StructLayout(LayoutKind.Sequential)]
        private struct CURSORINFO
        {
            internal int cbSize;
            internal int flags;
            internal IntPtr hCursor;
            internal POINT pt;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct POINT
        {
            internal int X;
            internal int Y;
        }

        [DllImport("user32.dll")]
        private static extern bool GetCursorInfo(ref CURSORINFO pci);

        static CursorWire()
        {
            Handles = new IntPtr[Shapes.Length];
            for (int i = 0; i < Shapes.Length; i++)
            {
                // A shape whose handle cannot be read stays IntPtr.Zero, which Sample skips, so
                // that cursor is reported as code 0.
                try { Handles[i] = Shapes[i].Handle; }
                catch { Handles[i] = IntPtr.Zero; }
            }
        }

        internal static Cursor FromCode(byte code)
        {
            int i = code;
            // A byte is never negative, so in practice only codes at or above Shapes.Length fall
            // back to index 0.
            if (i < 0 || i >= Shapes.Length) i = 0;
            return Shapes[i];
        }

        // ----- 采样当前系统光标：屏幕坐标 → 广播缩放后的坐标 -----
        internal struct CursorPacket
        {
            internal bool Visible;
            internal byte Shape;
            internal int X;
            internal int Y;
        }

        internal static CursorPacket Sample(int scale)
        {
            CursorPacket p = new CursorPacket();
            CURSORINFO ci = new CURSORINFO();
            // GetCursorInfo needs cbSize set to the structure size before the call.
            ci.cbSize = Marshal.SizeOf(typeof(CURSORINFO));
            bool ok;
            // On any failure the default packet is returned: not visible, shape 0, position 0,0.
            try { ok = GetCursorInfo(ref ci); } catch { return p; }
            if (!ok || ci.hCursor == IntPtr.Zero) return p;
            p.Visible = (ci.flags & 1) != 0;       // 1 = CURSOR_SHOWING
            // The loop starts at 1, so a handle that matches Arrow, or matches nothing, leaves
            // Shape at its default 0.
            for (int i = 1; i < Handles.Length; i++)
                if (Handles[i] != IntPtr.Zero && Handles[i] == ci.hCursor)
                { p.Shape = (byte)i; break; }
            Rectangle r = SystemInformation.VirtualScreen;
            int realW = Math.Max(16, r.Width), realH = Math.Max(16, r.Height);
            // bw and bh repeat Grabber's scaled-size formula, so the cursor lands on the same
            // pixel grid as the frame. Example: a 1920x1080 virtual screen at the origin with
            // scale 50 gives 960x540, and a cursor at 1000,500 becomes X = 1000*960/1920 = 500 and
            // Y = 500*540/1080 = 250.
            int bw = Math.Max(16, realW * scale / 100), bh = Math.Max(16, realH * scale / 100);
            p.X = (ci.pt.X - r.X) * bw / realW;
            p.Y = (ci.pt.Y - r.Y) * bh / realH;
            return p;
        }

        internal static bool Same(CursorPacket a, CursorPacket b)
        {
            return a.Visible == b.Visible && a.Shape == b.Shape && a.X == b.X && a.Y == b.Y;
        }

        // ----- 编解码 -----
        internal static byte[] Build(CursorPacket p)
        {
            byte[] d = new byte[14];
            int m = Magic;
            d[0] = (byte)m; d[1] = (byte)(m >> 8); d[2] = (byte)(m >> 16); d[3] = (byte)(m >> 24);
            d[4] = p.Visible ? (byte)1 : (byte)0;
            d[5] = p.Shape;
            PutInt(d, 6, p.X);
            PutInt(d, 10, p.Y);
            return d;
        }

        // 四个魔数字节之后的 10 个字节：可见、形状、X、Y
        internal static CursorPacket Read(BinaryReader br)
        {
            // The caller must already have consumed the 4 magic bytes, so each offset here is
            // Build's offset minus 4.
            byte[] b = Codec.ReadExactly(br.BaseStream, 10);
            CursorPacket p = new CursorPacket();
            p.Visible = b[0] != 0;
            p.Shape = b[1];
            p.X = GetInt(b, 2);
            p.Y = GetInt(b, 6);
            return p;
        }

        private static void PutInt(byte[] b, int off, int v)
        {
            b[off] = (byte)v; b[off + 1] = (byte)(v >> 8);
            b[off + 2] = (byte)(v >> 16); b[off + 3] = (byte)(v >> 24);
        }

        private static int GetInt(byte[] b, int off)
        {
            // Inverse of PutInt. The last shift places the top byte in the sign bit, so negative
            // values round-trip: bytes FF FF FF FF read back as -1.
            return b[off] | (b[off + 1] << 8) | (b[off + 2] << 16) | (b[off + 3] << 24);
        }
    }
}
