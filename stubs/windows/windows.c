/* Stand-in for the Windows API on machines without Windows: the functions of user32, kernel32, gdi32, dwmapi,
 * iphlpapi, advapi32 and the product's native ArenaDisplayCapture that src/ declares with DllImport and calls,
 * answered over the X server. The build copies it into the exe's folder as lib<name>.so, where Mono looks for
 * <name>.dll. A top-level X window stands for a Windows window; where the X desktop has no counterpart, each
 * function gives the plain answer of a desktop without it. */
#include <X11/Xlib.h>
#include <X11/Xutil.h>
#include <X11/Xatom.h>
#include <X11/keysym.h>
#include <X11/extensions/Xcomposite.h>
#include <X11/extensions/XRes.h>
#include <errno.h>
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <unistd.h>

typedef struct { int32_t left, top, right, bottom; } RECT;
typedef struct { int32_t x, y; } POINT;
typedef int (*WNDENUMPROC)(void *window, void *parameter);

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static Display *display;
static XErrorHandler previousHandler;
static int failed;

/* Extended styles kept per top-level window; a window of this process starts with the overlay's styles
 * (WS_EX_TRANSPARENT | WS_EX_TOOLWINDOW | WS_EX_LAYERED | WS_EX_NOACTIVATE), which Mono hands to nobody. */
#define OWN_STYLE 0x080800A0
#define WS_EX_LAYERED 0x00080000
static struct { Window window; long style; int redirected; } styles[64];
static int styleCount;

static int onError(Display *where, XErrorEvent *error) {
    if (where == display) { failed = 1; return 0; }
    return previousHandler ? previousHandler(where, error) : 0;
}

static Display *open_display(void) {
    if (!display) {
        display = XOpenDisplay(NULL);
        if (display) previousHandler = XSetErrorHandler(onError);
    }
    return display;
}

static Window top_level(Window window) {
    Window root, parent, *children;
    unsigned int count;
    while (window) {
        if (!XQueryTree(display, window, &root, &parent, &children, &count)) return 0;
        if (children) XFree(children);
        if (parent == root || parent == 0) return window;
        window = parent;
    }
    return 0;
}

static unsigned long window_pid(Window window) {
    Atom type; int format; unsigned long items, after; unsigned char *data = NULL; unsigned long pid = 0;
    Atom property = XInternAtom(display, "_NET_WM_PID", False);
    if (XGetWindowProperty(display, window, property, 0, 1, False, XA_CARDINAL, &type, &format, &items, &after, &data) == Success
        && data && items == 1) pid = *(unsigned long *)data;
    if (data) XFree(data);
    if (pid) return pid;
    XResClientIdSpec spec = { window, XRES_CLIENT_ID_PID_MASK };
    long count = 0; XResClientIdValue *values = NULL;
    if (XResQueryClientIds(display, 1, &spec, &count, &values) == Success) {
        for (long i = 0; i < count; i++) {
            pid_t found = XResGetClientPid(&values[i]);
            if (found > 0) pid = (unsigned long)found;
        }
        XResClientIdsDestroy(count, values);
    }
    return pid;
}

static int find_style(Window window) {
    for (int i = 0; i < styleCount; i++) if (styles[i].window == window) return i;
    if (styleCount == 64) return -1;
    styles[styleCount].window = window;
    styles[styleCount].style = window_pid(window) == (unsigned long)getpid() ? OWN_STYLE : 0;
    styles[styleCount].redirected = 0;
    return styleCount++;
}

/* Windows leaves layered windows out of a screen copy: this process's layered window is kept off the screen,
 * drawn only into its own pixmap, so the screen holds what the windows beneath it drew. */
static void keep_layered_off_screen(Window window) {
    int index = find_style(window), event, error;
    if (index < 0 || styles[index].redirected || !(styles[index].style & WS_EX_LAYERED)) return;
    if (window_pid(window) != (unsigned long)getpid() || !XCompositeQueryExtension(display, &event, &error)) return;
    XCompositeRedirectWindow(display, window, CompositeRedirectManual);
    styles[index].redirected = 1;
}

