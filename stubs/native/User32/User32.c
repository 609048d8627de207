/*
 * Stand-in for the two window functions of the Windows user library that View3D calls, over
 * Xlib: FindWindow finds a top-level window by its title, SendMessageA with WM_CLOSE asks that
 * window to close (WM_DELETE_WINDOW), as the window manager's close button does.
 */
#include <stdint.h>
#include <string.h>
#include <X11/Xlib.h>
#include <X11/Xutil.h>

#define WM_CLOSE 16

static Display *display;

static Display *open_display(void)
{
    if (display == NULL)
        display = XOpenDisplay(NULL);
    return display;
}

static Window find_by_title(Display *dpy, Window window, const char *title)
{
    char *name = NULL;
    Window found = 0, root, parent, *children = NULL;
    unsigned int count, i;

    if (XFetchName(dpy, window, &name) && name != NULL) {
        int same = strcmp(name, title) == 0;
        XFree(name);
        if (same)
            return window;
    }
    if (!XQueryTree(dpy, window, &root, &parent, &children, &count))
        return 0;
    for (i = 0; i < count && found == 0; i++)
        found = find_by_title(dpy, children[i], title);
    if (children != NULL)
        XFree(children);
    return found;
}

intptr_t FindWindow(const char *lpClassName, const char *lpWindowName)
{
    Display *dpy = open_display();
    (void)lpClassName;
    if (dpy == NULL || lpWindowName == NULL)
        return 0;
    return (intptr_t)find_by_title(dpy, DefaultRootWindow(dpy), lpWindowName);
}

int SendMessageA(intptr_t hWnd, int msg, int wParam, int lParam)
{
    Display *dpy = open_display();
    XEvent event;
    (void)wParam;
    (void)lParam;
    if (dpy == NULL || hWnd == 0 || msg != WM_CLOSE)
        return 0;
    memset(&event, 0, sizeof(event));
    event.xclient.type = ClientMessage;
    event.xclient.window = (Window)hWnd;
    event.xclient.message_type = XInternAtom(dpy, "WM_PROTOCOLS", False);
    event.xclient.format = 32;
    event.xclient.data.l[0] = (long)XInternAtom(dpy, "WM_DELETE_WINDOW", False);
    event.xclient.data.l[1] = CurrentTime;
    XSendEvent(dpy, (Window)hWnd, False, NoEventMask, &event);
    XFlush(dpy);
    return 0;
}
