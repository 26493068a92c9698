/* Stand-in for the few user32.dll (Windows window manager) calls the NOx client makes, so that
 * its code runs under Mono on Linux, where Mono loads this library as libuser32.so for
 * "user32.dll". Mono's WinForms draws its own windows, so there is no native window to act on:
 * each call does the plain work that is possible here and reports success. */
#include <stdint.h>
#include <string.h>

/* The GDI icon handles Mono's Bitmap.GetHicon hands out are owned by libgdiplus; there is
 * nothing to free here. */
int DestroyIcon(void *icon) { return icon != 0; }

/* Scroll-position and redraw messages to the rules editor: the point is left as read (no
 * scrolling), and every message answers 0. */
intptr_t SendMessageW(void *window, int message, intptr_t wparam, intptr_t lparam) {
    (void)window; (void)message; (void)wparam; (void)lparam;
    return 0;
}

/* Registered messages live in 0xC000..0xFFFF; the same name gives the same id in this
 * process, as on Windows. */
#define MAX_NAMES 64
static uint16_t names[MAX_NAMES][128];
static int count;

unsigned int RegisterWindowMessageW(const uint16_t *name) {
    int i, n = 0;
    if (!name) return 0;
    while (name[n] && n < 127) n++;
    for (i = 0; i < count; i++)
        if (memcmp(names[i], name, (n + 1) * sizeof(uint16_t)) == 0) return 0xC000 + i;
    if (count == MAX_NAMES) return 0;
    memcpy(names[count], name, n * sizeof(uint16_t));
    names[count][n] = 0;
    return 0xC000 + count++;
}

/* The broadcast to another instance's window cannot cross processes here. */
int PostMessageW(void *window, unsigned int message, intptr_t wparam, intptr_t lparam) {
    (void)window; (void)wparam; (void)lparam;
    return message != 0;
}