#define BEGIN(fallback) pthread_mutex_lock(&lock); if (!open_display()) { pthread_mutex_unlock(&lock); return fallback; } failed = 0
#define END(value) do { XSync(display, False); pthread_mutex_unlock(&lock); return (value); } while (0)

/* ---- windows ---- */

int EnumWindows(WNDENUMPROC visit, void *parameter) {
    Window root, parent, *children = NULL, *copy = NULL;
    unsigned int count = 0;
    BEGIN(0);
    if (XQueryTree(display, DefaultRootWindow(display), &root, &parent, &children, &count) && count) {
        copy = malloc(sizeof(Window) * count);
        memcpy(copy, children, sizeof(Window) * count);
    }
    if (children) XFree(children);
    pthread_mutex_unlock(&lock);
    /* XQueryTree lists the children bottom first; Windows enumerates the topmost first. */
    for (int i = (int)count - 1; i >= 0; i--) if (!visit((void *)copy[i], parameter)) break;
    free(copy);
    return 1;
}

int IsWindowVisible(void *handle) {
    XWindowAttributes attributes;
    BEGIN(0);
    Window window = top_level((Window)handle);
    int visible = window && XGetWindowAttributes(display, window, &attributes) && attributes.map_state == IsViewable;
    END(visible && !failed);
}

int IsIconic(void *handle) { (void)handle; return 0; }

static int copy_utf16(const char *text, uint16_t *target, int size) {
    int length = 0;
    if (size <= 0) return 0;
    for (const unsigned char *c = (const unsigned char *)text; c && *c && length < size - 1; c++) {
        unsigned int code = *c;
        if (code >= 0xC0) {
            int extra = code >= 0xF0 ? 3 : code >= 0xE0 ? 2 : 1;
            code &= 0x3F >> extra;
            while (extra-- && (c[1] & 0xC0) == 0x80) code = (code << 6) | (*++c & 0x3F);
        }
        target[length++] = code > 0xFFFF ? 0xFFFD : (uint16_t)code;
    }
    target[length] = 0;
    return length;
}

int GetClassName(void *handle, uint16_t *name, int size) {
    XClassHint hint = { NULL, NULL };
    BEGIN(0);
    Window window = top_level((Window)handle);
    int length = window && XGetClassHint(display, window, &hint) ? copy_utf16(hint.res_class, name, size) : copy_utf16("", name, size);
    if (hint.res_name) XFree(hint.res_name);
    if (hint.res_class) XFree(hint.res_class);
    END(length);
}

int GetWindowText(void *handle, uint16_t *text, int size) {
    Atom type; int format; unsigned long items, after; unsigned char *data = NULL; char *plain = NULL;
    BEGIN(0);
    Window window = top_level((Window)handle);
    int length;
    if (window && XGetWindowProperty(display, window, XInternAtom(display, "_NET_WM_NAME", False), 0, 1024, False,
            XInternAtom(display, "UTF8_STRING", False), &type, &format, &items, &after, &data) == Success && data && items)
        length = copy_utf16((char *)data, text, size);
    else if (window && XFetchName(display, window, &plain) && plain) length = copy_utf16(plain, text, size);
    else length = copy_utf16("", text, size);
    if (data) XFree(data);
    if (plain) XFree(plain);
    END(length);
}

int GetClientRect(void *handle, RECT *rect) {
    Window root; int x, y; unsigned int width, height, border, depth;
    BEGIN(0);
    int ok = handle && XGetGeometry(display, (Window)handle, &root, &x, &y, &width, &height, &border, &depth);
    if (ok) { rect->left = rect->top = 0; rect->right = (int32_t)width; rect->bottom = (int32_t)height; }
    END(ok && !failed);
}

int ClientToScreen(void *handle, POINT *point) {
    Window child; int x, y;
    BEGIN(0);
    int ok = handle && XTranslateCoordinates(display, (Window)handle, DefaultRootWindow(display), point->x, point->y, &x, &y, &child);
    if (ok) { point->x = x; point->y = y; }
    END(ok && !failed);
}

