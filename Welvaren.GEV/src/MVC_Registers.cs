namespace Welvaren.GEV
{
    // Serial registers of the camera and the sensor registers reached through its I2C
    // address/value pair, as the MVC classes write them.
    enum MVC_Register { I2C_ADDR = 0xA0, I2C_VALUE = 0xA1, EXSYNC_DELAY_REG = 0xB0, EXSYNC_SETUP_REG = 0xBB }
    enum MVC_I2C { VERT_OFFSET = 0x01, HORZ_OFFSET = 0x02, V_SIZE = 0x03, H_SIZE = 0x04, INTEGRATION = 0x09, RESET = 0x0B, LOAD_DEFAULTS = 0x0D, CONTROL_BITS = 0x1E, SHUTTER_TYPE = 0x21, BINNING_HORZ = 0x22, BINNING_VERT = 0x23, GREEN1_GAIN = 0x2B, BLUE_GAIN = 0x2C, RED_GAIN = 0x2D, GREEN2_GAIN = 0x2E }
    enum MVC_Reset { RESET_ON = 1 }
    enum MVC_LoadDefaults { OFF = 0, ON = 1 }
}
