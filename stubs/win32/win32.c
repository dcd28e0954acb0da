/*
 * Stand-in for the Windows DLLs (user32.dll and gdi32.dll) on Linux under Mono. PrireLix.exe.config
 * maps both names to the libwin32.so built from this file, so the P/Invoke calls in Native land here
 * and do the same work on X: windows are found by title and reached with the ClientMessage that
 * Mono's WinForms reads as a posted message, the memory DC and DIB section are plain pixel memory,
 * and UpdateLayeredWindow shows those pixels in the window with the transparent ones cut away by a
 * shape mask. Only the entry points that the program calls are here. Windows builds never see it.
 */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <X11/Xlib.h>
#include <X11/Xutil.h>
#include <X11/Xatom.h>
#include <X11/extensions/shape.h>

typedef uint16_t wchar16;
typedef struct { int32_t x, y; } POINT;
typedef struct { int32_t cx, cy; } SIZE;
typedef struct { int32_t left, top, right, bottom; } RECT;
typedef struct { uint32_t size; int32_t width, height; uint16_t planes, bitCount; uint32_t compression, sizeImage; int32_t xPels, yPels; uint32_t used, important; } BITMAPINFOHEADER;

/* A memory DC only remembers the object selected into it; a DIB section owns its pixel memory,
   top-down when the header's height was negative. */
typedef struct { void *selected; } Dc;
typedef struct { int width, height, topDown; uint32_t *pixels; } Dib;
/* The child window that UpdateLayeredWindow made inside each form window. */
typedef struct Surface { Window form, child; struct Surface *next; } Surface;

static Display *display;
static Surface *surfaces;
static int liveObjects;
static int (*previousHandler)(Display *, XErrorEvent *);

/* The program's own connection to the X server, opened at first use. */
static Display *X(void) {
    if (!display) display = XOpenDisplay(NULL);
    return display;
}

/* A handle that no longer names a window must give a failed call, not end the process, so X errors
   are swallowed between Guard and Release; XSync makes them arrive inside that span. */
static int Ignore(Display *d, XErrorEvent *e) { (void)d; (void)e; return 0; }
static void Guard(void) { previousHandler = XSetErrorHandler(Ignore); }
static void Release(void) { XSync(display, False); XSetErrorHandler(previousHandler); }

