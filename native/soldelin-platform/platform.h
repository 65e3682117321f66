/* Shared helpers of libsoldelin-platform. */
#pragma once
#include <stdint.h>
#include <X11/Xlib.h>

#define API __attribute__((visibility("default")))

/* Opens $DISPLAY and registers it, so X errors on it are recorded instead of ending the process. */
Display *px_open(void);
void px_close(Display *d);
/* Set by the error handler in the thread that received the error; reset it before a checked step. */
extern __thread int px_error;
/* XSync, then 1 if no X error arrived since px_error was reset. */
int px_ok(Display *d);
