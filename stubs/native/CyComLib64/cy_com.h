/*
 * Stand-in for the camera vendor's GigE communication library (CyComLib64), which is not on this
 * machine, with one simulated GigE camera inside it. No network traffic: the camera is a struct
 * in this process. Internal declarations shared by the library's files.
 */
#ifndef CY_COM_H
#define CY_COM_H

#include "../CyUtilsLib64/cy_object.h"

/* One lock guards the camera and every grabber, device and config. */
extern pthread_mutex_t cy_lock;

/* The simulated camera (cy_camera.c). Callers hold cy_lock. */
const char *cy_camera_mac(void);
unsigned cy_camera_mode(void);
const char *cy_camera_adapter(void);
unsigned cy_camera_set_ip(const char *ip);
int cy_camera_same_ip(const char *ip);
void cy_camera_fill_entry(void *entry);
/* Runs one serial command frame sent to the control port; appends the answer to answer. */
unsigned cy_camera_serial(const unsigned char *src, unsigned size, unsigned char *answer, unsigned *answer_len, unsigned answer_max);
/* Exposes the next sensor frame into dst as width x height Bayer GRBG bytes. */
void cy_camera_expose(unsigned char *dst, unsigned width, unsigned height);

/* Connection configs and user buffers (cy_objects.c). */
int cy_config_names_camera(void *config);
void cy_user_buffer_target(void *user_buffer, unsigned char **buffer, unsigned *size, CyEventObj **event);

#endif
