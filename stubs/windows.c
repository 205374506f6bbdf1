/*
 * Stand-in for Windows and its shell, for running Pip under Mono on X11 (Xvfb here).
 * It exports the user32, gdi32, kernel32, shcore and shell32 functions that src/ declares,
 * each doing its work against the X display: the pointer, keys and idle time, the Xinerama
 * screens as monitors, a taskbar band along the bottom of each screen with the notification
 * icon as a square at its right end, layered windows shaped by their pixels' alpha, and the
 * clipboard as the CLIPBOARD selection. Pip.exe.config maps the DLLs to it.
 */
#include <X11/Xlib.h>
#include <X11/Xatom.h>
#include <X11/Xutil.h>
#include <X11/cursorfont.h>
#include <X11/keysym.h>
#include <X11/extensions/shape.h>
#include <X11/extensions/Xinerama.h>
#include <X11/extensions/scrnsaver.h>
#include <X11/extensions/Xfixes.h>
#include <iconv.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <unistd.h>

typedef struct { int x, y; } POINT;
typedef struct { int cx, cy; } SIZE;
typedef struct { int left, top, right, bottom; } RECT;
typedef struct { unsigned size; RECT monitor, work; unsigned flags; } MONITORINFO;
typedef struct { unsigned size, time; } LASTINPUTINFO;
typedef struct { int size, width, height; short planes, bits; } BITMAPINFOHEADER;
typedef struct { int width, height; uint32_t *pixels; } Dib;
typedef struct { Dib *selected; } Dc;
typedef struct { size_t size; uint16_t text[]; } Memory;
typedef struct
{
    unsigned size;
    Window window;
    unsigned id, flags;
    int message;
    void *icon;
    uint16_t tip[128];
    unsigned state, state_mask;
    uint16_t info[256];
    unsigned version;
} NOTIFYICONDATA;
typedef struct { unsigned size; Window window; unsigned id; } NOTIFYICONIDENTIFIER;

enum { Band = 40, Square = 28, MaxScreens = 8, MaxListeners = 64, MaxNames = 64, MaxSurfaces = 64 };

static Display *display;
static XineramaScreenInfo screens[MaxScreens];
static int screen_count, dpi, fixes_event;
static Window helper, square;
static Atom clipboard_atom, post_atom;
static Dib stock;
static unsigned sequence;
static Window listeners[MaxListeners];
static int clipboard_open, clipboard_read;
static Memory *last_data;
static char *names[MaxNames];
static Cursor current_cursor;
static struct { Window window; unsigned id; int message; unsigned version; int added; } icon;
static struct { Window window, surface; } surfaces[MaxSurfaces];

static void post(Window window, long message, long wparam, long lparam)
{
    Window root, parent, *children;
    unsigned count;
    if (!XQueryTree(display, window, &root, &parent, &children, &count)) return;
    if (children) XFree(children);
    /* Mono reads posted messages from a client message to the window's X parent. */
    XEvent event = { .xclient = { .type = ClientMessage, .window = parent, .message_type = post_atom, .format = 32 } };
    event.xclient.data.l[0] = window;
    event.xclient.data.l[1] = message;
    event.xclient.data.l[2] = wparam;
    event.xclient.data.l[3] = lparam;
    XSendEvent(display, parent, False, 0, &event);
    XFlush(display);
}

