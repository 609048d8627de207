/*
 * Stand-in for the camera vendor's GigE libraries (CyComLib64 / CyUtilsLib64), which are not on
 * this machine; together they simulate one GigE camera. This header is shared by both libraries:
 * every library object starts with a CyObj header, and the result event is a struct whose
 * functions either library runs through the pointer, so an event made by one library can be
 * signaled by the other.
 */
#ifndef CY_OBJECT_H
#define CY_OBJECT_H

#include <errno.h>
#include <pthread.h>
#include <stdlib.h>
#include <time.h>

/* Result codes, numbered as the callers' CyResult. */
enum {
    CY_OK = 0,
    CY_ABORTED = 1,
    CY_BUFFER_TOO_SMALL = 4,
    CY_INVALID_ARGUMENT = 18,
    CY_NO_SELECTED_ITEM = 22,
    CY_NOT_CONNECTED = 23,
    CY_NOT_ENOUGH_MEMORY = 24,
    CY_NOT_FOUND = 25,
    CY_NOT_SUPPORTED = 26,
    CY_STATE_ERROR = 28,
    CY_TIMEOUT = 30
};

#define CY_INFINITE 0xFFFFFFFFu

typedef struct CyObj CyObj;
struct CyObj {
    void (*destroy)(CyObj *self);
    /* Objects that hold parameters set them here; text is NULL for a number. */
    unsigned (*set_param)(CyObj *self, unsigned id, long long value, const char *text, int force);
};

/* An event carrying a result: signaling stores the result and wakes the waiters. An auto-reset
 * event is cleared by the wait that sees it. */
typedef struct {
    CyObj obj;
    pthread_mutex_t lock;
    pthread_cond_t cond;
    int manual_reset;
    int signaled;
    unsigned result;
} CyEventObj;

static inline void cy_event_destroy(CyObj *self)
{
    CyEventObj *ev = (CyEventObj *)self;
    pthread_cond_destroy(&ev->cond);
    pthread_mutex_destroy(&ev->lock);
    free(ev);
}

static inline CyEventObj *cy_event_new(int manual_reset, int signaled)
{
    CyEventObj *ev = calloc(1, sizeof *ev);
    pthread_condattr_t attr;
    ev->obj.destroy = cy_event_destroy;
    pthread_mutex_init(&ev->lock, NULL);
    pthread_condattr_init(&attr);
    pthread_condattr_setclock(&attr, CLOCK_MONOTONIC);
    pthread_cond_init(&ev->cond, &attr);
    pthread_condattr_destroy(&attr);
    ev->manual_reset = manual_reset;
    ev->signaled = signaled;
    return ev;
}

static inline void cy_event_signal(CyEventObj *ev, unsigned result)
{
    pthread_mutex_lock(&ev->lock);
    ev->result = result;
    ev->signaled = 1;
    pthread_cond_broadcast(&ev->cond);
    pthread_mutex_unlock(&ev->lock);
}

static inline void cy_event_reset(CyEventObj *ev)
{
    pthread_mutex_lock(&ev->lock);
    ev->signaled = 0;
    pthread_mutex_unlock(&ev->lock);
}

static inline void cy_deadline(struct timespec *ts, unsigned ms)
{
    clock_gettime(CLOCK_MONOTONIC, ts);
    ts->tv_sec += ms / 1000;
    ts->tv_nsec += (long)(ms % 1000) * 1000000L;
    if (ts->tv_nsec >= 1000000000L) {
        ts->tv_sec++;
        ts->tv_nsec -= 1000000000L;
    }
}

/* Returns the signaled result, or CY_TIMEOUT once ms have passed (CY_INFINITE waits on). */
static inline unsigned cy_event_wait(CyEventObj *ev, unsigned ms)
{
    struct timespec deadline;
    unsigned result = CY_TIMEOUT;
    cy_deadline(&deadline, ms == CY_INFINITE ? 0 : ms);
    pthread_mutex_lock(&ev->lock);
    while (!ev->signaled) {
        if (ms == CY_INFINITE)
            pthread_cond_wait(&ev->cond, &ev->lock);
        else if (pthread_cond_timedwait(&ev->cond, &ev->lock, &deadline) == ETIMEDOUT)
            break;
    }
    if (ev->signaled) {
        result = ev->result;
        if (!ev->manual_reset)
            ev->signaled = 0;
    }
    pthread_mutex_unlock(&ev->lock);
    return result;
}

#endif
