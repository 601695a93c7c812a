/*
 * Stand-in for the Windows user32.dll / gdi32.dll calls that LanCast makes (Grabber.cs and
 * CursorWire.cs), for running under Mono on X11. It is not Windows: only these 11 functions,
 * written from their callers, over Xlib. LanCast.exe.config maps both DLL names to this library;
 * on Windows the real DLLs serve and this file is not built.
 *
 *   GetDC(NULL) / ReleaseDC            a screen DC on the X display named by DISPLAY
 *   CreateCompatibleDC / DeleteDC      a memory DC
 *   CreateDIBSection / DeleteObject    a 32-bit DIB whose pixels the caller reads directly
 *   SelectObject                       selects a DIB into a memory DC, returns the previous one
 *   BitBlt                             screen -> DIB (XGetImage of the root window), BGRX rows
 *   StretchBlt / SetStretchBltMode     DIB -> DIB, nearest neighbour
 *   GetCursorInfo                      the pointer's position on the root window (XQueryPointer)
 *
 * Failures return 0 / NULL as Win32 does, so the callers' own checks report them.
 */
#include <X11/Xlib.h>
#include <X11/Xutil.h>
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

typedef struct { int is_dc; int w, h, top_down; uint32_t *bits; } Dib;
typedef struct { int is_dc; Display *dpy; Dib *sel; int mode; } Dc;
typedef struct { int cbSize; int flags; void *hCursor; int x, y; } CursorInfo;

static Dib stock = { 0, 1, 1, 1, NULL };  /* the 1x1 bitmap a new memory DC starts with */
static uint32_t stock_pixel;
static Display *cursor_dpy;
static pthread_mutex_t cursor_lock = PTHREAD_MUTEX_INITIALIZER;

void *GetDC(void *hwnd)
{
    Dc *dc;
    Display *dpy;
    if (hwnd != NULL || (dpy = XOpenDisplay(NULL)) == NULL) return NULL;
    dc = calloc(1, sizeof(Dc));
    dc->is_dc = 1; dc->dpy = dpy; dc->mode = 1;
    return dc;
}

int ReleaseDC(void *hwnd, void *hdc)
{
    Dc *dc = hdc;
    if (dc == NULL || dc->dpy == NULL) return 0;
    XCloseDisplay(dc->dpy);
    free(dc);
    return 1;
}

void *CreateCompatibleDC(void *hdc)
{
    Dc *dc = calloc(1, sizeof(Dc));
    dc->is_dc = 1; dc->sel = &stock; dc->mode = 1;
    return dc;
}

int DeleteDC(void *hdc)
{
    if (hdc == NULL) return 0;
    free(hdc);
    return 1;
}

void *CreateDIBSection(void *hdc, const unsigned char *bmi, unsigned usage, void **bits,
                       void *section, unsigned offset)
{
    int32_t w, h;
    int16_t bpp;
    Dib *d;
    *bits = NULL;
    memcpy(&w, bmi + 4, 4); memcpy(&h, bmi + 8, 4); memcpy(&bpp, bmi + 14, 2);
    if (w <= 0 || h == 0 || bpp != 32 || section != NULL) return NULL;
    d = calloc(1, sizeof(Dib));
    d->w = w; d->h = h < 0 ? -h : h; d->top_down = h < 0;
    d->bits = calloc((size_t)d->w * d->h, 4);
    if (d->bits == NULL) { free(d); return NULL; }
    *bits = d->bits;
    return d;
}

int DeleteObject(void *obj)
{
    Dib *d = obj;
    if (d == NULL || d->is_dc) return 0;
    if (d == &stock) return 1;
    free(d->bits);
    free(d);
    return 1;
}

void *SelectObject(void *hdc, void *obj)
{
    Dc *dc = hdc;
    Dib *old;
    if (dc == NULL || obj == NULL || dc->dpy != NULL) return NULL;
    old = dc->sel;
    dc->sel = obj;
    return old;
}

int SetStretchBltMode(void *hdc, int mode)
{
    Dc *dc = hdc;
    int old;
    if (dc == NULL) return 0;
    old = dc->mode;
    dc->mode = mode;
    return old;
}

static uint32_t *Row(Dib *d, int y)
{
    if (d == &stock) return &stock_pixel;
    return d->bits + (size_t)(d->top_down ? y : d->h - 1 - y) * d->w;
}