static void pump(void)
{
    while (XPending(display))
    {
        XEvent event;
        XNextEvent(display, &event);
        if (event.type == fixes_event + XFixesSelectionNotify)
        {
            sequence++;
            for (int i = 0; i < MaxListeners; i++)
                if (listeners[i]) post(listeners[i], 0x031D, 0, 0);
        }
        else if (event.type == ButtonPress || event.type == ButtonRelease || event.type == EnterNotify)
        {
            for (int i = 0; i < MaxSurfaces; i++)
            {
                if (surfaces[i].surface != event.xany.window) continue;
                long place = (event.xbutton.x & 0xffff) | (event.xbutton.y & 0xffff) << 16;
                /* The pointer's arrival asks for the cursor as WM_SETCURSOR does, with HTCLIENT and
                   WM_MOUSEMOVE; the left button gives WM_LBUTTONDOWN and WM_LBUTTONUP. */
                if (event.type == EnterNotify) post(surfaces[i].window, 0x20, surfaces[i].window, 1 | 0x200 << 16);
                else if (event.xbutton.button == 1) post(surfaces[i].window, event.type == ButtonPress ? 0x201 : 0x202, event.type == ButtonPress, place);
            }
        }
        if (event.type == ButtonRelease && event.xbutton.window == square && icon.added)
        {
            int left = event.xbutton.button == 1;
            if (event.xbutton.button != 1 && event.xbutton.button != 3) continue;
            /* Version 4 puts the event and the icon id in lParam and the pointer in wParam;
               older versions put the id in wParam and the button-up message in lParam. */
            if (icon.version >= 4)
                post(icon.window, icon.message, (event.xbutton.x_root & 0xffff) | (event.xbutton.y_root & 0xffff) << 16, (left ? 0x400 : 0x7B) | (long)icon.id << 16);
            else
                post(icon.window, icon.message, icon.id, left ? 0x202 : 0x205);
        }
    }
}

static Window make_window(int x, int y, int width, int height, unsigned long color, Window parent, const char *class)
{
    XSetWindowAttributes attributes = { .override_redirect = True, .background_pixel = color };
    Window window = XCreateWindow(display, parent, x, y, width, height, 0, CopyFromParent, InputOutput, CopyFromParent, CWOverrideRedirect | CWBackPixel, &attributes);
    XClassHint hint = { (char *)class, (char *)class };
    XSetClassHint(display, window, &hint);
    return window;
}

static Display *open_display(void)
{
    if (display)
    {
        pump();
        return display;
    }
    display = XOpenDisplay(NULL);
    Window root = DefaultRootWindow(display);
    XineramaScreenInfo *info = XineramaIsActive(display) ? XineramaQueryScreens(display, &screen_count) : NULL;
    if (!info)
    {
        screen_count = 1;
        screens[0] = (XineramaScreenInfo) { 0, 0, 0, DisplayWidth(display, 0), DisplayHeight(display, 0) };
    }
    else
    {
        if (screen_count > MaxScreens) screen_count = MaxScreens;
        memcpy(screens, info, screen_count * sizeof *screens);
        XFree(info);
    }
    /* Windows reports effective DPI in 25% steps of 96, so Xvfb's default 100 dpi gives 96 and
       -dpi 144 gives 144, scale 1.5. */
    double measured = DisplayWidth(display, 0) * 25.4 / DisplayWidthMM(display, 0);
    dpi = (int)(measured / 24 + 0.5) * 24;
    if (dpi < 96) dpi = 96;
    /* The taskbar is a band along the bottom of the first screen, with a secondary one on each
       other screen as Windows shows them. */
    for (int i = 0; i < screen_count; i++)
    {
        XineramaScreenInfo *s = &screens[i];
        Window band = make_window(s->x_org, s->y_org + s->height - Band, s->width, Band, 0x2b3440, root, i == 0 ? "Shell_TrayWnd" : "Shell_SecondaryTrayWnd");
        XMapRaised(display, band);
        if (i == 0)
        {
            square = make_window(s->width - Square - 8, (Band - Square) / 2, Square, Square, 0xe97a32, band, "Pip_TrayIcon");
            XSelectInput(display, square, ButtonPressMask | ButtonReleaseMask);
        }
    }
    helper = XCreateSimpleWindow(display, root, 0, 0, 1, 1, 0, 0, 0);
    clipboard_atom = XInternAtom(display, "CLIPBOARD", False);
    post_atom = XInternAtom(display, "_SWF_PostMessageAtom", False);
    int error;
    XFixesQueryExtension(display, &fixes_event, &error);
    XFixesSelectSelectionInput(display, root, clipboard_atom, XFixesSetSelectionOwnerNotifyMask);
    XFlush(display);
    return display;
}

