/* Stand-in for the user32.dll functions that Program.cs imports, built only off Windows as
 * libuser32.so beside the exe, over Xlib. A window is a top-level X window of the root; its owner
 * is _NET_WM_PID, visible means mapped, iconic means WM_STATE says so. With no window manager,
 * showing and bringing forward both map, raise and focus the window. */
#include <X11/Xlib.h>
#include <X11/Xatom.h>
#include <X11/Xutil.h>

typedef int (*EnumProc)(Window window, void *param);

static int ignore(Display *display, XErrorEvent *error) { return 0; }

static Display *open_display(void)
{
    static Display *display;
    if (!display && (display = XOpenDisplay(NULL))) XSetErrorHandler(ignore);
    return display;
}

/* The first 32-bit item of a property, or -1 when the window has none. */
static long property(Window window, const char *name, Atom type)
{
    Atom actual; int format; unsigned long count, left; unsigned char *data = NULL; long value = -1;
    Display *display = open_display();
    if (display && XGetWindowProperty(display, window, XInternAtom(display, name, False), 0, 1, False,
            type, &actual, &format, &count, &left, &data) == Success && data && count && format == 32)
        value = *(long *)data;
    if (data) XFree(data);
    return value;
}

int EnumWindows(EnumProc callback, void *param)
{
    Window root, parent, *children = NULL; unsigned int count, i;
    Display *display = open_display();
    if (!display || !XQueryTree(display, DefaultRootWindow(display), &root, &parent, &children, &count)) return 0;
    for (i = 0; i < count && callback(children[i], param); i++) ;
    if (children) XFree(children);
    return 1;
}

unsigned int GetWindowThreadProcessId(Window window, unsigned int *pid)
{
    *pid = (unsigned int)property(window, "_NET_WM_PID", XA_CARDINAL);
    return *pid;
}

int IsWindowVisible(Window window)
{
    XWindowAttributes attributes;
    Display *display = open_display();
    return display && XGetWindowAttributes(display, window, &attributes) && attributes.map_state == IsViewable;
}

int IsIconic(Window window) { return property(window, "WM_STATE", AnyPropertyType) == IconicState; }

int SetForegroundWindow(Window window)
{
    Display *display = open_display();
    if (!display) return 0;
    XMapRaised(display, window);
    XSetInputFocus(display, window, RevertToParent, CurrentTime);
    XFlush(display);
    return 1;
}

int ShowWindow(Window window, int command) { return SetForegroundWindow(window); }