/* Nearest neighbour from (sx, sy, sw, sh) of one DIB to (x, y, w, h) of another, clipped to both. */
static int Copy(Dib *dst, int x, int y, int w, int h, Dib *src, int sx, int sy, int sw, int sh)
{
    int i, j, tx, ty, fx, fy;
    uint32_t *to, *from;
    if (w <= 0 || h <= 0 || sw <= 0 || sh <= 0) return 0;
    for (j = 0; j < h; j++) {
        ty = y + j; fy = sy + (int)((int64_t)j * sh / h);
        if (ty < 0 || ty >= dst->h || fy < 0 || fy >= src->h) continue;
        to = Row(dst, ty); from = Row(src, fy);
        for (i = 0; i < w; i++) {
            tx = x + i; fx = sx + (int)((int64_t)i * sw / w);
            if (tx >= 0 && tx < dst->w && fx >= 0 && fx < src->w) to[tx] = from[fx];
        }
    }
    return 1;
}

static int Shift(unsigned long mask)
{
    int s = 0;
    while (mask != 0 && (mask & 1) == 0) { mask >>= 1; s++; }
    return s;
}

/* Copies (sx, sy, w, h) of the root window into the DIB at (x, y), clipped to the screen. */
static int Grab(Dib *dst, int x, int y, int w, int h, Display *dpy, int sx, int sy)
{
    int screen = DefaultScreen(dpy);
    XImage *img;
    uint32_t *to;
    int i, j, rs, gs, bs;
    if (sx < 0) { x -= sx; w += sx; sx = 0; }
    if (sy < 0) { y -= sy; h += sy; sy = 0; }
    if (sx + w > DisplayWidth(dpy, screen)) w = DisplayWidth(dpy, screen) - sx;
    if (sy + h > DisplayHeight(dpy, screen)) h = DisplayHeight(dpy, screen) - sy;
    if (w <= 0 || h <= 0) return 0;
    img = XGetImage(dpy, RootWindow(dpy, screen), sx, sy, w, h, AllPlanes, ZPixmap);
    if (img == NULL) return 0;
    rs = Shift(img->red_mask); gs = Shift(img->green_mask); bs = Shift(img->blue_mask);
    for (j = 0; j < h; j++) {
        if (y + j < 0 || y + j >= dst->h) continue;
        to = Row(dst, y + j);
        for (i = 0; i < w; i++) {
            unsigned long p;
            if (x + i < 0 || x + i >= dst->w) continue;
            p = XGetPixel(img, i, j);
            to[x + i] = (uint32_t)((((p & img->red_mask) >> rs) & 0xff) << 16
                | (((p & img->green_mask) >> gs) & 0xff) << 8 | (((p & img->blue_mask) >> bs) & 0xff));
        }
    }
    XDestroyImage(img);
    return 1;
}

int BitBlt(void *hdst, int x, int y, int w, int h, void *hsrc, int sx, int sy, unsigned rop)
{
    Dc *dst = hdst, *src = hsrc;
    if (dst == NULL || src == NULL || dst->sel == NULL || rop != 0x00CC0020) return 0;
    if (src->dpy != NULL) return Grab(dst->sel, x, y, w, h, src->dpy, sx, sy);
    return src->sel != NULL && Copy(dst->sel, x, y, w, h, src->sel, sx, sy, w, h);
}

int StretchBlt(void *hdst, int x, int y, int w, int h, void *hsrc, int sx, int sy, int sw, int sh,
               unsigned rop)
{
    Dc *dst = hdst, *src = hsrc;
    if (dst == NULL || src == NULL || dst->sel == NULL || src->sel == NULL || rop != 0x00CC0020) return 0;
    return Copy(dst->sel, x, y, w, h, src->sel, sx, sy, sw, sh);
}

int GetCursorInfo(CursorInfo *ci)
{
    Window root, child;
    int rx, ry, wx, wy, ok;
    unsigned mask;
    if (ci == NULL || ci->cbSize != (int)sizeof(CursorInfo)) return 0;
    pthread_mutex_lock(&cursor_lock);
    if (cursor_dpy == NULL) cursor_dpy = XOpenDisplay(NULL);
    ok = cursor_dpy != NULL && XQueryPointer(cursor_dpy, DefaultRootWindow(cursor_dpy), &root, &child,
                                             &rx, &ry, &wx, &wy, &mask);
    pthread_mutex_unlock(&cursor_lock);
    if (!ok) return 0;
    ci->flags = 1;                 /* CURSOR_SHOWING */
    ci->hCursor = (void *)root;    /* X has no handle for the current shape; any non-zero one */
    ci->x = rx; ci->y = ry;
    return 1;
}