/* Mono's own X window for a NativeWindow can't be moved: the ConfigureNotify that follows reaches
   a cast that only a Control's window passes. So each window shown here gets a surface of this
   library's own, and the input on it is posted back to the window as Windows messages. */
static Window surface(Window window, int create)
{
    open_display();
    for (int i = 0; i < MaxSurfaces; i++)
        if (surfaces[i].window == window) return surfaces[i].surface;
    for (int i = 0; create && i < MaxSurfaces; i++)
        if (!surfaces[i].window)
        {
            surfaces[i].window = window;
            surfaces[i].surface = make_window(0, 0, 1, 1, 0, DefaultRootWindow(display), "Pip_Layered");
            XSelectInput(display, surfaces[i].surface, ButtonPressMask | ButtonReleaseMask | EnterWindowMask);
            return surfaces[i].surface;
        }
    return 0;
}

/* Converts between encodings, handing back a NUL-ended buffer of four spare bytes. */
static char *convert(const char *to, const char *from, const char *input, size_t length, size_t *written)
{
    iconv_t converter = iconv_open(to, from);
    size_t room = length * 4 + 4, left = room;
    char *output = calloc(1, room + 4), *cursor = output;
    iconv(converter, (char **)&input, &length, &cursor, &left);
    iconv_close(converter);
    if (written) *written = room - left;
    return output;
}

static char *narrow(const uint16_t *text)
{
    size_t length = 0;
    if (!text) return NULL;
    while (text[length]) length++;
    return convert("UTF-8", "UTF-16LE", (const char *)text, length * 2, NULL);
}

unsigned GetTickCount(void)
{
    struct timespec now;
    clock_gettime(CLOCK_MONOTONIC, &now);
    return (unsigned)(now.tv_sec * 1000 + now.tv_nsec / 1000000);
}

static unsigned pointer(int *x, int *y)
{
    Window root, child;
    int window_x, window_y;
    unsigned mask = 0;
    XQueryPointer(open_display(), DefaultRootWindow(display), &root, &child, x, y, &window_x, &window_y, &mask);
    return mask;
}

int GetCursorPos(POINT *point)
{
    pointer(&point->x, &point->y);
    return 1;
}

short GetAsyncKeyState(int key)
{
    int x, y;
    unsigned mask = pointer(&x, &y);
    int down = key == 1 ? mask & Button1Mask : key == 2 ? mask & Button3Mask : 0;
    if (key == 0x1B)
    {
        char keys[32];
        KeyCode code = XKeysymToKeycode(display, XK_Escape);
        XQueryKeymap(display, keys);
        down = keys[code / 8] & (1 << code % 8);
    }
    return down ? (short)0x8000 : 0;
}

int GetLastInputInfo(LASTINPUTINFO *info)
{
    XScreenSaverInfo *saver = XScreenSaverAllocInfo();
    int ok = XScreenSaverQueryInfo(open_display(), DefaultRootWindow(display), saver);
    if (ok) info->time = GetTickCount() - (unsigned)saver->idle;
    XFree(saver);
    return ok;
}

int SetProcessDpiAwarenessContext(void *context)
{
    return 1;
}

void *MonitorFromPoint(POINT point, unsigned flags)
{
    long best = -1, nearest = 0;
    open_display();
    for (int i = 0; i < screen_count; i++)
    {
        XineramaScreenInfo *s = &screens[i];
        long dx = point.x < s->x_org ? s->x_org - point.x : point.x >= s->x_org + s->width ? point.x - s->x_org - s->width + 1 : 0;
        long dy = point.y < s->y_org ? s->y_org - point.y : point.y >= s->y_org + s->height ? point.y - s->y_org - s->height + 1 : 0;
        if (best < 0 || dx * dx + dy * dy < best)
        {
            best = dx * dx + dy * dy;
            nearest = i;
        }
    }
    /* A monitor handle is its screen's index plus one, so that none is zero. */
    return (void *)(nearest + 1);
}

