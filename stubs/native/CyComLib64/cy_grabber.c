/*
 * Stand-in for the camera vendor's GigE communication library (CyComLib64): the grabber, which
 * connects to the simulated camera of cy_camera.c, and the device it hands out for the camera's
 * control port. A grab is queued and returns at once; the grabber's worker thread exposes one
 * frame of SIZE_X x SIZE_Y into it every FRAME_MS and signals its event with the result. Each
 * grab has its frame exposed, in continuous mode or not. The device's system serial port holds
 * the control port from each connect until DisableSystemSerialPort.
 */
#include <stdio.h>
#include <string.h>

#include "cy_com.h"

enum { FRAME_MS = 5, GRABBER_PARAMS = 161, SIZE_X = 0, SIZE_Y = 1, CONTROL_PORT = 1 };

typedef struct Request {
    struct Request *next;
    unsigned char *buffer;
    unsigned size;
    CyEventObj *event;
    struct timespec due;
} Request;

typedef struct Grabber Grabber;

typedef struct {
    CyObj obj;
    Grabber *grabber;
    int port_configured, system_port;
    unsigned char answer[64];
    unsigned answer_len;
} Device;

struct Grabber {
    CyObj obj;
    long long param[GRABBER_PARAMS], pending[GRABBER_PARAMS];
    unsigned char has_pending[GRABBER_PARAMS];
    int connected, stopping;
    Device device;
    Request *head, *tail;
    struct timespec last_due;
    pthread_cond_t cond;
    pthread_t worker;
};

static int before(const struct timespec *a, const struct timespec *b)
{
    return a->tv_sec < b->tv_sec || (a->tv_sec == b->tv_sec && a->tv_nsec < b->tv_nsec);
}

/* Ends every pending grab with result. Holds cy_lock. */
static void end_requests(Grabber *g, unsigned result)
{
    while (g->head) {
        Request *r = g->head;
        g->head = r->next;
        cy_event_signal(r->event, result);
        free(r);
    }
    g->tail = NULL;
}

static void *worker(void *arg)
{
    Grabber *g = arg;
    pthread_mutex_lock(&cy_lock);
    while (!g->stopping) {
        struct timespec now;
        Request *r = g->head;
        if (r == NULL) {
            pthread_cond_wait(&g->cond, &cy_lock);
            continue;
        }
        clock_gettime(CLOCK_MONOTONIC, &now);
        if (before(&now, &r->due)) {
            pthread_cond_timedwait(&g->cond, &cy_lock, &r->due);
            continue;
        }
        g->head = r->next;
        if (g->head == NULL)
            g->tail = NULL;
        if ((unsigned long long)g->param[SIZE_X] * (unsigned long long)g->param[SIZE_Y] > r->size) {
            cy_event_signal(r->event, CY_BUFFER_TOO_SMALL);
        } else {
            cy_camera_expose(r->buffer, (unsigned)g->param[SIZE_X], (unsigned)g->param[SIZE_Y]);
            cy_event_signal(r->event, CY_OK);
        }
        free(r);
    }
    pthread_mutex_unlock(&cy_lock);
    return NULL;
}

static unsigned grabber_set(CyObj *self, unsigned id, long long value, const char *text, int force)
{
    Grabber *g = (Grabber *)self;
    if (text != NULL)
        return CY_NOT_SUPPORTED;
    if (id >= GRABBER_PARAMS || value < 0)
        return CY_INVALID_ARGUMENT;
    if (force) {
        g->param[id] = value;
    } else {
        g->pending[id] = value;
        g->has_pending[id] = 1;
    }
    return CY_OK;
}

/* Holds cy_lock; releases it while the worker ends. */
static void disconnect(Grabber *g)
{
    end_requests(g, CY_ABORTED);
    g->connected = 0;
    g->stopping = 1;
    pthread_cond_broadcast(&g->cond);
    pthread_mutex_unlock(&cy_lock);
    pthread_join(g->worker, NULL);
    pthread_mutex_lock(&cy_lock);
}

static void grabber_destroy(CyObj *self)
{
    Grabber *g = (Grabber *)self;
    pthread_mutex_lock(&cy_lock);
    if (g->connected)
        disconnect(g);
    pthread_mutex_unlock(&cy_lock);
    pthread_cond_destroy(&g->cond);
    free(g);
}

void *CyGrabber_Init(void)
{
    Grabber *g = calloc(1, sizeof *g);
    pthread_condattr_t attr;
    g->obj.destroy = grabber_destroy;
    g->obj.set_param = grabber_set;
    g->device.grabber = g;
    pthread_condattr_init(&attr);
    pthread_condattr_setclock(&attr, CLOCK_MONOTONIC);
    pthread_cond_init(&g->cond, &attr);
    pthread_condattr_destroy(&attr);
    return g;
}

