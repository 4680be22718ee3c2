/* Stand-in for Windows' user32.dll, over X11: not Windows, only the entry points that
 * WindowService and HotKeys import, doing their work on the X server of $DISPLAY.
 * Top-level windows are the root window's children (no window manager under Xvfb) and an
 * HWND is the X window id. Mono finds this file as libuser32.so through LD_LIBRARY_PATH. */
#include <X11/Xlib.h>
#include <X11/Xatom.h>
#include <X11/Xutil.h>
#include <ctype.h>
#include <iconv.h>
#include <poll.h>
#include <pthread.h>
#include <stdint.h>
#include <string.h>

typedef int BOOL;
typedef struct { int left, top, right, bottom; } RECT;
typedef BOOL (*WNDENUMPROC)(Window hwnd, intptr_t lparam);

static Display *dpy;        /* window calls, from the program's thread */
static Display *keys;       /* hot keys: grabbed and read by the listener thread */
static pthread_mutex_t keys_lock = PTHREAD_MUTEX_INITIALIZER;
static int (*previous_handler)(Display *, XErrorEvent *);
static int last_error;

/* Errors of our own connections (a window that is gone, a key already grabbed) are ours;
 * every other goes to the handler that was there before, Mono's. */
static int on_error(Display *d, XErrorEvent *e)
{
    if (d == dpy || d == keys) { last_error = e->error_code; return 0; }
    return previous_handler ? previous_handler(d, e) : 0;
}

static void take_errors(void)
{
    int (*current)(Display *, XErrorEvent *) = XSetErrorHandler(on_error);
    if (current != on_error) previous_handler = current;
}

static Display *display(void)
{
    if (!dpy) dpy = XOpenDisplay(NULL);
    take_errors();
    return dpy;
}

static BOOL attributes(Window w, XWindowAttributes *a)
{
    if (!display() || !w) return 0;
    last_error = 0;
    Status ok = XGetWindowAttributes(dpy, w, a);
    return ok && !last_error;
}

static unsigned char *property(Window w, const char *name, Atom type, unsigned long *count)
{
    Atom actual; int format; unsigned long after; unsigned char *data = NULL;
    *count = 0;
    if (!display()) return NULL;
    if (XGetWindowProperty(dpy, w, XInternAtom(dpy, name, False), 0, 65536, False, type,
                           &actual, &format, count, &after, &data) != Success || !data) return NULL;
    return data;
}

/* Converts text to UTF-16 into out (cap units, NUL included); returns the units written. */
static int to_utf16(const char *text, size_t length, const char *charset, uint16_t *out, int cap)
{
    if (cap <= 0) return 0;
    iconv_t cd = iconv_open("UTF-16LE", charset);
    char *in = (char *)text, *to = (char *)out;
    size_t left = (size_t)(cap - 1) * 2;
    iconv(cd, &in, &length, &to, &left);
    iconv_close(cd);
    int units = (int)((uint16_t *)to - out);
    out[units] = 0;
    return units;
}

static int title(Window w, uint16_t *out, int cap)
{
    unsigned long n; int units = 0;
    if (!display()) return 0;
    unsigned char *utf8 = property(w, "_NET_WM_NAME", XInternAtom(dpy, "UTF8_STRING", False), &n);
    if (utf8) units = to_utf16((char *)utf8, n, "UTF-8", out, cap);
    else
    {
        char *name = NULL;
        if (XFetchName(dpy, w, &name) && name) units = to_utf16(name, strlen(name), "ISO-8859-1", out, cap);
        if (name) XFree(name);
        else if (cap > 0) out[0] = 0;
    }
    if (utf8) XFree(utf8);
    return units;
}

BOOL EnumWindows(WNDENUMPROC callback, intptr_t lparam)
{
    Window root, parent, *children = NULL; unsigned int n = 0;
    if (!display() || !XQueryTree(dpy, DefaultRootWindow(dpy), &root, &parent, &children, &n)) return 0;
    for (unsigned int i = 0; i < n && callback(children[i], lparam); i++) {}
    if (children) XFree(children);
    return 1;
}