int GetMonitorInfo(void *monitor, MONITORINFO *info)
{
    long index = (long)monitor - 1;
    if (index < 0 || index >= screen_count) return 0;
    XineramaScreenInfo *s = &screens[index];
    info->monitor = (RECT) { s->x_org, s->y_org, s->x_org + s->width, s->y_org + s->height };
    info->work = info->monitor;
    info->work.bottom -= Band;
    info->flags = index == 0;
    return 1;
}

int GetDpiForMonitor(void *monitor, int type, unsigned *x, unsigned *y)
{
    open_display();
    *x = *y = dpi;
    return 0;
}

static Window find(Window after, const uint16_t *class_name, const uint16_t *title)
{
    Window root, parent, *children, found = 0;
    unsigned count;
    char *class = narrow(class_name), *wanted = narrow(title);
    if (!XQueryTree(open_display(), DefaultRootWindow(display), &root, &parent, &children, &count)) return 0;
    int started = after == 0;
    for (unsigned i = 0; i < count && !found; i++)
    {
        if (!started)
        {
            started = children[i] == after;
            continue;
        }
        XClassHint hint = { 0 };
        char *name = NULL;
        int match = XGetClassHint(display, children[i], &hint) && (!class || strcmp(hint.res_class, class) == 0);
        if (match && wanted) match = XFetchName(display, children[i], &name) && strcmp(name, wanted) == 0;
        if (match) found = children[i];
        if (hint.res_name) XFree(hint.res_name);
        if (hint.res_class) XFree(hint.res_class);
        if (name) XFree(name);
    }
    if (children) XFree(children);
    free(class);
    free(wanted);
    return found;
}

Window FindWindow(const uint16_t *class_name, const uint16_t *title)
{
    return find(0, class_name, title);
}

Window FindWindowEx(Window parent, Window after, const uint16_t *class_name, const uint16_t *title)
{
    return find(after, class_name, title);
}

int GetWindowRect(Window window, RECT *rect)
{
    XWindowAttributes attributes;
    Window child, shown = surface(window, 0);
    if (shown) window = shown;
    if (!XGetWindowAttributes(open_display(), window, &attributes)) return 0;
    XTranslateCoordinates(display, window, attributes.root, 0, 0, &rect->left, &rect->top, &child);
    rect->right = rect->left + attributes.width;
    rect->bottom = rect->top + attributes.height;
    return 1;
}

int SetWindowPos(Window window, Window after, int x, int y, int width, int height, unsigned flags)
{
    Window top = surface(window, 1);
    /* 0x40 is SWP_SHOWWINDOW; (HWND)-1 is HWND_TOPMOST. */
    if (flags & 0x40) XMapWindow(display, top);
    if (after == (Window)-1) XRaiseWindow(display, top);
    XFlush(display);
    return 1;
}

int ShowWindow(Window window, int command)
{
    Window top = surface(window, 1);
    XWindowAttributes attributes;
    XGetWindowAttributes(display, top, &attributes);
    if (command == 0) XUnmapWindow(display, top);
    else XMapWindow(display, top);
    XFlush(display);
    return attributes.map_state == IsViewable;
}

void *LoadCursor(void *instance, void *name)
{
    /* 32649 is IDC_HAND; the rest get the arrow. */
    return (void *)XCreateFontCursor(open_display(), (long)name == 32649 ? XC_hand2 : XC_left_ptr);
}

void *SetCursor(void *cursor)
{
    Window root, child, window = DefaultRootWindow(open_display());
    int x, y, window_x, window_y;
    unsigned mask;
    void *previous = (void *)current_cursor;
    /* Windows sets the cursor of the window under the pointer, so the deepest one gets it. */
    while (XQueryPointer(display, window, &root, &child, &x, &y, &window_x, &window_y, &mask) && child) window = child;
    if (window != DefaultRootWindow(display)) XDefineCursor(display, window, (Cursor)cursor);
    current_cursor = (Cursor)cursor;
    XFlush(display);
    return previous;
}

int RegisterWindowMessage(const uint16_t *name)
{
    char *text = narrow(name);
    int i = 0;
    while (i < MaxNames - 1 && names[i] && strcmp(names[i], text) != 0) i++;
    if (names[i]) free(text);
    else names[i] = text;
    return 0xC000 + i;
}

