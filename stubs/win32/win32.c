/* Stand-in for the user32.dll and gdi32.dll functions that ImageSearchClass calls, over Xlib and XTest:
   it moves the pointer, presses and releases the left or right button and reports the screen's size. */
#include <X11/Xlib.h>
#include <X11/extensions/XTest.h>

static Display *display(void)
{
    static Display *opened;
    if (!opened)
        opened = XOpenDisplay(NULL);
    return opened;
}

int SetCursorPos(int x, int y)
{
    XTestFakeMotionEvent(display(), -1, x, y, CurrentTime);
    XFlush(display());
    return 1;
}

/* MOUSEEVENTF_LEFTDOWN 0x02, LEFTUP 0x04, RIGHTDOWN 0x08, RIGHTUP 0x10, at the pointer. */
void mouse_event(unsigned int flags, unsigned int dx, unsigned int dy, unsigned int buttons, unsigned int extra)
{
    if (flags & 0x02) XTestFakeButtonEvent(display(), 1, True, CurrentTime);
    if (flags & 0x04) XTestFakeButtonEvent(display(), 1, False, CurrentTime);
    if (flags & 0x08) XTestFakeButtonEvent(display(), 3, True, CurrentTime);
    if (flags & 0x10) XTestFakeButtonEvent(display(), 3, False, CurrentTime);
    XFlush(display());
}

/* DESKTOPVERTRES 117 and DESKTOPHORZRES 118: the default screen's height and width. */
int GetDeviceCaps(void *hdc, int index)
{
    Display *d = display();
    if (index == 117) return DisplayHeight(d, DefaultScreen(d));
    if (index == 118) return DisplayWidth(d, DefaultScreen(d));
    return 0;
}
