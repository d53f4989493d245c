/*
 * Stand-in for Windows' user32.dll on Linux with X11: the two calls of the helper's window
 * watcher. The foreground window is the window that has the input focus, and its process is the
 * window's _NET_WM_PID. X errors, such as a window closed between the two calls, are ignored.
 */
#include <X11/Xatom.h>
#include <X11/Xlib.h>

static Display *display;

static int ignore_error(Display *d, XErrorEvent *e) { (void)d; (void)e; return 0; }

static Display *open_display(void)
{
    if (!display) {
        XSetErrorHandler(ignore_error);
        display = XOpenDisplay(NULL);
    }
    return display;
}

/* The focused window; 0 without a display, or when the focus is None or PointerRoot. */
void *GetForegroundWindow(void)
{
    Window window;
    int revert;
    if (!open_display()) return 0;
    XGetInputFocus(display, &window, &revert);
    return window == None || window == PointerRoot ? 0 : (void *)window;
}

/* Sets *pid to the window's _NET_WM_PID, 0 where it has none; returns 0 for the thread. */
unsigned int GetWindowThreadProcessId(void *window, unsigned int *pid)
{
    Atom type;
    int format;
    unsigned long count, after;
    unsigned char *data = 0;
    *pid = 0;
    if (window && open_display()
        && XGetWindowProperty(display, (Window)window, XInternAtom(display, "_NET_WM_PID", False), 0, 1,
                              False, XA_CARDINAL, &type, &format, &count, &after, &data) == Success
        && data) {
        if (count == 1 && format == 32) *pid = (unsigned int)*(unsigned long *)data;
        XFree(data);
    }
    return 0;
}
