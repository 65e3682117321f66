/* X error handling shared by the desktop, overlay and clipboard connections. */
#define _GNU_SOURCE
#include "platform.h"
#include <pthread.h>
#include <stdlib.h>

__thread int px_error;
/* Recursive: px_close holds it while XCloseDisplay may call the handler. */
static pthread_mutex_t lock = PTHREAD_RECURSIVE_MUTEX_INITIALIZER_NP;
static Display *ours[64];
static XErrorHandler previous;

static int mine(Display *d)
{
    int found = 0;
    pthread_mutex_lock(&lock);
    for (int i = 0; i < 64; i++) found |= ours[i] == d;
    pthread_mutex_unlock(&lock);
    return found;
}

/* Errors on our connections are recorded; others go to the handler that was there before. */
static int handler(Display *d, XErrorEvent *e)
{
    if (mine(d)) { px_error = e->error_code ? e->error_code : 1; return 0; }
    return previous ? previous(d, e) : 0;
}

Display *px_open(void)
{
    const char *name = getenv("DISPLAY");
    if (!name || !*name) return NULL;
    Display *d = XOpenDisplay(name);
    if (!d) return NULL;
    pthread_mutex_lock(&lock);
    int slot = -1;
    for (int i = 0; i < 64 && slot < 0; i++) if (!ours[i]) slot = i;
    if (slot >= 0) ours[slot] = d;
    /* Installed once; a handler set later by the toolkit may replace it, which only logs. */
    static int installed;
    if (slot >= 0 && !installed) { previous = XSetErrorHandler(handler); installed = 1; }
    pthread_mutex_unlock(&lock);
    if (slot < 0) { XCloseDisplay(d); return NULL; }
    return d;
}

void px_close(Display *d)
{
    if (!d) return;
    pthread_mutex_lock(&lock);
    XCloseDisplay(d);
    for (int i = 0; i < 64; i++) if (ours[i] == d) ours[i] = NULL;
    pthread_mutex_unlock(&lock);
}

int px_ok(Display *d)
{
    XSync(d, False);
    return !px_error;
}
