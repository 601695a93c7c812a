/*
 * Captures the whole virtual desktop into an off-screen, top-down, 32-bit DIB with BitBlt. When
 * the scale is below 100 percent it also shrinks the capture into a second DIB with
 * nearest-neighbour StretchBlt. Grab must run before HashTiles, View or the Encode methods,
 * because those read the unmanaged pixels of whichever DIB is current: the scaled one if it
 * exists, otherwise the source. The GDI objects are built on the first Grab, rebuilt when the
 * virtual screen rectangle changes, and freed by Release or Dispose, which also invalidates any
 * Bitmap returned by View.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace LanCast
{
    // ----------------------------------------------------------
    //  抓屏：GDI BitBlt
    //    · 离屏缓冲区只分配一次，每帧原地复用；
    //      编码直接从非托管 DIB 内存读出，不额外拷贝。
    //    · 需要缩放时用 COLORONCOLOR（最近邻）StretchBlt。
    // ----------------------------------------------------------
    internal sealed class Grabber : IDisposable
    {
        private const uint SRCCOPY = 0x00CC0020;
        private const int COLORONCOLOR = 3;
        private const uint DIB_RGB_COLORS = 0;
        private const int TileSize = Codec.TileSize;

        /// <summary>
        /// Percentage clamped to 10..100 by the constructor. At 100 no destination DIB is built.
        /// </summary>
        private readonly int scale;
        private IntPtr screenDc;
        private IntPtr srcDc, srcDib, srcOld;
        private IntPtr srcBits;
        private int srcW, srcH, srcStride;
        private IntPtr dstDc, dstDib, dstOld;
        private IntPtr dstBits;
        private int dstW, dstH, dstStride;
        /// <summary>
        /// False until Build succeeds and again after Release, which forces the next Grab to
        /// rebuild everything.
        /// </summary>
        private bool ready;

        [DllImport("user32.dll")]
        private static extern IntPtr GetDC(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern int ReleaseDC(IntPtr hWnd, IntPtr hDC);

        [DllImport("gdi32.dll")]
        private static extern IntPtr CreateCompatibleDC(IntPtr hdc);

        [DllImport("gdi32.dll")]
        private static extern bool DeleteDC(IntPtr hdc);

        [DllImport("gdi32.dll")]
        private static extern IntPtr SelectObject(IntPtr hdc, IntPtr obj);

        [DllImport("gdi32.dll")]
        private static extern bool DeleteObject(IntPtr obj);

        [DllImport("gdi32.dll")]
        private static extern IntPtr CreateDIBSection(IntPtr hdc, IntPtr pbmi, uint usage,
            out IntPtr bits, IntPtr section, uint offset);

        [DllImport("gdi32.dll")]
        private static extern bool BitBlt(IntPtr dst, int x, int y, int w, int h,
            IntPtr src, int sx, int sy, uint rop);

        [DllImport("gdi32.dll")]
        private static extern bool StretchBlt(IntPtr dst, int x, int y, int w, int h,
            IntPtr src, int sx, int sy, int sw, int sh, uint rop);

        [DllImport("gdi32.dll")]
        private static extern int SetStretchBltMode(IntPtr hdc, int mode);

        internal Grabber(int scalePercent)
        {
            scale = Math.Max(10, Math.Min(100, scalePercent));
        }

        internal int Width
        {
            // Width, Height, Stride and Bits all switch on dstDib, so callers see the scaled
            // buffer when it exists and the raw capture otherwise.
            get { return dstDib == IntPtr.Zero ? srcW : dstW; }
        }

        internal int Height
        {
            get { return dstDib == IntPtr.Zero ? srcH : dstH; }
        }

        internal int Stride
        {
            get { return dstDib == IntPtr.Zero ? srcStride : dstStride; }
        }

        private IntPtr Bits
        {
            get { return dstDib == IntPtr.Zero ? srcBits : dstBits; }
        }

        // 当前这块离屏位图覆盖的屏幕区域（虚拟桌面坐标）
        private Rectangle bounds = Rectangle.Empty;
        internal Rectangle Bounds { get { return bounds; } }

        internal void Grab()
        {
            Rectangle r = SystemInformation.VirtualScreen;
            if (r.Width < 16 || r.Height < 16) throw new Exception("无法获取屏幕尺寸");
            // Rebuilds when the desktop geometry changes, for example when a monitor is attached,
            // so the buffers always match the area copied next.
            if (!ready || r != bounds) Build(r);
            // Source coordinates start at bounds.X and bounds.Y because the virtual screen origin
            // is negative when a monitor sits left of or above the primary one.
            if (!BitBlt(srcDc, 0, 0, srcW, srcH, screenDc, bounds.X, bounds.Y, SRCCOPY))
                throw new Exception("抓屏失败 (BitBlt)");
            if (dstDib != IntPtr.Zero)
            {
                // Set before every stretch. COLORONCOLOR drops rows and columns instead of
                // blending them.
                SetStretchBltMode(dstDc, COLORONCOLOR);
                if (!StretchBlt(dstDc, 0, 0, dstW, dstH, srcDc, 0, 0, srcW, srcH, SRCCOPY))
                    throw new Exception("缩放抓屏失败 (StretchBlt)");
            }
        }

        private void Build(Rectangle r)
        {
            // Frees any previous buffers first. If a later step throws, ready stays false and the
            // next Grab starts over.
            Release();
            bounds = r;
            srcW = r.Width;
            srcH = r.Height;
            // At 32 bits per pixel the rows need no padding, so the stride is exactly the width
            // times 4.
            srcStride = srcW * 4;
            screenDc = GetDC(IntPtr.Zero);
            if (screenDc == IntPtr.Zero) throw new Exception("无法获取屏幕 DC");
            srcDc = CreateCompatibleDC(screenDc);
            srcDib = NewDib(srcDc, srcW, srcH, out srcBits);
            srcOld = SelectObject(srcDc, srcDib);
            if (scale < 100)
            {
                // Same formula CursorWire.Sample uses for the cursor. For example, 2560x1440 at 75
                // percent gives 1920x1080, and the 16-pixel floor keeps very small results usable.
                dstW = Math.Max(16, srcW * scale / 100);
                dstH = Math.Max(16, srcH * scale / 100);
                dstStride = dstW * 4;
                dstDc = CreateCompatibleDC(screenDc);
                dstDib = NewDib(dstDc, dstW, dstH, out dstBits);
                dstOld = SelectObject(dstDc, dstDib);
            }
            ready = true;
        }

        // 自顶向下（biHeight 取负）32 位 BGRA，内存直接就是屏幕字节序
        private static IntPtr NewDib(IntPtr hdc, int w, int h, out IntPtr bits)
        {
            IntPtr pbmi = Marshal.AllocHGlobal(40);
            try
            {
                // Zero-fills the 40-byte BITMAPINFOHEADER so that fields not written below,
                // including biCompression (BI_RGB), are zero.
                for (int i = 0; i < 40; i += 4) Marshal.WriteInt32(pbmi, i, 0);
                Marshal.WriteInt32(pbmi, 0, 40);          // biSize
                Marshal.WriteInt32(pbmi, 4, w);           // biWidth
                Marshal.WriteInt32(pbmi, 8, -h);          // 负高 = 自顶向下
                Marshal.WriteInt16(pbmi, 12, 1);          // biPlanes
                Marshal.WriteInt16(pbmi, 14, 32);         // biBitCount
                IntPtr dib = CreateDIBSection(hdc, pbmi, DIB_RGB_COLORS, out bits,
                    IntPtr.Zero, 0);
                if (dib == IntPtr.Zero || bits == IntPtr.Zero)
                    throw new Exception("创建离屏位图失败");
                return dib;
            }
            finally
            {
                // The header block is only needed during the CreateDIBSection call, and it is
                // freed even when that call fails.
                Marshal.FreeHGlobal(pbmi);
            }
        }

        // 64x64 分块 FNV-1a，帧间去重靠它
        internal unsafe uint[] HashTiles(out int cols, out int rows)
        {
            int w = Width, h = Height;
            // Ceiling division, so partial tiles on the right and bottom edges are hashed too.
            // With a tile size of 64, a 1920x1080 buffer gives 30 columns and 17 rows, and the
            // last row is only 56 pixels high.
            cols = (w + TileSize - 1) / TileSize;
            rows = (h + TileSize - 1) / TileSize;
            uint[] hashes = new uint[cols * rows];
            byte* basePtr = (byte*)Bits;
            int stride = Stride;
            for (int ty = 0; ty < rows; ty++)
            {
                int y0 = ty * TileSize;
                int y1 = Math.Min(y0 + TileSize, h);
                for (int tx = 0; tx < cols; tx++)
                {
                    int x0 = tx * TileSize;
                    int x1 = Math.Min(x0 + TileSize, w);
                    uint hash = 2166136261u;
                    for (int y = y0; y < y1; y++)
                    {
                        // Each step hashes a whole 32-bit pixel rather than a single byte. The
                        // long multiply keeps the row offset from overflowing on large desktops.
                        uint* row = (uint*)(basePtr + (long)y * stride + x0 * 4);
                        for (int x = x0; x < x1; x++)
                        {
                            hash = (hash ^ *row) * 16777619u;
                            row++;
                        }
                    }
                    // Stored in row-major order, so tile (tx, ty) sits at ty*cols+tx. Comparing
                    // the arrays from two frames shows which tiles changed.
                    hashes[ty * cols + tx] = hash;
                }
            }
            return hashes;
        }

        // 把离屏位图的一块直接包成只读 Bitmap（不拷贝，只读够用）
        internal Bitmap View(int x, int y, int w, int h)
        {
            // The pointer stays valid only until the next Build or Release, and the next Grab
            // overwrites the pixels. Use and dispose the Bitmap before either happens.
            IntPtr p = new IntPtr((long)Bits + (long)y * Stride + x * 4L);
            // Format32bppRgb ignores the fourth byte of each pixel, whatever the blit left there.
            return new Bitmap(w, h, Stride, PixelFormat.Format32bppRgb, p);
        }

        // 一次编码出来，发送/存流/上传共用同一份字节
        internal byte[] EncodeRect(int x, int y, int w, int h, long quality)
        {
            // The view is disposed as soon as the JPEG bytes exist, so no Bitmap outlives this
            // call.
            using (Bitmap bmp = View(x, y, w, h))
                return Codec.EncodeJpeg(bmp, quality);
        }

        internal byte[] EncodeFull(long quality)
        {
            return EncodeRect(0, 0, Width, Height, quality);
        }

        private void Release()
        {
            ready = false;
            // Each DC gets its original bitmap back before the DIBs are deleted, because GDI does
            // not delete a bitmap that is still selected into a DC. The DCs are deleted after
            // their bitmaps.
            if (srcDc != IntPtr.Zero && srcOld != IntPtr.Zero)
            { try { SelectObject(srcDc, srcOld); } catch { } }
            if (dstDc != IntPtr.Zero && dstOld != IntPtr.Zero)
            { try { SelectObject(dstDc, dstOld); } catch { } }
            if (srcDib != IntPtr.Zero) { try { DeleteObject(srcDib); } catch { } }
            if (dstDib != IntPtr.Zero) { try { DeleteObject(dstDib); } catch { } }
            if (srcDc != IntPtr.Zero) { try { DeleteDC(srcDc); } catch { } }
            if (dstDc != IntPtr.Zero) { try { DeleteDC(dstDc); } catch { } }
            if (screenDc != IntPtr.Zero) { try { ReleaseDC(IntPtr.Zero, screenDc); } catch { } }
            // Handles are zeroed so a second Release or Dispose does nothing and the size
            // properties fall back to the source fields.
            srcDc = IntPtr.Zero; dstDc = IntPtr.Zero;
            srcDib = IntPtr.Zero; dstDib = IntPtr.Zero;
            srcOld = IntPtr.Zero; dstOld = IntPtr.Zero;
            srcBits = IntPtr.Zero; dstBits = IntPtr.Zero;
            screenDc = IntPtr.Zero;
        }

        public void Dispose()
        {
            Release();
        }
    }
}
