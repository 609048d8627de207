/*
 * Stand-in for the camera vendor's GigE communication library (CyComLib64): the device finder,
 * adapter IDs, connection configs, parameter access and user buffers, over the simulated camera
 * of cy_camera.c.
 */
#include <string.h>

#include "cy_com.h"

typedef int (*CyDeviceFinderCallback)(void *entry, void *context);

static void free_object(CyObj *self) { free(self); }

void CyObject_Destroy(void *aHandle)
{
    if (aHandle != NULL)
        ((CyObj *)aHandle)->destroy(aHandle);
}

unsigned CyParameterRepository_SetParameter(void *aHandle, unsigned aParameter, long long aValue, int aForce)
{
    CyObj *obj = aHandle;
    unsigned result;
    if (obj == NULL || obj->set_param == NULL)
        return CY_NOT_SUPPORTED;
    pthread_mutex_lock(&cy_lock);
    result = obj->set_param(obj, aParameter, aValue, NULL, aForce);
    pthread_mutex_unlock(&cy_lock);
    return result;
}

unsigned CyParameterRepository_SetParameterString(void *aHandle, unsigned aParameter, const char *aValue, int aForce)
{
    CyObj *obj = aHandle;
    unsigned result;
    if (obj == NULL || obj->set_param == NULL || aValue == NULL)
        return CY_NOT_SUPPORTED;
    pthread_mutex_lock(&cy_lock);
    result = obj->set_param(obj, aParameter, 0, aValue, aForce);
    pthread_mutex_unlock(&cy_lock);
    return result;
}

/* ---- device finder ---- */

void *CyDeviceFinder_Init(void)
{
    CyObj *finder = calloc(1, sizeof *finder);
    finder->destroy = free_object;
    return finder;
}

/* Reports the camera when it answers in the access mode asked for. */
unsigned CyDeviceFinder_Find(void *aHandle, unsigned aAccessMode, unsigned aTimeOut, CyDeviceFinderCallback aCallback, void *aContext)
{
    long long entry[512];
    int found;
    (void)aTimeOut;
    if (aHandle == NULL || aCallback == NULL)
        return CY_INVALID_ARGUMENT;
    pthread_mutex_lock(&cy_lock);
    found = aAccessMode == cy_camera_mode();
    if (found)
        cy_camera_fill_entry(entry);
    pthread_mutex_unlock(&cy_lock);
    if (found)
        aCallback(entry, aContext);
    return CY_OK;
}

typedef struct {
    CyObj obj;
    char id[256];
} Adapter;

void *CyAdapterID_Init4(const char *aID)
{
    Adapter *adapter = calloc(1, sizeof *adapter);
    adapter->obj.destroy = free_object;
    strncpy(adapter->id, aID ? aID : "", sizeof adapter->id - 1);
    return adapter;
}

void CyAdapterID_Destroy(void *aHandle)
{
    CyObject_Destroy(aHandle);
}

/* Gives the camera with that MAC, reached through that adapter, a new IP. */
unsigned CyDeviceFinder_SetIP(void *aHandle, unsigned aAccessMode, void *aAdapterID, const char *aMAC, const char *aIP, const char *aSubnetMask, const char *aGateway)
{
    Adapter *adapter = aAdapterID;
    unsigned result = CY_NOT_FOUND;
    (void)aSubnetMask;
    (void)aGateway;
    if (aHandle == NULL || adapter == NULL || aMAC == NULL)
        return CY_INVALID_ARGUMENT;
    pthread_mutex_lock(&cy_lock);
    if (aAccessMode == cy_camera_mode() && strcmp(aMAC, cy_camera_mac()) == 0 && strcmp(adapter->id, cy_camera_adapter()) == 0)
        result = cy_camera_set_ip(aIP);
    pthread_mutex_unlock(&cy_lock);
    return result;
}

/* ---- connection config: a list of device entries, each a set of parameters ---- */

enum { CONFIG_PARAMS = 21, CONFIG_DEVICES = 8 };

typedef struct {
    CyObj obj;
    int count, current;
    struct {
        long long value[CONFIG_PARAMS];
        char text[CONFIG_PARAMS][64];
    } device[CONFIG_DEVICES];
} Config;

static unsigned config_set(CyObj *self, unsigned id, long long value, const char *text, int force)
{
    Config *config = (Config *)self;
    (void)force;
    if (config->count == 0)
        return CY_NO_SELECTED_ITEM;
    if (id >= CONFIG_PARAMS)
        return CY_INVALID_ARGUMENT;
    config->device[config->current].value[id] = value;
    strncpy(config->device[config->current].text[id], text ? text : "", 63);
    return CY_OK;
}

void *CyConfig_Init(void)
{
    Config *config = calloc(1, sizeof *config);
    config->obj.destroy = free_object;
    config->obj.set_param = config_set;
    return config;
}

unsigned CyConfig_AddDevice(void *aHandle)
{
    Config *config = aHandle;
    unsigned result = CY_NOT_ENOUGH_MEMORY;
    pthread_mutex_lock(&cy_lock);
    if (config->count < CONFIG_DEVICES) {
        config->current = config->count++;
        result = CY_OK;
    }
    pthread_mutex_unlock(&cy_lock);
    return result;
}

/* Whether the config's current entry names the camera: access mode, MAC and IP. Holds cy_lock. */
int cy_config_names_camera(void *aConfig)
{
    Config *config = aConfig;
    enum { ACCESS_MODE = 8, ADDRESS_IP = 10, ADDRESS_MAC = 11 };
    if (config == NULL || config->count == 0)
        return 0;
    return config->device[config->current].value[ACCESS_MODE] == cy_camera_mode()
        && strcmp(config->device[config->current].text[ADDRESS_MAC], cy_camera_mac()) == 0
        && cy_camera_same_ip(config->device[config->current].text[ADDRESS_IP]);
}

/* ---- user buffer: caller memory with its own completion event ---- */

typedef struct {
    CyObj obj;
    unsigned char *buffer;
    unsigned size, id;
    CyEventObj *event;
} UserBuffer;

static void user_buffer_destroy(CyObj *self)
{
    UserBuffer *ub = (UserBuffer *)self;
    ub->event->obj.destroy(&ub->event->obj);
    free(ub);
}

void *CyUserBuffer_Init(void *aBuffer, unsigned aBufferSize, unsigned aID)
{
    UserBuffer *ub = calloc(1, sizeof *ub);
    ub->obj.destroy = user_buffer_destroy;
    ub->buffer = aBuffer;
    ub->size = aBufferSize;
    ub->id = aID;
    ub->event = cy_event_new(0, 0);
    return ub;
}

void *CyUserBuffer_Destroy(void *aHandle)
{
    CyObject_Destroy(aHandle);
    return NULL;
}

void *CyUserBuffer_GetCompletionEvent(void *aHandle)
{
    return aHandle ? ((UserBuffer *)aHandle)->event : NULL;
}

/* For the grabber: the memory and event of a user buffer. */
void cy_user_buffer_target(void *aHandle, unsigned char **buffer, unsigned *size, CyEventObj **event)
{
    UserBuffer *ub = aHandle;
    *buffer = ub->buffer;
    *size = ub->size;
    *event = ub->event;
}
