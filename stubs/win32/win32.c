/*
 * Stand-in for the parts of Windows that wclCommon calls: user32 (message windows, queues and
 * device notifications), kernel32 (events, named mutexes, the product type) and setupapi (the
 * device class of an instance ID). These machines have no Windows; this file is not Windows, only
 * those calls, doing their real work: each thread has its own queue, a window belongs to the
 * thread that made it, and a message sent to another thread's window runs in that thread.
 *
 * Devices come from a text file, named by WIN32_STUB_DEVICES, else devices.txt in the current
 * directory. A line is a plugged device: "<symbolic link> [<device class GUID>]". While a window
 * is registered for notifications, the file is read every 50 ms: a new line is an arrival, a line
 * gone is a removal. SetupAPI knows every line read, removed ones too, unless it has no class.
 *
 * Built into libwin32.so, with user32.dll, kernel32.dll and setupapi.dll linked to it.
 */
#include <errno.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <time.h>
#include <unistd.h>

typedef int32_t BOOL;
typedef uint32_t UINT, DWORD;
typedef intptr_t WPARAM, LPARAM, LRESULT;
typedef uint16_t WCHAR;
typedef struct window *HWND;
typedef LRESULT (*WNDPROC)(HWND, UINT, WPARAM, LPARAM);
typedef struct { uint32_t d1; uint16_t d2, d3; uint8_t d4[8]; } GUID;
typedef struct { HWND hwnd; UINT message; WPARAM wParam; LPARAM lParam; DWORD time; int32_t x, y; } MSG;
typedef struct { DWORD size, devicetype, reserved; GUID classguid; WCHAR name[255]; } DEV_BROADCAST_DEVICEINTERFACE;
typedef struct { DWORD cbSize; GUID ClassGuid; DWORD DevInst; uintptr_t Reserved; } SP_DEVINFO_DATA;

#define INFINITE 0xFFFFFFFFu
#define WAIT_OBJECT_0 0
#define WAIT_TIMEOUT 0x102
#define GWL_WNDPROC (-4)
#define WM_DESTROY 0x0002
#define WM_QUIT 0x0012
#define WM_DEVICECHANGE 0x0219
#define DBT_DEVICEARRIVAL 0x8000
#define DBT_DEVICEREMOVECOMPLETE 0x8004
#define DBT_DEVTYP_DEVICEINTERFACE 5
#define DEVICE_NOTIFY_ALL_INTERFACE_CLASSES 4
#define DIGCF_ALLCLASSES 0x4
#define PRODUCT_PROFESSIONAL 0x30
#define NAME_LEN 256

/* One lock guards all state; one condition wakes every waiter, who then checks its own case. */
static pthread_mutex_t g_lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t g_cond = PTHREAD_COND_INITIALIZER;

static void narrow(const WCHAR *s, char *out)
{
    size_t i = 0;
    for (; s && s[i] && i < NAME_LEN - 1; i++)
        out[i] = s[i] < 128 ? (char)s[i] : '?';
    out[i] = 0;
}

static void widen(const char *s, WCHAR *out, size_t n)
{
    size_t i = 0;
    for (; s[i] && i < n - 1; i++)
        out[i] = (unsigned char)s[i];
    out[i] = 0;
}

/* ---- message queues and windows ---- */

struct posted { MSG msg; struct posted *next; };
struct sent { HWND hwnd; UINT msg; WPARAM wp; LPARAM lp; LRESULT result; int done; struct sent *next; };
/* Kept after its thread ends: a window may still name it as its owner. */
struct queue { struct posted *head, *tail; struct sent *sent; int quit, quit_code; };
/* Never freed, so a destroyed window's handle is not handed out again. */
struct window { struct queue *owner; WNDPROC proc; int dead; struct window *next; };

static __thread struct queue *t_queue;
static struct window *g_windows;

static struct queue *my_queue(void)
{
    if (!t_queue)
        t_queue = calloc(1, sizeof *t_queue);
    return t_queue;
}

static struct window *find_window(HWND hwnd)
{
    for (struct window *w = g_windows; w; w = w->next)
        if (w == hwnd && !w->dead)
            return w;
    return NULL;
}

LRESULT DefWindowProcW(HWND hwnd, UINT msg, WPARAM wp, LPARAM lp)
{
    return 0;
}

static LRESULT call_window(HWND hwnd, UINT msg, WPARAM wp, LPARAM lp)
{
    pthread_mutex_lock(&g_lock);
    struct window *w = find_window(hwnd);
    WNDPROC proc = w ? w->proc : NULL;
    pthread_mutex_unlock(&g_lock);
    return proc ? proc(hwnd, msg, wp, lp) : 0;
}

