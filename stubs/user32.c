/*
 * Stand-in for the Windows user32.dll, built as libuser32.so for Mono under X11.
 * Only what BackImage calls: GetDC and ReleaseDC open and close the X display that the
 * program shows on (its handle is the "device context"), and GetWindowLong returns what
 * SetWindowLong last stored for a window and index.
 */
#include <stdlib.h>
#include <X11/Xlib.h>

struct word
{
	void *hwnd;
	int index;
	unsigned int value;
	struct word *next;
};

static struct word *words;

void *GetDC(void *hwnd)
{
	return XOpenDisplay(NULL);
}

void *ReleaseDC(void *hwnd, void *hdc)
{
	if (hdc != NULL)
	{
		XCloseDisplay((Display *)hdc);
		return (void *)1;
	}
	return NULL;
}

static struct word *find(void *hwnd, int index)
{
	struct word *w;
	for (w = words; w != NULL; w = w->next)
	{
		if (w->hwnd == hwnd && w->index == index)
			return w;
	}
	return NULL;
}

unsigned int GetWindowLong(void *hwnd, int index)
{
	struct word *w = find(hwnd, index);
	return w != NULL ? w->value : 0;
}

/* Returns the value that was stored before. */
unsigned int SetWindowLong(void *hwnd, int index, unsigned int value)
{
	struct word *w = find(hwnd, index);
	unsigned int old;
	if (w == NULL)
	{
		w = calloc(1, sizeof *w);
		w->hwnd = hwnd;
		w->index = index;
		w->next = words;
		words = w;
	}
	old = w->value;
	w->value = value;
	return old;
}