void *CreateCompatibleDC(void *source)
{
    Dc *dc = calloc(1, sizeof *dc);
    dc->selected = &stock;
    return dc;
}

int DeleteDC(Dc *dc)
{
    free(dc);
    return 1;
}

void *CreateDIBSection(Dc *dc, BITMAPINFOHEADER *info, unsigned usage, void **bits, void *section, unsigned offset)
{
    Dib *dib = calloc(1, sizeof *dib);
    dib->width = info->width;
    dib->height = abs(info->height);
    dib->pixels = calloc((size_t)dib->width * dib->height, 4);
    *bits = dib->pixels;
    return dib;
}

void *SelectObject(Dc *dc, Dib *dib)
{
    Dib *previous = dc->selected;
    dc->selected = dib;
    return previous;
}

int DeleteObject(Dib *dib)
{
    if (dib == &stock) return 0;
    free(dib->pixels);
    free(dib);
    return 1;
}

int UpdateLayeredWindow(Window window, void *screen, POINT *destination, SIZE *size, Dc *source, POINT *origin, unsigned key, void *blend, unsigned flags)
{
    Dib *dib = source->selected;
    Window top = surface(window, 1);
    int width = size->cx, height = size->cy, row = (width + 7) / 8;
    if (width <= 0 || height <= 0 || width > dib->width || height > dib->height) return 0;
    uint32_t *colors = malloc((size_t)width * height * 4);
    char *mask = calloc((size_t)row * height, 1);
    /* X without a compositor has no translucency, so alpha is dithered with a 4 x 4 Bayer
       matrix: a pixel of alpha 128 shows in 8 of each 16, and colours are un-premultiplied. */
    static const int bayer[4][4] = { { 0, 8, 2, 10 }, { 12, 4, 14, 6 }, { 3, 11, 1, 9 }, { 15, 7, 13, 5 } };
    for (int y = 0; y < height; y++)
        for (int x = 0; x < width; x++)
        {
            uint32_t pixel = dib->pixels[(size_t)(origin->y + y) * dib->width + origin->x + x];
            unsigned alpha = pixel >> 24, color = 0;
            for (int shift = 0; alpha && shift < 24; shift += 8)
            {
                unsigned channel = (pixel >> shift & 0xff) * 255 / alpha;
                color |= (channel > 255 ? 255 : channel) << shift;
            }
            colors[(size_t)y * width + x] = color;
            if (alpha * 17 / 256 > (unsigned)bayer[y & 3][x & 3]) mask[(size_t)y * row + x / 8] |= 1 << (x & 7);
        }
    XMoveResizeWindow(display, top, destination->x, destination->y, width, height);
    Pixmap shape = XCreateBitmapFromData(display, top, mask, width, height);
    XShapeCombineMask(display, top, ShapeBounding, 0, 0, shape, ShapeSet);
    XFreePixmap(display, shape);
    /* The picture becomes the window's background, so the server repaints it on every expose. */
    Visual *visual = DefaultVisual(display, DefaultScreen(display));
    int depth = DefaultDepth(display, DefaultScreen(display));
    XImage *image = XCreateImage(display, visual, depth, ZPixmap, 0, (char *)colors, width, height, 32, 0);
    Pixmap picture = XCreatePixmap(display, top, width, height, depth);
    GC gc = XCreateGC(display, picture, 0, NULL);
    XPutImage(display, picture, gc, image, 0, 0, 0, 0, width, height);
    XSetWindowBackgroundPixmap(display, top, picture);
    XClearWindow(display, top);
    XFreeGC(display, gc);
    XFreePixmap(display, picture);
    XDestroyImage(image);
    free(mask);
    XFlush(display);
    return 1;
}

int AddClipboardFormatListener(Window window)
{
    open_display();
    for (int i = 0; i < MaxListeners; i++)
        if (!listeners[i])
        {
            listeners[i] = window;
            return 1;
        }
    return 0;
}