/* Runs what other threads sent to this thread's windows; the lock is held on entry and exit. */
static void run_sent(struct queue *q)
{
    while (q->sent) {
        struct sent *s = q->sent;
        q->sent = s->next;
        pthread_mutex_unlock(&g_lock);
        LRESULT result = call_window(s->hwnd, s->msg, s->wp, s->lp);
        pthread_mutex_lock(&g_lock);
        s->result = result;
        s->done = 1;
        pthread_cond_broadcast(&g_cond);
    }
}

UINT RegisterWindowMessageW(const WCHAR *name)
{
    static char names[256][NAME_LEN];
    static UINT count;
    char n[NAME_LEN];
    UINT i;
    narrow(name, n);
    pthread_mutex_lock(&g_lock);
    for (i = 0; i < count && strcasecmp(names[i], n); i++)
        ;
    if (i == count && count < 256)
        strcpy(names[count++], n);
    pthread_mutex_unlock(&g_lock);
    return i < count ? 0xC000 + i : 0;
}

HWND CreateWindowExW(DWORD exstyle, const WCHAR *cls, const WCHAR *name, DWORD style, int x, int y,
    int width, int height, HWND parent, void *menu, void *instance, void *param)
{
    struct window *w = calloc(1, sizeof *w);
    w->owner = my_queue();
    w->proc = DefWindowProcW;
    pthread_mutex_lock(&g_lock);
    w->next = g_windows;
    g_windows = w;
    pthread_mutex_unlock(&g_lock);
    return w;
}

BOOL DestroyWindow(HWND hwnd)
{
    call_window(hwnd, WM_DESTROY, 0, 0);
    pthread_mutex_lock(&g_lock);
    struct window *w = find_window(hwnd);
    if (w)
        w->dead = 1;
    pthread_mutex_unlock(&g_lock);
    return w != NULL;
}

intptr_t SetWindowLongPtrW(HWND hwnd, int index, intptr_t value)
{
    intptr_t old = 0;
    pthread_mutex_lock(&g_lock);
    struct window *w = find_window(hwnd);
    if (w && index == GWL_WNDPROC) {
        old = (intptr_t)w->proc;
        w->proc = (WNDPROC)value;
    }
    pthread_mutex_unlock(&g_lock);
    return old;
}

int32_t SetWindowLongW(HWND hwnd, int index, int32_t value)
{
    return (int32_t)SetWindowLongPtrW(hwnd, index, value);
}

BOOL PostMessageW(HWND hwnd, UINT msg, WPARAM wp, LPARAM lp)
{
    pthread_mutex_lock(&g_lock);
    struct window *w = find_window(hwnd);
    if (w) {
        struct queue *q = w->owner;
        struct posted *p = calloc(1, sizeof *p);
        p->msg.hwnd = hwnd;
        p->msg.message = msg;
        p->msg.wParam = wp;
        p->msg.lParam = lp;
        if (q->tail)
            q->tail->next = p;
        else
            q->head = p;
        q->tail = p;
        pthread_cond_broadcast(&g_cond);
    }
    pthread_mutex_unlock(&g_lock);
    return w != NULL;
}

LRESULT SendMessageW(HWND hwnd, UINT msg, WPARAM wp, LPARAM lp)
{
    struct queue *mine = my_queue();
    pthread_mutex_lock(&g_lock);
    struct window *w = find_window(hwnd);
    if (!w || w->owner == mine) {
        pthread_mutex_unlock(&g_lock);
        return w ? call_window(hwnd, msg, wp, lp) : 0;
    }
    struct sent s = { hwnd, msg, wp, lp, 0, 0, NULL };
    struct sent **tail = &w->owner->sent;
    while (*tail)
        tail = &(*tail)->next;
    *tail = &s;
    pthread_cond_broadcast(&g_cond);
    /* While it waits, this thread still runs what others send to its own windows. */
    while (!s.done) {
        if (mine->sent)
            run_sent(mine);
        else
            pthread_cond_wait(&g_cond, &g_lock);
    }
    pthread_mutex_unlock(&g_lock);
    return s.result;
}

BOOL GetMessageW(MSG *msg, HWND hwnd, UINT min, UINT max)
{
    struct queue *q = my_queue();
    pthread_mutex_lock(&g_lock);
    for (;;) {
        run_sent(q);
        if (q->head) {
            struct posted *p = q->head;
            q->head = p->next;
            if (!q->head)
                q->tail = NULL;
            *msg = p->msg;
            free(p);
            break;
        }
        if (q->quit) {
            q->quit = 0;
            memset(msg, 0, sizeof *msg);
            msg->message = WM_QUIT;
            msg->wParam = q->quit_code;
            break;
        }
        pthread_cond_wait(&g_cond, &g_lock);
    }
    pthread_mutex_unlock(&g_lock);
    return msg->message != WM_QUIT;
}

