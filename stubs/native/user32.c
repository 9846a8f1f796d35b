/*
 * Stand-in for the Windows user32.dll entry points that MiteFen's WinAPI class imports, for
 * running under Mono on Linux (mapped by MiteFen.dll.config). Mono's WinForms use X11 window ids
 * as control handles; a form's Handle is its client window, whose parent is the form's
 * top-level ("whole") window. The work is done through libX11 on a connection of our own.
 */
#include <stdint.h>
#include <string.h>
#include <pthread.h>
#include <X11/Xlib.h>
#include <X11/Xutil.h>
#include <X11/Xatom.h>
#include <X11/XKBlib.h>
#include <X11/keysym.h>

#define GWL_HWNDPARENT (-8)

static Display *display;
static int display_tried;
static int x_error;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static int (*previous_handler)(Display *, XErrorEvent *);

static int on_x_error(Display *d, XErrorEvent *e)
{
    if (d == display) {
        x_error = 1;
        return 0;
    }
    return previous_handler ? previous_handler(d, e) : 0;
}

/* Locks and opens the display; X errors on our connection are recorded, not fatal. */
static Display *begin(void)
{
    pthread_mutex_lock(&lock);
    if (!display_tried) {
        display_tried = 1;
        display = XOpenDisplay(NULL);
    }
    if (!display) {
        pthread_mutex_unlock(&lock);
        return NULL;
    }
    x_error = 0;
    previous_handler = XSetErrorHandler(on_x_error);
    return display;
}

static int end(void)
{
    int ok;
    XSync(display, False);
    ok = !x_error;
    XSetErrorHandler(previous_handler);
    pthread_mutex_unlock(&lock);
    return ok;
}

static Window parent_of(Display *d, Window w, Window *root)
{
    Window parent = 0, *children = NULL;
    unsigned int n = 0;
    *root = 0;
    if (!XQueryTree(d, w, root, &parent, &children, &n))
        return 0;
    if (children)
        XFree(children);
    return parent;
}

/* The window that holds the frame of w: its parent, unless w is itself top-level. */
static Window whole_of(Display *d, Window w)
{
    Window root, parent = parent_of(d, w, &root);
    return parent && parent != root ? parent : w;
}

/* The ancestor of w that is a child of the root window. */
static Window toplevel_of(Display *d, Window w)
{
    Window root, parent;
    while ((parent = parent_of(d, w, &root)) && parent != root)
        w = parent;
    return parent ? w : 0;
}

/* The handle Mono gives a top-level window: its first (client) child. */
static Window client_of(Display *d, Window w)
{
    Window root, parent, *children = NULL, result = w;
    unsigned int n = 0;
    if (w && XQueryTree(d, w, &root, &parent, &children, &n) && n > 0)
        result = children[0];
    if (children)
        XFree(children);
    return result;
}

typedef struct { int32_t left, top, right, bottom; } RECT;

int GetWindowRect(void *hwnd, RECT *rect)
{
    Display *d = begin();
    XWindowAttributes attr;
    Window child, frame;
    int x = 0, y = 0, ok;
    if (!d)
        return 0;
    frame = whole_of(d, (Window)hwnd);
    ok = frame && XGetWindowAttributes(d, frame, &attr)
        && XTranslateCoordinates(d, frame, attr.root, 0, 0, &x, &y, &child);
    ok = end() && ok;
    if (ok) {
        rect->left = x;
        rect->top = y;
        rect->right = x + attr.width;
        rect->bottom = y + attr.height;
    }
    return ok;
}

int SetForegroundWindow(void *hwnd)
{
    Display *d = begin();
    XWindowAttributes attr;
    Window top;
    if (!d)
        return 0;
    top = toplevel_of(d, (Window)hwnd);
    if (top) {
        XEvent ev;
        XRaiseWindow(d, top);
        /* Ask a window manager, if one runs, to activate the window. */
        memset(&ev, 0, sizeof ev);
        ev.xclient.type = ClientMessage;
        ev.xclient.window = top;
        ev.xclient.message_type = XInternAtom(d, "_NET_ACTIVE_WINDOW", False);
        ev.xclient.format = 32;
        ev.xclient.data.l[0] = 2;
        XSendEvent(d, DefaultRootWindow(d), False,
            SubstructureRedirectMask | SubstructureNotifyMask, &ev);
        if (XGetWindowAttributes(d, (Window)hwnd, &attr) && attr.map_state == IsViewable)
            XSetInputFocus(d, (Window)hwnd, RevertToParent, CurrentTime);
    }
    return end() && top;
}

void *GetForegroundWindow(void)
{
    Display *d = begin();
    Window focus = 0, result = 0;
    int revert;
    if (!d)
        return NULL;
    XGetInputFocus(d, &focus, &revert);
    if (focus != None && focus != PointerRoot)
        result = client_of(d, toplevel_of(d, focus));
    if (!end())
        result = 0;
    return (void *)result;
}