int RemoveClipboardFormatListener(Window window)
{
    for (int i = 0; i < MaxListeners; i++)
        if (listeners[i] == window)
        {
            listeners[i] = 0;
            return 1;
        }
    return 0;
}

unsigned GetClipboardSequenceNumber(void)
{
    open_display();
    return sequence;
}

int OpenClipboard(Window window)
{
    if (clipboard_open) return 0;
    clipboard_open = 1;
    clipboard_read = 0;
    return 1;
}

int CloseClipboard(void)
{
    int was = clipboard_open;
    clipboard_open = clipboard_read = 0;
    return was;
}

/* Asks the CLIPBOARD's owner for its text as UTF-8 and waits up to 0.5 s for the answer. */
static char *fetch(size_t *length)
{
    Atom utf8 = XInternAtom(open_display(), "UTF8_STRING", False), type;
    Atom property = XInternAtom(display, "PIP_CLIPBOARD", False);
    XEvent event;
    int format;
    unsigned long items, after;
    unsigned char *data = NULL;
    if (XGetSelectionOwner(display, clipboard_atom) == None) return NULL;
    XConvertSelection(display, clipboard_atom, utf8, property, helper, CurrentTime);
    XFlush(display);
    for (int waited = 0; !XCheckTypedWindowEvent(display, helper, SelectionNotify, &event); waited++)
    {
        if (waited == 100) return NULL;
        usleep(5000);
    }
    if (event.xselection.property == None) return NULL;
    XGetWindowProperty(display, helper, property, 0, 0x1000000, True, AnyPropertyType, &type, &format, &items, &after, &data);
    if (type != utf8 && type != XA_STRING)
    {
        if (data) XFree(data);
        return NULL;
    }
    *length = items;
    return (char *)data;
}

/* Reads the text once while the clipboard is open, so that asking whether it is there and then
   for the text costs the owner one answer. */
static Memory *read_text(void)
{
    size_t length, written;
    if (clipboard_read) return last_data;
    clipboard_read = 1;
    free(last_data);
    last_data = NULL;
    char *text = fetch(&length);
    if (!text) return NULL;
    char *wide = convert("UTF-16LE", "UTF-8", text, length, &written);
    XFree(text);
    /* The block holds the text and its NUL, as a Windows memory handle does. */
    last_data = malloc(sizeof *last_data + written + 2);
    last_data->size = written + 2;
    memcpy(last_data->text, wide, written + 2);
    free(wide);
    return last_data;
}

int IsClipboardFormatAvailable(unsigned format)
{
    return format == 13 && read_text() != NULL;
}

void *GetClipboardData(unsigned format)
{
    return format == 13 ? read_text() : NULL;
}

void *GlobalLock(Memory *memory)
{
    return memory ? memory->text : NULL;
}

int GlobalUnlock(Memory *memory)
{
    return 0;
}

size_t GlobalSize(Memory *memory)
{
    return memory ? memory->size : 0;
}

int Shell_NotifyIcon(unsigned message, NOTIFYICONDATA *data)
{
    int same = icon.added && icon.window == data->window && icon.id == data->id;
    open_display();
    /* 0 is NIM_ADD, 2 NIM_DELETE and 4 NIM_SETVERSION; flag 1 is NIF_MESSAGE. */
    if (message == 0 && !same)
    {
        icon.window = data->window;
        icon.id = data->id;
        icon.message = data->flags & 1 ? data->message : 0;
        icon.version = 0;
        icon.added = 1;
        XMapWindow(display, square);
    }
    else if (message == 2 && same)
    {
        icon.added = 0;
        XUnmapWindow(display, square);
    }
    else if (message == 4 && same)
    {
        icon.version = data->version;
    }
    else
    {
        return 0;
    }
    XFlush(display);
    return 1;
}

int Shell_NotifyIconGetRect(NOTIFYICONIDENTIFIER *id, RECT *rect)
{
    if (!icon.added || icon.window != id->window || icon.id != id->id) return (int)0x80004005;
    return GetWindowRect(square, rect) ? 0 : (int)0x80004005;
}