BOOL TranslateMessage(const MSG *msg)
{
    return 0;   /* only key messages are translated, and these windows get none */
}

LRESULT DispatchMessageW(const MSG *msg)
{
    return call_window(msg->hwnd, msg->message, msg->wParam, msg->lParam);
}

void PostQuitMessage(int code)
{
    struct queue *q = my_queue();
    pthread_mutex_lock(&g_lock);
    q->quit = 1;
    q->quit_code = code;
    pthread_cond_broadcast(&g_cond);
    pthread_mutex_unlock(&g_lock);
}

/* ---- events and mutexes ---- */

struct object {
    int mutex, manual, signaled, refs, count;
    pthread_t owner;
    char name[NAME_LEN];
    struct object *next;
};
static struct object *g_objects;

/* Opens the object of that kind and name, or makes it; a mutex made owned belongs to the caller. */
static struct object *open_object(const WCHAR *name, int mutex, int manual, int initial)
{
    char n[NAME_LEN] = "";
    struct object *o;
    narrow(name, n);
    pthread_mutex_lock(&g_lock);
    for (o = g_objects; o && !(*n && o->mutex == mutex && !strcmp(o->name, n)); o = o->next)
        ;
    if (o)
        o->refs++;
    else {
        o = calloc(1, sizeof *o);
        o->mutex = mutex;
        o->manual = manual;
        o->signaled = !mutex && initial;
        o->count = mutex && initial;
        o->owner = pthread_self();
        o->refs = 1;
        strcpy(o->name, n);
        o->next = g_objects;
        g_objects = o;
    }
    pthread_mutex_unlock(&g_lock);
    return o;
}

void *CreateEventW(void *attributes, BOOL manual, BOOL initial, const WCHAR *name)
{
    return open_object(name, 0, manual, initial);
}

void *CreateMutexW(void *attributes, BOOL owned, const WCHAR *name)
{
    return open_object(name, 1, 0, owned);
}

BOOL SetEvent(void *handle)
{
    struct object *o = handle;
    pthread_mutex_lock(&g_lock);
    o->signaled = 1;
    pthread_cond_broadcast(&g_cond);
    pthread_mutex_unlock(&g_lock);
    return 1;
}

static int ready(struct object *o)
{
    return o->mutex ? (o->count == 0 || pthread_equal(o->owner, pthread_self())) : o->signaled;
}

DWORD WaitForSingleObject(void *handle, DWORD ms)
{
    struct object *o = handle;
    struct timespec until;
    int timed_out = 0;
    clock_gettime(CLOCK_REALTIME, &until);
    until.tv_sec += ms / 1000;
    until.tv_nsec += (long)(ms % 1000) * 1000000;
    if (until.tv_nsec >= 1000000000) {
        until.tv_sec++;
        until.tv_nsec -= 1000000000;
    }
    pthread_mutex_lock(&g_lock);
    while (!ready(o) && !timed_out) {
        if (ms == INFINITE)
            pthread_cond_wait(&g_cond, &g_lock);
        else
            timed_out = pthread_cond_timedwait(&g_cond, &g_lock, &until) == ETIMEDOUT;
    }
    int got = ready(o);
    if (got && o->mutex) {
        o->owner = pthread_self();
        o->count++;
    } else if (got && !o->manual)
        o->signaled = 0;
    pthread_mutex_unlock(&g_lock);
    return got ? WAIT_OBJECT_0 : WAIT_TIMEOUT;
}

BOOL ReleaseMutex(void *handle)
{
    struct object *o = handle;
    pthread_mutex_lock(&g_lock);
    int mine = o->count > 0 && pthread_equal(o->owner, pthread_self());
    if (mine && --o->count == 0)
        pthread_cond_broadcast(&g_cond);
    pthread_mutex_unlock(&g_lock);
    return mine;
}

BOOL CloseHandle(void *handle)
{
    struct object *o = handle, **p;
    pthread_mutex_lock(&g_lock);
    if (--o->refs == 0) {
        for (p = &g_objects; *p != o; p = &(*p)->next)
            ;
        *p = o->next;
        free(o);
    }
    pthread_mutex_unlock(&g_lock);
    return 1;
}