intptr_t GetWindowLongPtrW(void *hwnd, int index)
{
    Display *d;
    Window owner = 0, top, result = 0;
    if (index != GWL_HWNDPARENT)
        return 0;
    if (!(d = begin()))
        return 0;
    top = toplevel_of(d, (Window)hwnd);
    if (top && XGetTransientForHint(d, top, &owner) && owner)
        result = client_of(d, owner);
    if (!end())
        result = 0;
    return (intptr_t)result;
}

intptr_t GetWindowLongW(void *hwnd, int index)
{
    return GetWindowLongPtrW(hwnd, index);
}

/* GWL_HWNDPARENT sets the owner (WM_TRANSIENT_FOR) and returns the previous one. */
intptr_t SetWindowLongPtrW(void *hwnd, int index, intptr_t value)
{
    Display *d;
    Window top, owner;
    intptr_t previous;
    if (index != GWL_HWNDPARENT)
        return 0;
    previous = GetWindowLongPtrW(hwnd, index);
    if (!(d = begin()))
        return 0;
    top = toplevel_of(d, (Window)hwnd);
    if (top) {
        owner = value ? toplevel_of(d, (Window)value) : 0;
        if (owner)
            XSetTransientForHint(d, top, owner);
        else
            XDeleteProperty(d, top, XA_WM_TRANSIENT_FOR);
    }
    end();
    return previous;
}

intptr_t SetWindowLongW(void *hwnd, int index, intptr_t value)
{
    return SetWindowLongPtrW(hwnd, index, value);
}

/* X redraws each window by itself; there is nothing to hold back. */
int LockWindowUpdate(void *hwnd)
{
    (void)hwnd;
    return 1;
}

/* The X keysym of the key that a Windows virtual-key code names (US key positions). */
static KeySym keysym_of(unsigned int vk)
{
    if (vk >= 'A' && vk <= 'Z')
        return XK_a + (vk - 'A');
    if (vk >= '0' && vk <= '9')
        return XK_0 + (vk - '0');
    switch (vk) {
    case 0x20: return XK_space;
    case 0xBA: return XK_semicolon;
    case 0xBB: return XK_equal;
    case 0xBC: return XK_comma;
    case 0xBD: return XK_minus;
    case 0xBE: return XK_period;
    case 0xBF: return XK_slash;
    case 0xC0: return XK_grave;
    case 0xDB: return XK_bracketleft;
    case 0xDC: return XK_backslash;
    case 0xDD: return XK_bracketright;
    case 0xDE: return XK_apostrophe;
    case 0xE2: return XK_less;
    }
    return NoSymbol;
}

/* Keys that type the same character on every layout. */
static unsigned int fixed_char(unsigned int vk)
{
    static const char numpad[] = "0123456789*+\0-./";
    if (vk >= 0x60 && vk <= 0x6F)
        return (unsigned char)numpad[vk - 0x60];
    switch (vk) {
    case 0x08: return '\b';
    case 0x09: return '\t';
    case 0x0D: return '\r';
    case 0x1B: return 0x1B;
    }
    return 0;
}

static unsigned int unicode_of(KeySym ks)
{
    if ((ks >= 0x20 && ks <= 0x7E) || (ks >= 0xA0 && ks <= 0xFF))
        return (unsigned int)ks;
    if (ks >= 0x1000100 && ks <= 0x110FFFF)
        return (unsigned int)(ks - 0x1000000);
    return 0;
}

/* The character that the key types with the Shift and Caps Lock state given, on the X
   server's keyboard map. */
int ToUnicode(unsigned int vk, unsigned int scan, const unsigned char *state,
    uint16_t *buffer, int size, unsigned int flags)
{
    unsigned int ch = fixed_char(vk & 0xFF);
    (void)scan;
    (void)flags;
    if (!ch) {
        KeySym ks = keysym_of(vk & 0xFF), lower, upper;
        Display *d;
        int shift = (state[0x10] | state[0xA0] | state[0xA1]) & 0x80;
        if (ks == NoSymbol || !(d = begin()))
            return 0;
        {
            KeyCode code = XKeysymToKeycode(d, ks);
            ks = code ? XkbKeycodeToKeysym(d, code, 0, shift ? 1 : 0) : NoSymbol;
        }
        end();
        if (state[0x14] & 0x01) {
            XConvertCase(ks, &lower, &upper);
            if (lower != upper)
                ks = ks == lower ? upper : lower;
        }
        ch = unicode_of(ks);
    }
    if (!ch || size < 1 || ch > 0xFFFF)
        return 0;
    buffer[0] = (uint16_t)ch;
    if (size > 1)
        buffer[1] = 0;
    return 1;
}