static int Utf16To8(const wchar16 *s, char *out, int size) {
    int n = 0;
    for (; *s && n < size - 4; s++) {
        unsigned c = *s;
        if (c >= 0xD800 && c < 0xDC00 && s[1] >= 0xDC00 && s[1] < 0xE000) { c = 0x10000 + ((c - 0xD800) << 10) + (s[1] - 0xDC00); s++; }
        if (c < 0x80) out[n++] = (char)c;
        else if (c < 0x800) { out[n++] = (char)(0xC0 | c >> 6); out[n++] = (char)(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) { out[n++] = (char)(0xE0 | c >> 12); out[n++] = (char)(0x80 | ((c >> 6) & 0x3F)); out[n++] = (char)(0x80 | (c & 0x3F)); }
        else { out[n++] = (char)(0xF0 | c >> 18); out[n++] = (char)(0x80 | ((c >> 12) & 0x3F)); out[n++] = (char)(0x80 | ((c >> 6) & 0x3F)); out[n++] = (char)(0x80 | (c & 0x3F)); }
    }
    out[n] = 0;
    return n;
}

/* True when the window's _NET_WM_NAME (UTF-8) or WM_NAME equals text. */
static int Named(Window w, const char *text) {
    Atom type; int format; unsigned long count, after; unsigned char *value = NULL; int same = 0;
    if (XGetWindowProperty(display, w, XInternAtom(display, "_NET_WM_NAME", False), 0, 1024, False, XInternAtom(display, "UTF8_STRING", False),
            &type, &format, &count, &after, &value) == Success && value) same = strcmp((char *)value, text) == 0;
    if (value) XFree(value);
    value = NULL;
    if (!same && XGetWindowProperty(display, w, XA_WM_NAME, 0, 1024, False, AnyPropertyType, &type, &format, &count, &after, &value) == Success && value)
        same = strcmp((char *)value, text) == 0;
    if (value) XFree(value);
    return same;
}

/* The WM_CLASS class part, empty when the window has none. */
static void ClassOf(Window w, char *out, int size) {
    XClassHint hint = { NULL, NULL };
    out[0] = 0;
    if (XGetClassHint(display, w, &hint)) {
        if (hint.res_class) { strncpy(out, hint.res_class, size - 1); out[size - 1] = 0; XFree(hint.res_class); }
        if (hint.res_name) XFree(hint.res_name);
    }
}

static Window FirstChild(Window w) {
    Window root, parent, *children = NULL, first = 0; unsigned int count = 0;
    if (XQueryTree(display, w, &root, &parent, &children, &count) && count > 0) first = children[0];
    if (children) XFree(children);
    return first;
}

static Window ParentOf(Window w) {
    Window root, parent = 0, *children = NULL; unsigned int count = 0;
    if (!XQueryTree(display, w, &root, &parent, &children, &count)) parent = 0;
    if (children) XFree(children);
    return parent == root ? w : parent;
}

/* Depth-first over the whole tree, so it also works when a window manager has reparented the form
   into a frame. */
static Window Search(Window w, const char *title, const char *cls) {
    Window root, parent, *children = NULL, found = 0; unsigned int count = 0, i; char name[256];
    if (Named(w, title)) {
        ClassOf(w, name, sizeof name);
        if (!cls || strcmp(name, cls) == 0) return w;
    }
    if (!XQueryTree(display, w, &root, &parent, &children, &count)) return 0;
    for (i = 0; i < count && !found; i++) found = Search(children[i], title, cls);
    if (children) XFree(children);
    return found;
}

int SetProcessDPIAware(void) { return 1; }

/* Mono's WinForms puts the title on the top-level window and hands out its child as Form.Handle, so
   the child of the titled window is returned. */
intptr_t FindWindowW(const wchar16 *cls, const wchar16 *text) {
    char title[1024], name[256]; Window top, handle = 0;
    if (!text || !X()) return 0;
    Utf16To8(text, title, sizeof title);
    if (cls) Utf16To8(cls, name, sizeof name);
    Guard();
    top = Search(DefaultRootWindow(display), title, cls ? name : NULL);
    if (top) handle = FirstChild(top);
    Release();
    return (intptr_t)handle;
}

/* The ClientMessage that Mono's WinForms turns back into a message for the window's WndProc. */
static int Deliver(intptr_t h, int msg, intptr_t w, intptr_t l) {
    XEvent e;
    if (!h || !X()) return 0;
    memset(&e, 0, sizeof e);
    e.xclient.type = ClientMessage;
    e.xclient.window = (Window)h;
    e.xclient.message_type = XInternAtom(display, "_SWF_PostMessageAtom", False);
    e.xclient.format = 32;
    e.xclient.data.l[0] = (long)h;
    e.xclient.data.l[1] = msg;
    e.xclient.data.l[2] = (long)w;
    e.xclient.data.l[3] = (long)l;
    Guard();
    int sent = XSendEvent(display, (Window)h, False, NoEventMask, &e) != 0;
    Release();
    return sent;
}

int PostMessage(intptr_t h, int msg, intptr_t w, intptr_t l) { return Deliver(h, msg, w, l); }

/* Delivered like PostMessage; no reply travels back over X from another process, so the result of
   the window's WndProc cannot be returned and the answer is always 0. */
intptr_t SendMessage(intptr_t h, int msg, intptr_t w, intptr_t l) { Deliver(h, msg, w, l); return 0; }

int IsWindowVisible(intptr_t h) {
    XWindowAttributes a;
    if (!h || !X()) return 0;
    Guard();
    int ok = XGetWindowAttributes(display, (Window)h, &a) && a.map_state == IsViewable;
    Release();
    return ok;
}

/* ICCCM's WM_STATE on the window or its top-level says IconicState (3) for a minimized window. */
int IsIconic(intptr_t h) {
    Atom type; int format, iconic = 0, i; unsigned long count, after; unsigned char *value; Window w;
    if (!h || !X()) return 0;
    Guard();
    for (i = 0, w = (Window)h; i < 2 && !iconic; i++, w = ParentOf(w)) {
        value = NULL;
        if (XGetWindowProperty(display, w, XInternAtom(display, "WM_STATE", False), 0, 2, False, AnyPropertyType,
                &type, &format, &count, &after, &value) == Success && value && count > 0 && format == 32)
            iconic = ((long *)value)[0] == 3;
        if (value) XFree(value);
    }
    Release();
    return iconic;
}

/* The window's rectangle in root (screen) coordinates. */
int GetWindowRect(intptr_t h, RECT *r) {
    XWindowAttributes a; Window child; int x, y, ok;
    memset(r, 0, sizeof *r);
    if (!h || !X()) return 0;
    Guard();
    ok = XGetWindowAttributes(display, (Window)h, &a) && XTranslateCoordinates(display, (Window)h, a.root, 0, 0, &x, &y, &child);
    Release();
    if (!ok) return 0;
    r->left = x; r->top = y; r->right = x + a.width; r->bottom = y + a.height;
    return 1;
}

int GetClassNameW(intptr_t h, wchar16 *name, int count) {
    char cls[256]; int n;
    if (count <= 0) return 0;
    name[0] = 0;
    if (!h || !X()) return 0;
    Guard();
    ClassOf((Window)h, cls, sizeof cls);
    Release();
    /* WM_CLASS is Latin-1 (ICCCM), which widens byte for byte into UTF-16. */
    for (n = 0; cls[n] && n < count - 1; n++) name[n] = (unsigned char)cls[n];
    name[n] = 0;
    return n;
}

/* X keeps no Win32 style bits; GWL_STYLE (-16) reports WS_VISIBLE for a viewable window, which is
   the part of the style X does know. */
int GetWindowLong(intptr_t h, int index) {
    return index == -16 && IsWindowVisible(h) ? 0x10000000 : 0;
}

/* The window that holds the X input focus; none, PointerRoot and the root window (which plays the
   desktop's part, as Progman/WorkerW do on Windows) mean no foreground window. */
intptr_t GetForegroundWindow(void) {
    Window focus = 0; int revert;
    if (!X()) return 0;
    XGetInputFocus(display, &focus, &revert);
    return focus == None || focus == PointerRoot || focus == DefaultRootWindow(display) ? 0 : (intptr_t)focus;
}

void *CreateCompatibleDC(void *h) {
    (void)h;
    liveObjects++;
    return calloc(1, sizeof(Dc));
}

int DeleteDC(void *dc) {
    if (!dc) return 0;
    free(dc);
    liveObjects--;
    return 1;
}

void *SelectObject(void *dc, void *object) {
    void *old;
    if (!dc) return NULL;
    old = ((Dc *)dc)->selected;
    ((Dc *)dc)->selected = object;
    return old;
}

void *CreateDIBSection(void *dc, const BITMAPINFOHEADER *info, unsigned usage, void **bits, void *section, unsigned offset) {
    Dib *dib;
    (void)dc; (void)usage; (void)section; (void)offset;
    *bits = NULL;
    if (info->bitCount != 32 || info->width <= 0 || info->height == 0) return NULL;
    dib = calloc(1, sizeof(Dib));
    dib->width = info->width;
    dib->height = abs(info->height);
    dib->topDown = info->height < 0;
    dib->pixels = calloc((size_t)dib->width * dib->height, 4);
    *bits = dib->pixels;
    liveObjects++;
    return dib;
}

int DeleteObject(void *object) {
    if (!object) return 0;
    free(((Dib *)object)->pixels);
    free(object);
    liveObjects--;
    return 1;
}

/* The DIB selected into src, as many of its pixels as size covers, becomes the background of a child
   window inside h that selects no input, so clicks still reach the form; pixels with alpha above 24
   form the shape of the top-level window, and the rest lets clicks through. Mono has already moved
   the window to position, so the position is left to it. */
int UpdateLayeredWindow(intptr_t h, void *dest, POINT *position, SIZE *size, void *src, POINT *origin, unsigned key, void *blend, unsigned flags) {
    Dib *dib = src ? (Dib *)((Dc *)src)->selected : NULL;
    Surface *s; Window top; Pixmap image, mask; XImage *picture; GC gc; int w, hgt, x, y, stride;
    uint32_t *rows; unsigned char *bitsOfMask;
    (void)dest; (void)position; (void)origin; (void)key; (void)blend; (void)flags;
    if (!h || !dib || !X()) return 0;
    w = size->cx < dib->width ? size->cx : dib->width;
    hgt = size->cy < dib->height ? size->cy : dib->height;
    if (w <= 0 || hgt <= 0) return 0;
    int screen = DefaultScreen(display);
    /* Rows in top-down order for X; the premultiplied BGRA bytes are already X's 32-bit pixels. */
    rows = malloc((size_t)w * hgt * 4);
    stride = (w + 7) / 8;
    bitsOfMask = calloc((size_t)stride * hgt, 1);
    for (y = 0; y < hgt; y++) {
        uint32_t *line = dib->pixels + (size_t)(dib->topDown ? y : dib->height - 1 - y) * dib->width;
        memcpy(rows + (size_t)y * w, line, (size_t)w * 4);
        for (x = 0; x < w; x++) if ((line[x] >> 24) > 24) bitsOfMask[y * stride + x / 8] |= 1 << (x % 8);
    }
    Guard();
    for (s = surfaces; s && s->form != (Window)h; s = s->next);
    if (!s) {
        s = calloc(1, sizeof(Surface));
        s->form = (Window)h;
        s->child = XCreateSimpleWindow(display, (Window)h, 0, 0, w, hgt, 0, 0, 0);
        XMapWindow(display, s->child);
        s->next = surfaces;
        surfaces = s;
    }
    XResizeWindow(display, s->child, w, hgt);
    image = XCreatePixmap(display, s->child, w, hgt, DefaultDepth(display, screen));
    picture = XCreateImage(display, DefaultVisual(display, screen), DefaultDepth(display, screen), ZPixmap, 0, (char *)rows, w, hgt, 32, w * 4);
    gc = XCreateGC(display, image, 0, NULL);
    XPutImage(display, image, gc, picture, 0, 0, 0, 0, w, hgt);
    XSetWindowBackgroundPixmap(display, s->child, image);
    XClearWindow(display, s->child);
    XFreeGC(display, gc);
    XFreePixmap(display, image);
    top = ParentOf((Window)h);
    mask = XCreateBitmapFromData(display, top, (char *)bitsOfMask, w, hgt);
    XShapeCombineMask(display, top, ShapeBounding, 0, 0, mask, ShapeSet);
    XFreePixmap(display, mask);
    Release();
    XDestroyImage(picture);
    free(bitsOfMask);
    return 1;
}

int DestroyIcon(void *icon) { (void)icon; return 1; }

/* The GDI objects this process holds here: the live memory DCs and DIB sections. */
int GetGuiResources(void *process, int flags) { (void)process; (void)flags; return liveObjects; }
