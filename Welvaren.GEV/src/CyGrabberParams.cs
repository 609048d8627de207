/*
 * Lists the grabber parameters in the same CyParam form as CyConfigParams, each converting
 * implicitly to its uint id. Unlike the configuration set, the ids are not contiguous: 0 to 25,
 * then 32 to 42, then 48 to 52, then single ids 64, 80, 96, 112, 128, 144 and 160. The id of a new
 * entry therefore cannot be inferred from its place in the list. Two fields are aliases that hold
 * the very same instance as an earlier field rather than a new parameter.
 */
namespace Welvaren.GEV
{
    internal static class CyGrabberParams
    {
        public static readonly CyParam SIZE_X = new CyParam(0, "Size X");
        
        public static readonly CyParam SIZE_Y = new CyParam(1, "Size Y");
        
        public static readonly CyParam UNDEFINED_SIZE_X = new CyParam(2, "Undefined Size X");
        
        public static readonly CyParam UNDEFINED_SIZE_Y = new CyParam(3, "Undefined Size Y");
        
        public static readonly CyParam OFFSET_X = new CyParam(4, "Offset X");
        
        public static readonly CyParam OFFSET_Y = new CyParam(5, "Offset Y");
        
        public static readonly CyParam DECIMATION_X = new CyParam(6, "Decimation X");
        
        public static readonly CyParam DECIMATION_Y = new CyParam(7, "Decimation Y");
        
        public static readonly CyParam DECIMATION_BLOCK_X = new CyParam(8, "Decimation Block X");
        
        public static readonly CyParam DECIMATION_BLOCK_Y = new CyParam(9, "Decimation Block Y");
        
        public static readonly CyParam PIXEL_DEPTH = new CyParam(10, "Pixel Depth");
        
        public static readonly CyParam TAP_QUANTITY = new CyParam(11, "Tap Quantity");
        
        public static readonly CyParam RGB_ENABLED = new CyParam(12, "RGB Enabled");

        public static readonly CyParam LINE_SCAN = new CyParam(13, "Line Scan");
        
        public static readonly CyParam INTERLACED = new CyParam(14, "Interlaced");
        
        public static readonly CyParam NORMALIZED = new CyParam(15, "Normalized");
        
        public static readonly CyParam PACKED = new CyParam(16, "Packed");
        
        public static readonly CyParam INTERLACED_FIELD_MODE = new CyParam(17, "Interlaced Field Mode");

        public static readonly CyParam INSERT_METADATA 
            = new CyParam(18, "Insert metadata");

        /// <summary>
        /// Holds the same object as INSERT_METADATA, so it converts to 18 and the two compare equal
        /// by reference. It must stay below INSERT_METADATA, because static field initializers run
        /// in textual order and a field declared later would still be null here.
        /// </summary>
        public static readonly CyParam IMAGE_SEQUENCE_IN_DATA = INSERT_METADATA;


        public static readonly CyParam WATER_LEVEL 
            = new CyParam(19, "Water Level");

        public static readonly CyParam BAD_IMAGE_PASSTHROUGH 
            = new CyParam(20, "Bad Image Passthrough");

        public static readonly CyParam IGNORE_MISSING_PACKETS 
            = new CyParam(21, "Ignore Missing Packets");

        public static readonly CyParam MAXIMUM_PENDING_REQUESTS 
            = new CyParam(22, "Maximum Pending Requests");

        public static readonly CyParam PIXEL_SHIFTING 
            = new CyParam(23, "Pixel Shifting");

        public static readonly CyParam PIXEL_INVERSION 
            = new CyParam(24, "Pixel Inversion");

        public static readonly CyParam PORT_MAPPING 
            = new CyParam(25, "Port Mapping");

        /// <summary>
        /// Ids 26 to 31 are unused; this entry starts the next block at 32.
        /// </summary>
        public static readonly CyParam IMAGE_SIZE 
            = new CyParam(32, "Image Size");

        public static readonly CyParam CHANNEL_COUNT 
            = new CyParam(33, "Channel Count");

        public static readonly CyParam MULTI_CHANNEL 
            = new CyParam(34, "Multi Channel");

        /// <summary>
        /// Its label, "Single Mode Channel ID", does not repeat the field name, so code that
        /// matches on labels must use the label text.
        /// </summary>
        public static readonly CyParam SINGLE_CHANNEL_ID 
            = new CyParam(35, "Single Mode Channel ID");

        public static readonly CyParam TAP_RECONSTRUCTION_ENABLED = new CyParam(36, "Enable Hardware Tap Reconstruction");
        
        public static readonly CyParam TAP_RECONSTRUCTION_SEGMENTED = new CyParam(37, "Tap Reconstruction Segmented");

        public static readonly CyParam TAP_RECONSTRUCTION_TIME_MULTIPLEXED = new CyParam(38, "Tap Reconstruction Time Multiplexed");
        
        public static readonly CyParam TAP_RECONSTRUCTION_TAPS_PER_ROW = new CyParam(39, "Tap Reconstruction Taps Per Row");
        
        public static readonly CyParam TAP_RECONSTRUCTION_TAPS_PER_COLUMN = new CyParam(40, "Tap Reconstruction Taps Per Column");
        
        public static readonly CyParam TAP_RECONSTRUCTION_SENSOR_WIDTH = new CyParam(41, "Tap Reconstruction Sensor Width");
        
        public static readonly CyParam TAP_RECONSTRUCTION_SENSOR_HEIGHT = new CyParam(42, "Tap Reconstruction Sensor Height");
        
        /// <summary>
        /// Ids 43 to 47 are unused between the tap reconstruction block and this entry.
        /// </summary>
        public static readonly CyParam PIXEL_TYPE = new CyParam(48, "Pixel Type");
        
        public static readonly CyParam STARTING_BAYER_FLAG = new CyParam(49, "Starting Bayer Flag");

        public static readonly CyParam STARTING_BAYER_ADJUST_WITH_OFFSET 
            = new CyParam(50, "Adjust Bayer Flag with offsets");

        public static readonly CyParam CONVERSION_FLAGS = new CyParam(51, "Conversion Flags");

        public static readonly CyParam INTERLACED_INVERSION = new CyParam(52, "Interlaced Inversion");

        /// <summary>
        /// From here on, each entry sits alone on a multiple of 16, from 64 up to 160.
        /// </summary>
        public static readonly CyParam FORCE_SINGLE_SHOT = new CyParam(64, "Force Single Shot");

        public static readonly CyParam FRAME_SKIP = new CyParam(80, "Frame Skip");

        public static readonly CyParam PLC_TRIGGER 
            = new CyParam(96, "PLC Trigger");

        /// <summary>
        /// An alias of PLC_TRIGGER, so it has the same instance, the id 96 and the label "PLC
        /// Trigger". Anything that shows the label of GPIO_TRIGGER prints the PLC text.
        /// </summary>
        public static readonly CyParam GPIO_TRIGGER = PLC_TRIGGER;

        public static readonly CyParam AUTO_INTERNAL_RETRIGGER 
            = new CyParam(112, "Automatic Internal Retrigger");

        public static readonly CyParam PIPE_COUNT = new CyParam(128, "Pipe Count");

        /// <summary>
        /// The labels of this entry and the next drop the word Reconstruction that their field
        /// names carry.
        /// </summary>
        public static readonly CyParam TAP_RECONSTRUCTION_RIGHT_TO_LEFT = new CyParam(144, "Tap Right To Left");

        public static readonly CyParam TAP_RECONSTRUCTION_BOTTOM_TO_TOP = new CyParam(160, "Tap Bottom To Top");
    }
}