BOOL GetProductInfo(DWORD major, DWORD minor, DWORD sp_major, DWORD sp_minor, DWORD *type)
{
    *type = PRODUCT_PROFESSIONAL;   /* a desktop edition, not IoT */
    return 1;
}

/* ---- devices ---- */

struct device { char id[NAME_LEN]; GUID intf, cls; };
struct lines { char **v; int n; };
struct reg { HWND hwnd; int all; GUID cls; struct reg *next; };

static struct device *g_known;   /* what SetupAPI knows */
static int g_nknown;
static struct lines g_base;      /* the device file at the first registration */
static int g_rebase;             /* g_base is new: the watcher starts from it */
static struct reg *g_regs;
static int g_watching;

static int parse_guid(const char *s, GUID *g)
{
    return sscanf(s, "{%8x-%4hx-%4hx-%2hhx%2hhx-%2hhx%2hhx%2hhx%2hhx%2hhx%2hhx}", &g->d1, &g->d2,
        &g->d3, &g->d4[0], &g->d4[1], &g->d4[2], &g->d4[3], &g->d4[4], &g->d4[5], &g->d4[6],
        &g->d4[7]) == 11;
}

/*
 * Splits a line into its link, the interface class (the link's trailing GUID), the instance ID
 * (between "\\?\" and the last '#', with '#' read as '\') and the device class, if any.
 */
static int parse_line(const char *line, char *link, GUID *intf, char *id, GUID *cls)
{
    int n = 0, has_cls = 0;
    sscanf(line, "%255s %n", link, &n);
    has_cls = parse_guid(line + n, cls);
    char *hash = strrchr(link, '#');
    memset(intf, 0, sizeof *intf);
    id[0] = 0;
    if (hash && strlen(link) > 4) {
        parse_guid(hash + 1, intf);
        snprintf(id, NAME_LEN, "%.*s", (int)(hash - link - 4), link + 4);
        for (char *c = id; *c; c++)
            if (*c == '#')
                *c = '\\';
    }
    return has_cls;
}

/* Reads the device file and teaches SetupAPI each classed device; the lock is held. */
static struct lines read_lines(void)
{
    struct lines l = { NULL, 0 };
    const char *path = getenv("WIN32_STUB_DEVICES");
    FILE *f = fopen(path ? path : "devices.txt", "r");
    char buf[1024], link[NAME_LEN], id[NAME_LEN];
    GUID intf, cls;
    while (f && fgets(buf, sizeof buf, f)) {
        size_t len = strlen(buf);
        while (len && (buf[len - 1] == '\n' || buf[len - 1] == '\r' || buf[len - 1] == ' '))
            buf[--len] = 0;
        if (!len)
            continue;
        l.v = realloc(l.v, (l.n + 1) * sizeof *l.v);
        l.v[l.n++] = strdup(buf);
        if (!parse_line(buf, link, &intf, id, &cls))
            continue;
        int i = 0;
        while (i < g_nknown && strcasecmp(g_known[i].id, id))
            i++;
        if (i == g_nknown)
            g_known = realloc(g_known, ++g_nknown * sizeof *g_known);
        strcpy(g_known[i].id, id);
        g_known[i].intf = intf;
        g_known[i].cls = cls;
    }
    if (f)
        fclose(f);
    return l;
}

static void free_lines(struct lines *l)
{
    for (int i = 0; i < l->n; i++)
        free(l->v[i]);
    free(l->v);
    l->v = NULL;
    l->n = 0;
}

static int has_line(const struct lines *l, const char *s)
{
    for (int i = 0; i < l->n; i++)
        if (!strcmp(l->v[i], s))
            return 1;
    return 0;
}

/* Sends WM_DEVICECHANGE for one line to every window registered for its class. */
static void notify(const char *line, WPARAM event)
{
    DEV_BROADCAST_DEVICEINTERFACE dev = { .size = sizeof dev, .devicetype = DBT_DEVTYP_DEVICEINTERFACE };
    char link[NAME_LEN], id[NAME_LEN];
    GUID cls;
    HWND targets[64];
    int n = 0;
    parse_line(line, link, &dev.classguid, id, &cls);
    widen(link, dev.name, 255);
    pthread_mutex_lock(&g_lock);
    for (struct reg *r = g_regs; r && n < 64; r = r->next)
        if (r->all || !memcmp(&r->cls, &dev.classguid, sizeof(GUID)))
            targets[n++] = r->hwnd;
    pthread_mutex_unlock(&g_lock);
    for (int i = 0; i < n; i++)
        SendMessageW(targets[i], WM_DEVICECHANGE, event, (LPARAM)&dev);
}

