/* X11 CLIPBOARD owner for a file list. One Display and one event thread per handle; callers'
 * Offer/Clear run on that thread. A listing comes from the callback on a worker thread, since it
 * may wait for a whole download; the event thread then writes the reply (INCR when large). */
#define _GNU_SOURCE
#include "platform.h"
#include <X11/Xatom.h>
#include <X11/extensions/Xfixes.h>
#include <fcntl.h>
#include <poll.h>
#include <pthread.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <unistd.h>

typedef int (*RuReadUris)(void *state, char *buffer, int32_t capacity);

enum { CLIPBOARD, TARGETS, MULTIPLE, TIMESTAMP, INCR, ATOM_PAIR, URI_LIST, GNOME, UTF8, STAMP, ATOMS };
static char *names[ATOMS] = { "CLIPBOARD", "TARGETS", "MULTIPLE", "TIMESTAMP", "INCR", "ATOM_PAIR",
                              "text/uri-list", "x-special/gnome-copied-files", "UTF8_STRING",
                              "SOLDELIN_TIME" };
#define CAPACITY (8 << 20)          /* largest listing taken from the callback */
#define CHUNK 65536                 /* larger replies go through INCR in pieces of this size */
#define PAIRS 32
#define WORKERS 16

typedef struct Clip Clip;
typedef struct Job {
    struct Job *next;
    Clip *clip;
    Window requestor;
    Atom selection, target, property;
    Time time;
    int multiple, pairs;
    Atom pair[2 * PAIRS];           /* target, property */
    char *listing;
    int length;
} Job;

typedef struct Incr {
    struct Incr *next;
    Window window;
    Atom property, type;
    char *data;
    size_t length, offset;
    time_t deadline;
} Incr;

struct Clip {
    Display *d;
    Window win;
    Atom a[ATOMS];
    int fixes_event;
    RuReadUris read;
    void *state;
    pthread_t thread;
    pthread_mutex_t m, call;
    pthread_cond_t c;
    int wake[2];
    int owned, quit, command, result, workers;
    uint64_t stamp;
    Time owner_time;
    Job *done;
    Incr *incr;
};

static void poke(Clip *c) { (void)!write(c->wake[1], "", 1); }

static Bool own_time(Display *d, XEvent *e, XPointer p)
{
    Clip *c = (Clip *)p;
    return e->type == PropertyNotify && e->xproperty.window == c->win && e->xproperty.atom == c->a[STAMP];
}

/* Takes CLIPBOARD with a real server timestamp, got from a zero-length property append. */
static int offer(Clip *c)
{
    XEvent e;
    XChangeProperty(c->d, c->win, c->a[STAMP], XA_INTEGER, 32, PropModeAppend, NULL, 0);
    XIfEvent(c->d, &e, own_time, (XPointer)c);
    XSetSelectionOwner(c->d, c->a[CLIPBOARD], c->win, e.xproperty.time);
    int ok = XGetSelectionOwner(c->d, c->a[CLIPBOARD]) == c->win;
    pthread_mutex_lock(&c->m);
    c->owned = ok;
    if (ok) c->owner_time = e.xproperty.time;
    pthread_mutex_unlock(&c->m);
    return ok;
}

static void clear(Clip *c)
{
    pthread_mutex_lock(&c->m);
    int owned = c->owned;
    c->owned = 0;
    pthread_mutex_unlock(&c->m);
    if (owned && XGetSelectionOwner(c->d, c->a[CLIPBOARD]) == c->win)
        XSetSelectionOwner(c->d, c->a[CLIPBOARD], None, c->owner_time);
}

static int needs_listing(Clip *c, Atom t) { return t == c->a[URI_LIST] || t == c->a[GNOME] || t == c->a[UTF8]; }

/* The reply for one target, or NULL when refused. Lines of the CRLF listing are rejoined with LF
 * for the GNOME list ("copy" first) and for plain text. */