BOOL IsWindow(Window hwnd) { XWindowAttributes a; return attributes(hwnd, &a); }

BOOL IsWindowVisible(Window hwnd) { XWindowAttributes a; return attributes(hwnd, &a) && a.map_state == IsViewable; }

uint32_t GetWindowThreadProcessId(Window hwnd, uint32_t *pid)
{
    unsigned long n;
    unsigned char *data = property(hwnd, "_NET_WM_PID", XA_CARDINAL, &n);
    uint32_t value = data && n ? (uint32_t)((long *)data)[0] : 0;
    if (data) XFree(data);
    if (pid) *pid = value;
    return value;
}

int GetWindowTextLengthW(Window hwnd) { uint16_t buffer[4096]; return title(hwnd, buffer, 4096); }

int GetWindowTextW(Window hwnd, uint16_t *text, int max) { return title(hwnd, text, max); }

int GetClassNameW(Window hwnd, uint16_t *name, int max)
{
    Window owner; XClassHint hint = { NULL, NULL }; int units = 0;
    if (!display() || max <= 0) return 0;
    if (XGetTransientForHint(dpy, hwnd, &owner)) return to_utf16("#32770", 6, "ASCII", name, max);
    if (XGetClassHint(dpy, hwnd, &hint) && hint.res_class)
        units = to_utf16(hint.res_class, strlen(hint.res_class), "ISO-8859-1", name, max);
    else name[0] = 0;
    if (hint.res_name) XFree(hint.res_name);
    if (hint.res_class) XFree(hint.res_class);
    return units;
}

BOOL IsIconic(Window hwnd)
{
    unsigned long n;
    unsigned char *data = property(hwnd, "WM_STATE", AnyPropertyType, &n);
    BOOL iconic = data && n && ((long *)data)[0] == IconicState;
    if (data) XFree(data);
    return iconic;
}

BOOL IsZoomed(Window hwnd)
{
    unsigned long n; int found = 0;
    if (!display()) return 0;
    unsigned char *data = property(hwnd, "_NET_WM_STATE", XA_ATOM, &n);
    Atom vertical = XInternAtom(dpy, "_NET_WM_STATE_MAXIMIZED_VERT", False);
    Atom horizontal = XInternAtom(dpy, "_NET_WM_STATE_MAXIMIZED_HORZ", False);
    for (unsigned long i = 0; data && i < n; i++)
        found |= ((Atom *)data)[i] == vertical ? 1 : ((Atom *)data)[i] == horizontal ? 2 : 0;
    if (data) XFree(data);
    return found == 3;
}

BOOL GetWindowRect(Window hwnd, RECT *rect)
{
    XWindowAttributes a; Window child; int x, y;
    if (!attributes(hwnd, &a) || !XTranslateCoordinates(dpy, hwnd, a.root, 0, 0, &x, &y, &child)) return 0;
    rect->left = x; rect->top = y; rect->right = x + a.width; rect->bottom = y + a.height;
    return 1;
}

/* WindowService always moves and sizes (SWP_NOZORDER | SWP_NOACTIVATE): no flag changes that. */
BOOL SetWindowPos(Window hwnd, Window after, int x, int y, int cx, int cy, unsigned int flags)
{
    XWindowAttributes a;
    (void)after; (void)flags;
    if (!attributes(hwnd, &a)) return 0;
    XMoveResizeWindow(dpy, hwnd, x, y, cx > 0 ? cx : 1, cy > 0 ? cy : 1);
    last_error = 0;
    XSync(dpy, False);
    return !last_error;
}

static BOOL map_raised(Window hwnd, XWindowAttributes *a)
{
    if (!attributes(hwnd, a)) return 0;
    XMapRaised(dpy, hwnd);
    XSync(dpy, False);
    return 1;
}

BOOL ShowWindow(Window hwnd, int command) { XWindowAttributes a; (void)command; return map_raised(hwnd, &a) && a.map_state == IsViewable; }