int GetWindowRect(void *handle, RECT *rect) {
    Window root, child; int x, y, left, top; unsigned int width, height, border, depth;
    BEGIN(0);
    Window window = top_level((Window)handle);
    int ok = window && XGetGeometry(display, window, &root, &x, &y, &width, &height, &border, &depth)
        && XTranslateCoordinates(display, window, root, 0, 0, &left, &top, &child);
    if (ok) { rect->left = left; rect->top = top; rect->right = left + (int32_t)width; rect->bottom = top + (int32_t)height; }
    END(ok && !failed);
}

uint32_t GetWindowThreadProcessId(void *handle, uint32_t *process) {
    BEGIN(0);
    Window window = top_level((Window)handle);
    unsigned long pid = window ? window_pid(window) : 0;
    if (process) *process = (uint32_t)pid;
    END((uint32_t)pid);
}

void *GetForegroundWindow(void) {
    Window focus; int revert;
    BEGIN(NULL);
    XGetInputFocus(display, &focus, &revert);
    Window window = focus == None || focus == PointerRoot ? 0 : top_level(focus);
    END((void *)window);
}

int SetForegroundWindow(void *handle) {
    BEGIN(0);
    Window window = top_level((Window)handle);
    if (window) { XRaiseWindow(display, window); XSetInputFocus(display, window, RevertToParent, CurrentTime); }
    END(window && !failed);
}

int ShowWindowAsync(void *handle, int command) {
    (void)command;
    BEGIN(0);
    Window window = top_level((Window)handle);
    if (window) XMapWindow(display, window);
    END(window != 0);
}

int SetWindowPos(void *handle, void *after, int x, int y, int width, int height, unsigned int flags) {
    BEGIN(0);
    Window window = top_level((Window)handle);
    if (window) {
        keep_layered_off_screen(window);
        if (!(flags & 0x0002)) XMoveWindow(display, window, x, y);
        if (!(flags & 0x0001) && width > 0 && height > 0) XResizeWindow(display, window, (unsigned)width, (unsigned)height);
        if (flags & 0x0040) XMapWindow(display, window);
        if ((intptr_t)after == -1 || (intptr_t)after == 0) XRaiseWindow(display, window);
    }
    END(window && !failed);
}

int GetWindowLong(void *handle, int index) {
    BEGIN(0);
    Window window = top_level((Window)handle);
    int slot = window && index == -20 ? find_style(window) : -1;
    END(slot < 0 ? 0 : (int)styles[slot].style);
}

intptr_t GetWindowLongPtr(void *handle, int index) { return GetWindowLong(handle, index); }

int SetWindowLong(void *handle, int index, int value) {
    BEGIN(0);
    Window window = top_level((Window)handle);
    int slot = window && index == -20 ? find_style(window) : -1, previous = 0;
    if (slot >= 0) { previous = (int)styles[slot].style; styles[slot].style = value; keep_layered_off_screen(window); }
    if (slot < 0) errno = 1400;
    END(previous);
}

int GetWindowDisplayAffinity(void *handle, uint32_t *affinity) { (void)handle; *affinity = 0; return 1; }

int GetLayeredWindowAttributes(void *handle, uint32_t *color, uint8_t *alpha, uint32_t *flags) {
    (void)handle; *color = 0; *alpha = 0; *flags = 0; return 0;
}

int GetWindowRgn(void *handle, void *region) { (void)handle; (void)region; return 0; }

int GetSystemMetrics(int index) { return index == 80 ? 1 : 0; }

void *SetThreadDpiAwarenessContext(void *context) { (void)context; return (void *)(intptr_t)-1; }

/* ---- keys ---- */