static char *produce(Clip *c, Job *j, Atom t, Atom *type, int *format, size_t *items)
{
    *format = 8;
    *type = t;
    if (t == c->a[TARGETS]) {
        static const int list[] = { TARGETS, MULTIPLE, TIMESTAMP, URI_LIST, GNOME, UTF8 };
        long *out = malloc(sizeof list / sizeof *list * sizeof(long));
        if (!out) return NULL;
        for (size_t i = 0; i < sizeof list / sizeof *list; i++) out[i] = (long)c->a[list[i]];
        *type = XA_ATOM; *format = 32; *items = sizeof list / sizeof *list;
        return (char *)out;
    }
    if (t == c->a[TIMESTAMP]) {
        long *out = malloc(sizeof(long));
        if (!out) return NULL;
        *out = (long)c->owner_time;
        *type = XA_INTEGER; *format = 32; *items = 1;
        return (char *)out;
    }
    if (!needs_listing(c, t) || !j->listing) return NULL;
    if (t == c->a[URI_LIST]) {
        char *out = malloc((size_t)j->length);
        if (out) memcpy(out, j->listing, (size_t)j->length);
        *items = (size_t)j->length;
        return out;
    }
    char *out = malloc((size_t)j->length + 6), *o = out;
    if (!out) return NULL;
    if (t == c->a[GNOME]) { memcpy(o, "copy\n", 5); o += 5; }
    for (const char *p = j->listing, *end = p + j->length; p < end;) {
        const char *nl = memchr(p, '\n', (size_t)(end - p)), *stop = nl ? nl : end, *next = nl ? nl + 1 : end;
        if (stop > p && stop[-1] == '\r') stop--;
        if (stop > p) {
            if (o > out && o[-1] != '\n') *o++ = '\n';
            memcpy(o, p, (size_t)(stop - p));
            o += stop - p;
        }
        p = next;
    }
    *items = (size_t)(o - out);
    return out;
}

static void notify(Clip *c, Job *j, Atom property)
{
    XEvent e = { .xselection = { .type = SelectionNotify, .display = c->d, .requestor = j->requestor,
                                 .selection = j->selection, .target = j->target,
                                 .property = property, .time = j->time } };
    XSendEvent(c->d, j->requestor, False, NoEventMask, &e);
}

/* Writes every requested property, then tells the requestor. Runs on the event thread. */
static void finish(Clip *c, Job *j)
{
    px_error = 0;
    for (int i = 0; i < j->pairs; i++) {
        Atom type; int format; size_t items = 0;
        char *data = j->pair[2 * i + 1] ? produce(c, j, j->pair[2 * i], &type, &format, &items) : NULL;
        if (data && !j->multiple && format == 8 && items > CHUNK) {
            Incr *x = calloc(1, sizeof *x);
            if (x) {
                long size = (long)items;
                *x = (Incr){ c->incr, j->requestor, j->pair[1], type, data, items, 0, time(NULL) + 30 };
                c->incr = x;
                XSelectInput(c->d, j->requestor, PropertyChangeMask);
                XChangeProperty(c->d, j->requestor, j->pair[1], c->a[INCR], 32, PropModeReplace,
                                (unsigned char *)&size, 1);
                data = NULL;
            } else { free(data); j->pair[1] = None; }
        } else if (data && format == 8 && items > CHUNK) {
            j->pair[2 * i + 1] = None;                 /* no INCR inside MULTIPLE */
        } else if (data) {
            XChangeProperty(c->d, j->requestor, j->pair[2 * i + 1], type, format, PropModeReplace,
                            (unsigned char *)data, (int)items);
        } else j->pair[2 * i + 1] = None;
        free(data);
    }
    if (j->multiple)
        XChangeProperty(c->d, j->requestor, j->property, c->a[ATOM_PAIR], 32, PropModeReplace,
                        (unsigned char *)j->pair, 2 * j->pairs);
    notify(c, j, j->multiple ? j->property : j->pair[1]);
    XSync(c->d, False);                                /* a vanished requestor only gives BadWindow */
    free(j->listing);
    free(j);
}

static void *work(void *p)
{
    Job *j = p;
    Clip *c = j->clip;
    pthread_mutex_lock(&c->m);
    int quit = c->quit;
    pthread_mutex_unlock(&c->m);
    char *buffer = quit ? NULL : malloc(CAPACITY);
    int n = buffer ? c->read(c->state, buffer, CAPACITY) : 0;
    if (n <= 0 || n > CAPACITY) { free(buffer); buffer = NULL; n = 0; }
    j->listing = buffer;
    j->length = n;
    pthread_mutex_lock(&c->m);
    j->next = c->done;
    c->done = j;
    c->workers--;
    pthread_cond_broadcast(&c->c);
    poke(c);                                           /* the pipe lives until workers reach 0 */
    pthread_mutex_unlock(&c->m);
    return NULL;
}

