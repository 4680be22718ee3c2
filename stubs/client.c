/* Stand-in poker client, over X11: not a poker client. It opens one top-level window per
 * argument pair "Title" WxH+X+Y, named like a client's (WM_NAME, _NET_WM_NAME, _NET_WM_PID),
 * and lives until killed. With --ratio R it answers each resize by taking the largest size of
 * ratio R inside the one it was given, as a client that imposes its proportions does.
 * Built as bin/winamax and bin/pokerstars: the process name is what Poker Mosaic recognises. */
#include <X11/Xlib.h>
#include <X11/Xatom.h>
#include <math.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

int main(int argc, char **argv)
{
    double ratio = 0;
    int first = 1;
    if (argc > 2 && strcmp(argv[1], "--ratio") == 0) { ratio = atof(argv[2]); first = 3; }
    Display *dpy = XOpenDisplay(NULL);
    if (!dpy || (argc - first) % 2 != 0)
    {
        fprintf(stderr, "usage: %s [--ratio R] \"Title\" WxH+X+Y ...\n", argv[0]);
        return 2;
    }
    Atom utf8 = XInternAtom(dpy, "UTF8_STRING", False);
    long pid = getpid();
    for (int i = first; i + 1 < argc; i += 2)
    {
        unsigned int w, h; int x, y;
        if (sscanf(argv[i + 1], "%ux%u+%d+%d", &w, &h, &x, &y) != 4) { fprintf(stderr, "bad geometry %s\n", argv[i + 1]); return 2; }
        Window win = XCreateSimpleWindow(dpy, DefaultRootWindow(dpy), x, y, w, h, 0, 0, WhitePixel(dpy, DefaultScreen(dpy)));
        XStoreName(dpy, win, argv[i]);
        XChangeProperty(dpy, win, XInternAtom(dpy, "_NET_WM_NAME", False), utf8, 8, PropModeReplace,
                        (unsigned char *)argv[i], (int)strlen(argv[i]));
        XChangeProperty(dpy, win, XInternAtom(dpy, "_NET_WM_PID", False), XA_CARDINAL, 32, PropModeReplace,
                        (unsigned char *)&pid, 1);
        XSelectInput(dpy, win, StructureNotifyMask);
        XMapWindow(dpy, win);
    }
    XFlush(dpy);
    for (;;)
    {
        XEvent e;
        XNextEvent(dpy, &e);
        if (e.type != ConfigureNotify || ratio <= 0) continue;
        double w = e.xconfigure.width, h = e.xconfigure.height;
        // Within one pixel of height of the ratio, the size is kept.
        if (fabs(w - h * ratio) <= ratio) continue;
        if (w > h * ratio) w = floor(h * ratio);
        else h = floor(w / ratio);
        XResizeWindow(dpy, e.xconfigure.window, (unsigned int)w, (unsigned int)h);
        XFlush(dpy);
    }
}
