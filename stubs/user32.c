/* Stand-in for user32.dll, the Windows window functions, on the X display in $DISPLAY.
 * A window handle is an X window id. Only the calls that CustomInstaller makes are here. */
#include <stdint.h>
#include <string.h>
#include <X11/Xlib.h>
#include <X11/Xutil.h>

static int failed;
static XErrorHandler previous; /* the process's own handler, such as Windows Forms' */

static int ignore_error(Display *display, XErrorEvent *error)
{
    failed = 1;
    return 0;
}

static Display *open_display(void)
{
    previous = XSetErrorHandler(ignore_error);
    failed = 0;
    return XOpenDisplay(NULL);
}

static int close_display(Display *display)
{
    XSync(display, False);
    XCloseDisplay(display);
    XSetErrorHandler(previous);
    return !failed;
}

static Window find(Display *display, Window parent, const char *className, const char *windowName)
{
    Window root, up, *children = NULL, found = 0;
    unsigned int count = 0;
    XClassHint hint;
    char *name = NULL;
    if (XGetClassHint(display, parent, &hint)) {
        if (strcmp(hint.res_class, className) == 0
            && (!windowName || (XFetchName(display, parent, &name) && strcmp(name, windowName) == 0)))
            found = parent;
        if (name)
            XFree(name);
        XFree(hint.res_name);
        XFree(hint.res_class);
    }
    if (!found && XQueryTree(display, parent, &root, &up, &children, &count))
        for (unsigned int i = 0; i < count && !found; i++)
            found = find(display, children[i], className, windowName);
    if (children)
        XFree(children);
    return found;
}

intptr_t FindWindow(const char *className, const char *windowName)
{
    Display *display = open_display();
    Window found = 0;
    if (!display)
        return 0;
    found = find(display, DefaultRootWindow(display), className, windowName);
    close_display(display);
    return (intptr_t)found;
}

int ShowWindow(intptr_t window, uint32_t show)
{
    Display *display = window ? open_display() : NULL;
    if (!display)
        return 0;
    if (show == 0)
        XUnmapWindow(display, (Window)window);
    else
        XMapWindow(display, (Window)window);
    return close_display(display);
}

int BringWindowToTop(intptr_t window)
{
    Display *display = window ? open_display() : NULL;
    if (!display)
        return 0;
    XRaiseWindow(display, (Window)window);
    return close_display(display);
}

int SetForegroundWindow(intptr_t window)
{
    Display *display = window ? open_display() : NULL;
    if (!display)
        return 0;
    XRaiseWindow(display, (Window)window);
    XSetInputFocus(display, (Window)window, RevertToParent, CurrentTime);
    return close_display(display);
}