static void request(Clip *c, XSelectionRequestEvent *r)
{
    Job *j = calloc(1, sizeof *j);
    if (!j) return;
    *j = (Job){ .clip = c, .requestor = r->requestor, .selection = r->selection, .target = r->target,
                .property = r->property ? r->property : r->target, .time = r->time };
    pthread_mutex_lock(&c->m);
    int owned = c->owned;
    Time since = c->owner_time;
    pthread_mutex_unlock(&c->m);
    int listing = 0;
    if (r->selection == c->a[CLIPBOARD] && owned && (r->time == CurrentTime || r->time >= since)) {
        if (r->target == c->a[MULTIPLE]) {
            Atom type; int format; unsigned long n = 0, after; unsigned char *data = NULL;
            px_error = 0;
            if (r->property && XGetWindowProperty(c->d, r->requestor, r->property, 0, 2 * PAIRS, False,
                                                  AnyPropertyType, &type, &format, &n, &after, &data) == Success &&
                !px_error && format == 32 && n >= 2 && !(n & 1)) {
                j->multiple = 1;
                j->pairs = (int)n / 2;
                for (unsigned long i = 0; i < n; i++) j->pair[i] = ((Atom *)data)[i];
            }
            if (data) XFree(data);
        } else {
            j->pairs = 1;
            j->pair[0] = r->target;
            j->pair[1] = j->property;
        }
        for (int i = 0; i < j->pairs; i++) listing |= needs_listing(c, j->pair[2 * i]);
    }
    if (listing) {
        pthread_t t;
        pthread_attr_t attr;
        pthread_attr_init(&attr);
        pthread_attr_setdetachstate(&attr, PTHREAD_CREATE_DETACHED);
        pthread_mutex_lock(&c->m);
        int started = c->workers < WORKERS && !pthread_create(&t, &attr, work, j);
        if (started) c->workers++;
        pthread_mutex_unlock(&c->m);
        pthread_attr_destroy(&attr);
        if (started) return;
        j->pairs = 0;
    }
    if (!j->pairs) { notify(c, j, None); XFlush(c->d); free(j); }
    else finish(c, j);
}

/* The requestor deleted the last piece: write the next one, or the empty end marker. */
static void incr_step(Clip *c, XPropertyEvent *p)
{
    for (Incr **at = &c->incr, *x; (x = *at); at = &x->next) {
        if (x->window != p->window || x->property != p->atom) continue;
        size_t n = x->length - x->offset < CHUNK ? x->length - x->offset : CHUNK;
        XChangeProperty(c->d, x->window, x->property, x->type, 8, PropModeReplace,
                        (unsigned char *)x->data + x->offset, (int)n);
        x->offset += n;
        x->deadline = time(NULL) + 30;
        if (!n) {
            *at = x->next;
            int others = 0;
            for (Incr *y = c->incr; y; y = y->next) others |= y->window == x->window;
            if (!others) XSelectInput(c->d, x->window, NoEventMask);
            free(x->data);
            free(x);
        }
        XFlush(c->d);
        return;
    }
}

static void expire(Clip *c)
{
    time_t now = time(NULL);
    for (Incr **at = &c->incr, *x; (x = *at);)
        if (now > x->deadline) { *at = x->next; free(x->data); free(x); }
        else at = &x->next;
}

static void *loop(void *p)
{
    Clip *c = p;
    struct pollfd fds[2] = { { ConnectionNumber(c->d), POLLIN, 0 }, { c->wake[0], POLLIN, 0 } };
    for (;;) {
        char drain[64];
        while (read(c->wake[0], drain, sizeof drain) > 0) {}
        pthread_mutex_lock(&c->m);
        if (c->quit) {                                 /* Close frees what is left in done */
            c->command = 0;
            c->result = 0;
            pthread_cond_broadcast(&c->c);
            pthread_mutex_unlock(&c->m);
            break;
        }
        int command = c->command;
        Job *done = c->done;
        c->done = NULL;
        pthread_mutex_unlock(&c->m);
        if (command) {
            int result = 1;
            if (command == 1) result = offer(c); else clear(c);
            XFlush(c->d);
            pthread_mutex_lock(&c->m);
            c->result = result;
            c->command = 0;
            pthread_cond_broadcast(&c->c);
            pthread_mutex_unlock(&c->m);
        }
        while (done) { Job *next = done->next; finish(c, done); done = next; }
        while (XPending(c->d)) {
            XEvent e;
            XNextEvent(c->d, &e);
            if (e.type == SelectionRequest) request(c, &e.xselectionrequest);
            else if (e.type == SelectionClear && e.xselectionclear.selection == c->a[CLIPBOARD]) {
                pthread_mutex_lock(&c->m);
                if (e.xselectionclear.time >= c->owner_time) c->owned = 0;  /* older ones are stale */
                pthread_mutex_unlock(&c->m);
            } else if (e.type == PropertyNotify && e.xproperty.state == PropertyDelete)
                incr_step(c, &e.xproperty);
            else if (e.type == c->fixes_event + XFixesSelectionNotify &&
                     ((XFixesSelectionNotifyEvent *)&e)->selection == c->a[CLIPBOARD]) {
                pthread_mutex_lock(&c->m);
                c->stamp++;
                pthread_mutex_unlock(&c->m);
            }
        }
        expire(c);
        poll(fds, 2, c->incr ? 1000 : -1);
    }
    return NULL;
}

