/* Stand-in for the Windows window manager calls that the overlays make (ReleaseCapture,
 * SendMessage, GetWindowLong, SetWindowLong), which Mono's own user32 lacks. Built to
 * libuser32.so beside the exe, where Mono finds it for DllImport("user32.dll"). There is no
 * native move loop: SendMessage is accepted and does nothing; the window styles set are kept
 * per window and index, so GetWindowLong reads back what SetWindowLong stored. */
#include <stdint.h>

#define SLOTS 256
static struct { intptr_t hwnd; int index; int value; } styles[SLOTS];
static int used;

static int find(intptr_t hwnd, int index)
{
    for (int i = 0; i < used; i++)
        if (styles[i].hwnd == hwnd && styles[i].index == index) return i;
    return -1;
}

int ReleaseCapture(void) { return 1; }

intptr_t SendMessage(intptr_t hwnd, int msg, intptr_t wparam, intptr_t lparam) { return 0; }

int GetWindowLong(intptr_t hwnd, int index)
{
    int i = find(hwnd, index);
    return i < 0 ? 0 : styles[i].value;
}

int SetWindowLong(intptr_t hwnd, int index, int value)
{
    int i = find(hwnd, index);
    if (i < 0) {
        if (used == SLOTS) return 0;
        i = used++;
        styles[i].hwnd = hwnd;
        styles[i].index = index;
        styles[i].value = 0;
    }
    int previous = styles[i].value;
    styles[i].value = value;
    return previous;
}