short GetAsyncKeyState(int key) {
    char keys[32]; Window root, child; int rootX, rootY, x, y; unsigned int mask = 0;
    BEGIN(0);
    int down = 0;
    if (key == 0x01) {
        XQueryPointer(display, DefaultRootWindow(display), &root, &child, &rootX, &rootY, &x, &y, &mask);
        down = (mask & Button1Mask) != 0;
    } else {
        KeySym symbols[2] = { key == 0x09 ? XK_Tab : key == 0x11 ? XK_Control_L : NoSymbol, key == 0x11 ? XK_Control_R : NoSymbol };
        XQueryKeymap(display, keys);
        for (int i = 0; i < 2; i++) {
            KeyCode code = symbols[i] == NoSymbol ? 0 : XKeysymToKeycode(display, symbols[i]);
            if (code && (keys[code / 8] & (1 << (code % 8)))) down = 1;
        }
    }
    END(down ? (short)0x8000 : 0);
}

/* ---- regions (gdi32): no window has a region here ---- */

void *CreateRectRgn(int left, int top, int right, int bottom) {
    RECT *region = malloc(sizeof(RECT));
    if (region) { region->left = left; region->top = top; region->right = right; region->bottom = bottom; }
    return region;
}

int RectInRegion(void *handle, RECT *rect) {
    RECT *region = handle;
    return region && rect->left < region->right && rect->right > region->left && rect->top < region->bottom && rect->bottom > region->top;
}

int DeleteObject(void *handle) { free(handle); return 1; }

/* ---- dwmapi: no desktop window manager ---- */

int DwmGetWindowAttribute(void *handle, uint32_t attribute, void *value, uint32_t size) {
    (void)handle; (void)attribute; (void)value; (void)size; return (int)0x80263001;
}

/* ---- kernel32 ---- */

int QueryPerformanceCounter(int64_t *value) {
    struct timespec now;
    clock_gettime(CLOCK_MONOTONIC, &now);
    *value = (int64_t)now.tv_sec * 10000000 + now.tv_nsec / 100;
    return 1;
}

uint32_t GetCurrentProcessId(void) { return (uint32_t)getpid(); }

void *OpenProcess(uint32_t access, int inherit, uint32_t process) {
    (void)access; (void)inherit; (void)process; errno = 5; return NULL;
}

/* ---- iphlpapi: no TCP owner table ---- */

uint32_t GetExtendedTcpTable(void *table, int *size, int sort, int family, int tableClass, uint32_t reserved) {
    (void)table; (void)size; (void)sort; (void)family; (void)tableClass; (void)reserved; return 50;
}

/* ---- ArenaDisplayCapture: copies an area of the screen ---- */

typedef struct {
    int32_t stage, width, height, rotation, vendor, device;
    RECT monitor;
    uint64_t frameTime;
} DisplayInfo;

void *CreateDisplayCapture(void) { return malloc(1); }

void DestroyDisplayCapture(void *handle) { free(handle); }

int CaptureDisplay(void *handle, void *window, RECT area, uint8_t *pixels, int stride, DisplayInfo *info) {
    (void)handle; (void)window;
    memset(info, 0, sizeof *info);
    BEGIN((int)0x887A0001);
    Window root = DefaultRootWindow(display);
    Screen *screen = DefaultScreenOfDisplay(display);
    info->width = screen->width; info->height = screen->height;
    info->monitor.right = screen->width; info->monitor.bottom = screen->height;
    info->stage = 1;
    int width = area.right - area.left, height = area.bottom - area.top;
    XImage *image = XGetImage(display, root, area.left, area.top, (unsigned)width, (unsigned)height, AllPlanes, ZPixmap);
    if (!image) END((int)0x887A0001);
    for (int y = 0; y < height; y++) for (int x = 0; x < width; x++) {
        unsigned long pixel = XGetPixel(image, x, y);
        uint8_t *target = pixels + (size_t)y * stride + (size_t)x * 4;
        target[0] = pixel & 0xFF; target[1] = (pixel >> 8) & 0xFF; target[2] = (pixel >> 16) & 0xFF; target[3] = 0xFF;
    }
    XDestroyImage(image);
    int64_t now;
    QueryPerformanceCounter(&now);
    info->frameTime = (uint64_t)now;
    info->stage = 2;
    END(0);
}
