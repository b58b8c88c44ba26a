/*
 * Stand-in for the Windows gdi32.dll, built as libgdi32.so for Mono under X11.
 * Only GetDeviceCaps, for a device context from the user32 stand-in's GetDC (an X display):
 * 118 (DESKTOPHORZRES) and 117 (DESKTOPVERTRES) give the width and height of its default
 * screen; any other index gives 0.
 */
#include <X11/Xlib.h>

int GetDeviceCaps(void *hdc, int index)
{
	Display *display = hdc;
	if (display == NULL)
		return 0;
	if (index == 118)
		return DisplayWidth(display, DefaultScreen(display));
	if (index == 117)
		return DisplayHeight(display, DefaultScreen(display));
	return 0;
}
