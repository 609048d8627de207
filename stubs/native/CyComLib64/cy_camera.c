/*
 * Stand-in for the camera vendor's GigE communication library (CyComLib64): the simulated GigE
 * camera itself. Its answers come from what it is sent:
 *  - identity: one camera on adapter "lo" in UDP access mode, MAC 02-00-00-00-30-01, IP 127.0.0.2
 *    until SetIP gives it another;
 *  - control port: command frames of 7 bytes (register, 4 value bytes MSB first, CR, LF), each
 *    answered by echoing its register byte. Register 0xA0 selects a sensor register and 0xA1
 *    writes it (the I2C address/value pair); other registers are kept as written. Writing 1 to
 *    sensor register 0x0D loads the defaults (a sensor reset, which also restarts the frame
 *    count), writing 1 to 0x0B restarts the frame count;
 *  - frames: Bayer GRBG, one byte a pixel; pixel (x, y) of sensor frame n is
 *    ((x + y + n) & 31) * gain / 8 (at most 255), where gain is (g & 0x3F), doubled when bit 6
 *    is set, for the sensor register g of its colour: 0x2B green on red rows, 0x2D red, 0x2C blue,
 *    0x2E green on blue rows. n counts the frames exposed since the last restart.
 */
#include <arpa/inet.h>
#include <stdio.h>
#include <string.h>

#include "cy_com.h"

typedef struct {
    char DeviceName[256], ModelName[256], ManufacturerName[256], SerialNumber[256];
    char DeviceInformation[256], DeviceVersion[256];
    unsigned char DeviceID, ModuleID, SubID, VendorID, SoftVerMaj, SoftVerMin, SoftVerSub;
    unsigned int Mode;
    unsigned char ProtocolVerMaj, ProtocolVerMin;
    char AdapterID[256], AddressIP[256], SubnetMask[256], Gateway[256], AddressMAC[256];
    char MulticastAddress[256];
    unsigned char ChannelCount;
    unsigned int SendingMode;
} CyDeviceEntry;

enum { SENSOR_RESTART = 0x0B, SENSOR_LOAD_DEFAULTS = 0x0D, I2C_ADDR = 0xA0, I2C_VALUE = 0xA1 };

pthread_mutex_t cy_lock = PTHREAD_MUTEX_INITIALIZER;

static struct {
    char ip[16];
    unsigned char i2c_address;
    unsigned short sensor[256];
    unsigned serial[256];
    unsigned frame;
    int loaded;
} cam = { "127.0.0.2" };

static void load_defaults(void)
{
    memset(cam.sensor, 0, sizeof cam.sensor);
    cam.sensor[0x2B] = cam.sensor[0x2C] = cam.sensor[0x2D] = cam.sensor[0x2E] = 8;
    cam.frame = 0;
    cam.loaded = 1;
}

const char *cy_camera_mac(void) { return "02-00-00-00-30-01"; }
unsigned cy_camera_mode(void) { return 1; }
const char *cy_camera_adapter(void) { return "lo"; }

/* Addresses travel as "[a.b.c.d]"; the brackets are optional here. */
static int parse_ip(const char *text, char out[16])
{
    char bare[64];
    struct in_addr addr;
    size_t n;
    if (text == NULL)
        return 0;
    if (*text == '[')
        text++;
    n = strcspn(text, "]");
    if (n >= sizeof bare)
        return 0;
    memcpy(bare, text, n);
    bare[n] = 0;
    if (inet_pton(AF_INET, bare, &addr) != 1)
        return 0;
    inet_ntop(AF_INET, &addr, out, 16);
    return 1;
}

unsigned cy_camera_set_ip(const char *ip)
{
    return parse_ip(ip, cam.ip) ? CY_OK : CY_INVALID_ARGUMENT;
}

int cy_camera_same_ip(const char *ip)
{
    char bare[16];
    return parse_ip(ip, bare) && strcmp(bare, cam.ip) == 0;
}

void cy_camera_fill_entry(void *p)
{
    CyDeviceEntry *e = p;
    memset(e, 0, sizeof *e);
    strcpy(e->DeviceName, "GigE camera (simulated)");
    strcpy(e->ModelName, "GEV-SIM");
    strcpy(e->ManufacturerName, "Simulation");
    strcpy(e->SerialNumber, "SIM-0001");
    e->Mode = cy_camera_mode();
    e->ProtocolVerMaj = 1;
    strcpy(e->AdapterID, cy_camera_adapter());
    snprintf(e->AddressIP, sizeof e->AddressIP, "[%s]", cam.ip);
    strcpy(e->SubnetMask, "[255.0.0.0]");
    strcpy(e->AddressMAC, cy_camera_mac());
    e->ChannelCount = 1;
}

static void write_sensor(unsigned char reg, unsigned short value)
{
    if (!cam.loaded || (reg == SENSOR_LOAD_DEFAULTS && (value & 1)))
        load_defaults();
    cam.sensor[reg] = value;
    if (reg == SENSOR_RESTART && (value & 1))
        cam.frame = 0;
}

unsigned cy_camera_serial(const unsigned char *src, unsigned size, unsigned char *answer, unsigned *answer_len, unsigned answer_max)
{
    for (; size >= 7; src += 7, size -= 7) {
        unsigned value = (unsigned)src[1] << 24 | (unsigned)src[2] << 16 | (unsigned)src[3] << 8 | src[4];
        if (src[5] != 0x0D || src[6] != 0x0A)
            return CY_INVALID_ARGUMENT;
        cam.serial[src[0]] = value;
        if (src[0] == I2C_ADDR)
            cam.i2c_address = (unsigned char)value;
        else if (src[0] == I2C_VALUE)
            write_sensor(cam.i2c_address, (unsigned short)value);
        if (*answer_len < answer_max)
            answer[(*answer_len)++] = src[0];
    }
    return size == 0 ? CY_OK : CY_INVALID_ARGUMENT;
}

void cy_camera_expose(unsigned char *dst, unsigned width, unsigned height)
{
    static const unsigned char colour_reg[2][2] = { { 0x2B, 0x2D }, { 0x2C, 0x2E } };
    unsigned x, y;
    if (!cam.loaded)
        load_defaults();
    for (y = 0; y < height; y++) {
        for (x = 0; x < width; x++) {
            unsigned g = cam.sensor[colour_reg[y & 1][x & 1]];
            unsigned v = ((x + y + cam.frame) & 31) * (((g >> 6) & 1) + 1) * (g & 0x3F) / 8;
            dst[(size_t)y * width + x] = (unsigned char)(v > 255 ? 255 : v);
        }
    }
    cam.frame++;
}