unsigned CyGrabber_Connect(void *aHandle, void *aConfig, unsigned aFlags)
{
    Grabber *g = aHandle;
    unsigned result = CY_OK;
    (void)aFlags;
    pthread_mutex_lock(&cy_lock);
    if (g->connected)
        result = CY_STATE_ERROR;
    else if (!cy_config_names_camera(aConfig))
        result = CY_NOT_FOUND;
    else {
        g->connected = 1;
        g->stopping = 0;
        g->device.port_configured = 0;
        g->device.system_port = 1;
        g->device.answer_len = 0;
        pthread_create(&g->worker, NULL, worker, g);
    }
    pthread_mutex_unlock(&cy_lock);
    return result;
}

unsigned CyGrabber_Disconnect(void *aHandle)
{
    Grabber *g = aHandle;
    unsigned result = CY_OK;
    pthread_mutex_lock(&cy_lock);
    if (g->connected)
        disconnect(g);
    else
        result = CY_NOT_CONNECTED;
    pthread_mutex_unlock(&cy_lock);
    return result;
}

void *CyGrabber_GetDevice(void *aHandle)
{
    Grabber *g = aHandle;
    return g->connected ? &g->device : NULL;
}

/* Port 0 of a connected grabber. Holds cy_lock. */
static unsigned check_port(Grabber *g, unsigned port)
{
    return port != 0 ? CY_INVALID_ARGUMENT : !g->connected ? CY_NOT_CONNECTED : CY_OK;
}

unsigned CyGrabber_StartContinuous(void *aHandle, unsigned aPort, unsigned aFrameCount, unsigned aFlags)
{
    unsigned result;
    (void)aFrameCount;
    (void)aFlags;
    pthread_mutex_lock(&cy_lock);
    result = check_port(aHandle, aPort);
    pthread_mutex_unlock(&cy_lock);
    return result;
}

unsigned CyGrabber_StopContinuous(void *aHandle, unsigned aPort)
{
    return CyGrabber_StartContinuous(aHandle, aPort, 0, 0);
}

unsigned CyGrabber_Grab(void *aHandle, unsigned aPort, void *aBuffer, unsigned aSize, void *aEvent, unsigned aFlags)
{
    Grabber *g = aHandle;
    unsigned result;
    (void)aFlags;
    if (aEvent == NULL || (aBuffer == NULL && aSize != 0))
        return CY_INVALID_ARGUMENT;
    pthread_mutex_lock(&cy_lock);
    result = check_port(g, aPort);
    if (result == CY_OK) {
        Request *r = calloc(1, sizeof *r);
        r->buffer = aBuffer;
        r->size = aSize;
        r->event = aEvent;
        cy_event_reset(r->event);
        /* One frame every FRAME_MS: due FRAME_MS after now or after the frame before it. */
        clock_gettime(CLOCK_MONOTONIC, &r->due);
        if (before(&r->due, &g->last_due))
            r->due = g->last_due;
        r->due.tv_nsec += FRAME_MS * 1000000L;
        if (r->due.tv_nsec >= 1000000000L) {
            r->due.tv_sec++;
            r->due.tv_nsec -= 1000000000L;
        }
        g->last_due = r->due;
        if (g->tail)
            g->tail->next = r;
        else
            g->head = r;
        g->tail = r;
        pthread_cond_broadcast(&g->cond);
    }
    pthread_mutex_unlock(&cy_lock);
    return result;
}

unsigned CyGrabber_GrabUserBuffer(void *aHandle, unsigned aPort, void *aUserBuffer, unsigned aFlags)
{
    unsigned char *buffer;
    unsigned size;
    CyEventObj *event;
    if (aUserBuffer == NULL)
        return CY_INVALID_ARGUMENT;
    cy_user_buffer_target(aUserBuffer, &buffer, &size, &event);
    return CyGrabber_Grab(aHandle, aPort, buffer, size, event, aFlags);
}

unsigned CyGrabber_AbortGrab(void *aHandle, unsigned aPort)
{
    Grabber *g = aHandle;
    unsigned result = CY_OK;
    pthread_mutex_lock(&cy_lock);
    if (aPort != 0)
        result = CY_INVALID_ARGUMENT;
    else
        end_requests(g, CY_ABORTED);
    pthread_mutex_unlock(&cy_lock);
    return result;
}