BOOL SetForegroundWindow(Window hwnd) { XWindowAttributes a; return map_raised(hwnd, &a); }

/* ----- hot keys ----- */

enum { MOD_ALT = 0x1, MOD_CONTROL = 0x2, MOD_SHIFT = 0x4, WM_HOTKEY = 0x0312, MAX_KEYS = 64 };
static struct { Window hwnd; int id; KeyCode code; unsigned int mask; } hot[MAX_KEYS];
static int hot_count;

/* Reads the grabbed key presses and posts WM_HOTKEY the way Mono's X11 driver receives posted
 * messages: a ClientMessage of type _SWF_PostMessageAtom holding (hwnd, message, wParam); HotKeys
 * reads only wParam, the id. */
static void *listen_keys(void *unused)
{
    (void)unused;
    struct pollfd fd = { ConnectionNumber(keys), POLLIN, 0 };
    for (;;)
    {
        poll(&fd, 1, 100);
        pthread_mutex_lock(&keys_lock);
        while (XPending(keys))
        {
            XEvent e;
            XNextEvent(keys, &e);
            if (e.type != KeyPress) continue;
            unsigned int state = e.xkey.state & (ControlMask | Mod1Mask | ShiftMask | Mod4Mask);
            for (int i = 0; i < hot_count; i++)
            {
                if (hot[i].code != e.xkey.keycode || hot[i].mask != state) continue;
                XEvent m = { 0 };
                m.xclient.type = ClientMessage;
                m.xclient.window = hot[i].hwnd;
                m.xclient.message_type = XInternAtom(keys, "_SWF_PostMessageAtom", False);
                m.xclient.format = 32;
                m.xclient.data.l[0] = (long)hot[i].hwnd;
                m.xclient.data.l[1] = WM_HOTKEY;
                m.xclient.data.l[2] = hot[i].id;
                XSendEvent(keys, hot[i].hwnd, False, NoEventMask, &m);
            }
            XFlush(keys);
        }
        pthread_mutex_unlock(&keys_lock);
    }
    return NULL;
}

BOOL RegisterHotKey(Window hwnd, int id, unsigned int modifiers, unsigned int vk)
{
    BOOL ok = 0;
    pthread_mutex_lock(&keys_lock);
    if (!keys && (keys = XOpenDisplay(NULL)))
    {
        pthread_t thread;
        pthread_create(&thread, NULL, listen_keys, NULL);
        pthread_detach(thread);
    }
    take_errors();
    KeyCode code = keys && hot_count < MAX_KEYS ? XKeysymToKeycode(keys, tolower((int)vk)) : 0;
    if (code)
    {
        unsigned int mask = (modifiers & MOD_ALT ? Mod1Mask : 0) | (modifiers & MOD_CONTROL ? ControlMask : 0) |
                            (modifiers & MOD_SHIFT ? ShiftMask : 0);
        last_error = 0;
        XGrabKey(keys, code, mask, DefaultRootWindow(keys), False, GrabModeAsync, GrabModeAsync);
        XSync(keys, False);
        ok = !last_error;
        if (ok)
        {
            hot[hot_count].hwnd = hwnd; hot[hot_count].id = id; hot[hot_count].code = code;
            hot[hot_count].mask = mask;
            hot_count++;
        }
    }
    pthread_mutex_unlock(&keys_lock);
    return ok;
}

BOOL UnregisterHotKey(Window hwnd, int id)
{
    BOOL found = 0;
    pthread_mutex_lock(&keys_lock);
    for (int i = 0; i < hot_count; i++)
    {
        if (hot[i].hwnd != hwnd || hot[i].id != id) continue;
        XUngrabKey(keys, hot[i].code, hot[i].mask, DefaultRootWindow(keys));
        XFlush(keys);
        hot[i] = hot[--hot_count];
        found = 1;
        break;
    }
    pthread_mutex_unlock(&keys_lock);
    return found;
}