static void *watch_devices(void *arg)
{
    struct lines old = { NULL, 0 }, now;
    pthread_mutex_lock(&g_lock);
    while (g_regs) {
        pthread_mutex_unlock(&g_lock);
        usleep(50000);
        pthread_mutex_lock(&g_lock);
        if (g_rebase) {
            free_lines(&old);
            old = g_base;
            g_base = (struct lines){ NULL, 0 };
            g_rebase = 0;
        }
        now = read_lines();
        /* notify takes the lock itself; old and now belong to this thread alone */
        pthread_mutex_unlock(&g_lock);
        for (int i = 0; i < old.n; i++)
            if (!has_line(&now, old.v[i]))
                notify(old.v[i], DBT_DEVICEREMOVECOMPLETE);
        for (int i = 0; i < now.n; i++)
            if (!has_line(&old, now.v[i]))
                notify(now.v[i], DBT_DEVICEARRIVAL);
        free_lines(&old);
        old = now;
        pthread_mutex_lock(&g_lock);
    }
    g_watching = 0;
    pthread_mutex_unlock(&g_lock);
    free_lines(&old);
    return NULL;
}

void *RegisterDeviceNotificationW(HWND hwnd, void *filter, DWORD flags)
{
    DEV_BROADCAST_DEVICEINTERFACE *f = filter;
    struct reg *r = NULL;
    pthread_mutex_lock(&g_lock);
    if (find_window(hwnd) && f->devicetype == DBT_DEVTYP_DEVICEINTERFACE) {
        if (!g_regs) {
            /* the lines present at the first registration are no arrival */
            free_lines(&g_base);
            g_base = read_lines();
            g_rebase = 1;
        }
        r = calloc(1, sizeof *r);
        r->hwnd = hwnd;
        r->all = (flags & DEVICE_NOTIFY_ALL_INTERFACE_CLASSES) != 0;
        r->cls = f->classguid;
        r->next = g_regs;
        g_regs = r;
        if (!g_watching) {
            pthread_t thread;
            g_watching = 1;
            pthread_create(&thread, NULL, watch_devices, NULL);
            pthread_detach(thread);
        }
    }
    pthread_mutex_unlock(&g_lock);
    return r;
}

BOOL UnregisterDeviceNotification(void *handle)
{
    struct reg **p;
    pthread_mutex_lock(&g_lock);
    for (p = &g_regs; *p && *p != handle; p = &(*p)->next)
        ;
    struct reg *r = *p;
    if (r)
        *p = r->next;
    pthread_mutex_unlock(&g_lock);
    free(r);
    return r != NULL;
}

/* ---- SetupAPI ---- */

struct devset { int n; int index[]; };

/* The enumerator is an instance ID, as wclCommon passes it with DIGCF_DEVICEINTERFACE. */
void *SetupDiGetClassDevsW(const GUID *intf, const WCHAR *enumerator, HWND parent, DWORD flags)
{
    char id[NAME_LEN];
    narrow(enumerator, id);
    pthread_mutex_lock(&g_lock);
    struct devset *set = malloc(sizeof *set + g_nknown * sizeof(int));
    set->n = 0;
    for (int i = 0; i < g_nknown; i++)
        if ((!*id || !strcasecmp(id, g_known[i].id)) &&
            ((flags & DIGCF_ALLCLASSES) || !memcmp(intf, &g_known[i].intf, sizeof(GUID))))
            set->index[set->n++] = i;
    pthread_mutex_unlock(&g_lock);
    return set;
}

BOOL SetupDiEnumDeviceInfo(void *handle, DWORD member, SP_DEVINFO_DATA *data)
{
    struct devset *set = handle;
    if (member >= (DWORD)set->n)
        return 0;
    pthread_mutex_lock(&g_lock);
    data->ClassGuid = g_known[set->index[member]].cls;
    pthread_mutex_unlock(&g_lock);
    data->DevInst = set->index[member] + 1;
    data->Reserved = 0;
    return 1;
}

/* size and required count characters, the terminating zero included. */
BOOL SetupDiGetDeviceInstanceIdW(void *handle, SP_DEVINFO_DATA *data, WCHAR *id, DWORD size, DWORD *required)
{
    pthread_mutex_lock(&g_lock);
    const char *known = g_known[data->DevInst - 1].id;
    DWORD len = strlen(known) + 1;
    if (required)
        *required = len;
    if (size >= len)
        widen(known, id, len);
    pthread_mutex_unlock(&g_lock);
    return size >= len;
}

BOOL SetupDiDestroyDeviceInfoList(void *handle)
{
    free(handle);
    return 1;
}