/* Applies the parameters set without force. */
unsigned CyGrabber_SaveConfig(void *aHandle)
{
    Grabber *g = aHandle;
    int i;
    pthread_mutex_lock(&cy_lock);
    for (i = 0; i < GRABBER_PARAMS; i++) {
        if (g->has_pending[i])
            g->param[i] = g->pending[i];
        g->has_pending[i] = 0;
    }
    pthread_mutex_unlock(&cy_lock);
    return CY_OK;
}

/* ---- the device: the camera's control port ---- */

static Device *live_device(void *aHandle)
{
    Device *d = aHandle;
    return d != NULL && d->grabber->connected ? d : NULL;
}

/* Port settings look like "8N1-9600": data bits, parity, stop bits, baud rate. */
unsigned CyDevice_ConfigPort(void *aHandle, unsigned aPort, const char *aConfig)
{
    Device *d;
    unsigned data, stop, baud;
    char parity, end;
    unsigned result = CY_OK;
    pthread_mutex_lock(&cy_lock);
    d = live_device(aHandle);
    if (d == NULL)
        result = CY_NOT_CONNECTED;
    else if (aPort != CONTROL_PORT)
        result = CY_NOT_SUPPORTED;
    else if (aConfig == NULL || sscanf(aConfig, "%1u%c%1u-%u%c", &data, &parity, &stop, &baud, &end) != 4
             || data < 5 || data > 8 || strchr("NEO", parity) == NULL || stop < 1 || stop > 2 || baud == 0)
        result = CY_INVALID_ARGUMENT;
    else
        d->port_configured = 1;
    pthread_mutex_unlock(&cy_lock);
    return result;
}

unsigned CyDevice_ResetAnswerQueue(void *aHandle, unsigned aPort)
{
    Device *d;
    unsigned result = CY_OK;
    pthread_mutex_lock(&cy_lock);
    d = live_device(aHandle);
    if (d == NULL)
        result = CY_NOT_CONNECTED;
    else if (aPort != CONTROL_PORT)
        result = CY_NOT_SUPPORTED;
    else
        d->answer_len = 0;
    pthread_mutex_unlock(&cy_lock);
    return result;
}

unsigned CyDevice_SendCommand(void *aHandle, unsigned aPort, const unsigned char *aSrc, unsigned aSize, unsigned aInfo)
{
    Device *d;
    unsigned result;
    (void)aInfo;
    pthread_mutex_lock(&cy_lock);
    d = live_device(aHandle);
    if (d == NULL)
        result = CY_NOT_CONNECTED;
    else if (aPort != CONTROL_PORT)
        result = CY_NOT_SUPPORTED;
    else if (!d->port_configured || d->system_port)
        result = CY_STATE_ERROR;
    else
        result = cy_camera_serial(aSrc, aSize, d->answer, &d->answer_len, sizeof d->answer);
    pthread_mutex_unlock(&cy_lock);
    return result;
}

/* Takes up to *aSize answer bytes; TIMEOUT when the camera has not answered. */
unsigned CyDevice_ReceiveAnswer(void *aHandle, unsigned aPort, unsigned char *aDst, unsigned *aSize, unsigned aInfo, unsigned char aTermination)
{
    Device *d;
    unsigned result = CY_OK;
    (void)aInfo;
    (void)aTermination;
    pthread_mutex_lock(&cy_lock);
    d = live_device(aHandle);
    if (d == NULL)
        result = CY_NOT_CONNECTED;
    else if (aPort != CONTROL_PORT)
        result = CY_NOT_SUPPORTED;
    else if (d->answer_len == 0) {
        *aSize = 0;
        result = CY_TIMEOUT;
    } else {
        unsigned n = *aSize < d->answer_len ? *aSize : d->answer_len;
        memcpy(aDst, d->answer, n);
        memmove(d->answer, d->answer + n, d->answer_len - n);
        d->answer_len -= n;
        *aSize = n;
    }
    pthread_mutex_unlock(&cy_lock);
    return result;
}

int CyDevice_IsSystemSerialPortEnabled(void *aHandle)
{
    Device *d;
    int enabled;
    pthread_mutex_lock(&cy_lock);
    d = live_device(aHandle);
    enabled = d != NULL && d->system_port;
    pthread_mutex_unlock(&cy_lock);
    return enabled;
}

unsigned CyDevice_DisableSystemSerialPort(void *aHandle)
{
    Device *d;
    pthread_mutex_lock(&cy_lock);
    d = live_device(aHandle);
    if (d != NULL)
        d->system_port = 0;
    pthread_mutex_unlock(&cy_lock);
    return d != NULL ? CY_OK : CY_NOT_CONNECTED;
}