API int RuFileClipboardPrepare(void) { return 1; }

API void *RuFileClipboardOpen(RuReadUris read, void *state)
{
    int event, error;
    if (!read) return NULL;
    Display *d = px_open();
    if (!d) return NULL;
    Clip *c = calloc(1, sizeof *c);
    if (!c || !XFixesQueryExtension(d, &event, &error) || pipe2(c->wake, O_CLOEXEC | O_NONBLOCK)) {
        free(c);
        px_close(d);
        return NULL;
    }
    c->d = d;
    c->fixes_event = event;
    c->read = read;
    c->state = state;
    c->stamp = 1;
    XInternAtoms(d, names, ATOMS, False, c->a);
    c->win = XCreateSimpleWindow(d, DefaultRootWindow(d), -10, -10, 1, 1, 0, 0, 0);
    XSelectInput(d, c->win, PropertyChangeMask);
    XFixesSelectSelectionInput(d, c->win, c->a[CLIPBOARD], XFixesSetSelectionOwnerNotifyMask |
                               XFixesSelectionWindowDestroyNotifyMask | XFixesSelectionClientCloseNotifyMask);
    XSync(d, False);
    pthread_mutex_init(&c->m, NULL);
    pthread_mutex_init(&c->call, NULL);
    pthread_cond_init(&c->c, NULL);
    if (pthread_create(&c->thread, NULL, loop, c)) {
        close(c->wake[0]); close(c->wake[1]);
        px_close(d);
        free(c);
        return NULL;
    }
    return c;
}

static int run(Clip *c, int command)
{
    pthread_mutex_lock(&c->call);
    pthread_mutex_lock(&c->m);
    c->command = command;
    poke(c);
    while (c->command) pthread_cond_wait(&c->c, &c->m);
    int result = c->result;
    pthread_mutex_unlock(&c->m);
    pthread_mutex_unlock(&c->call);
    return result;
}

API int RuFileClipboardOffer(void *h) { return h ? run(h, 1) : 0; }
API void RuFileClipboardClear(void *h) { if (h) run(h, 2); }

API int RuFileClipboardOwns(void *h)
{
    Clip *c = h;
    if (!c) return 0;
    pthread_mutex_lock(&c->m);
    int owned = c->owned;
    pthread_mutex_unlock(&c->m);
    return owned;
}

API uint64_t RuFileClipboardStamp(void *h)
{
    Clip *c = h;
    if (!c) return 0;
    pthread_mutex_lock(&c->m);
    uint64_t stamp = c->stamp;
    pthread_mutex_unlock(&c->m);
    return stamp;
}

/* Stops the event thread and waits for every callback still running. */
API void RuFileClipboardClose(void *h)
{
    Clip *c = h;
    if (!c) return;
    pthread_mutex_lock(&c->m);
    c->quit = 1;
    poke(c);
    pthread_mutex_unlock(&c->m);
    pthread_join(c->thread, NULL);
    pthread_mutex_lock(&c->m);
    while (c->workers) pthread_cond_wait(&c->c, &c->m);
    pthread_mutex_unlock(&c->m);
    for (Job *j = c->done, *next; j; j = next) { next = j->next; free(j->listing); free(j); }
    for (Incr *x = c->incr, *next; x; x = next) { next = x->next; free(x->data); free(x); }
    close(c->wake[0]);
    close(c->wake[1]);
    px_close(c->d);                                     /* the server drops the ownership */
    pthread_mutex_destroy(&c->m);
    pthread_mutex_destroy(&c->call);
    pthread_cond_destroy(&c->c);
    free(c);
}
