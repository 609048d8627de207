/*
 * Names the configuration parameters as CyParam pairs of a numeric id and a display label, one
 * static readonly instance per parameter. Because of the implicit conversion to uint, callers can
 * pass the named field wherever a raw parameter id is expected. Ids here run from 0 to 20 with no
 * gaps or repeats. They overlap the ids in CyGrabberParams, so a bare number alone does not tell
 * which set it came from.
 */
namespace Welvaren.GEV
{
    /// <summary>
    /// An immutable pair of id and label: the constructor sets both and neither has a setter.
    /// </summary>
    internal class CyParam
    {
        private uint _id;
        private string _label;
        public CyParam(uint id, string label)
        {
            _id = id;
            _label = label;
        }

        public uint Id 
        { 
            get { return _id; } 
        }

        public string Label 
        { 
            get { return _label; } 
        }

        #region [Operators]
        /// <summary>
        /// Yields the Id, so PACKET_SIZE converts to 6. A null CyParam throws
        /// NullReferenceException here because Id is read from it.
        /// </summary>
        public static implicit operator uint(CyParam parameter)
        {
            return parameter.Id;
        }
        #endregion
    }



    internal static class CyConfigParams
    {
        public static readonly CyParam DEVICE_COUNT 
            = new CyParam(0, "Device Count");

        public static readonly CyParam CURRENT_INDEX 
            = new CyParam(1, "Current Index");
        
        public static readonly CyParam ANSWER_TIMEOUT 
            = new CyParam(2, "Answer Timeout");
        
        public static readonly CyParam FIRST_PACKET_TIMEOUT 
            = new CyParam(3, "First Packet Timeout");
        
        public static readonly CyParam PACKET_TIMEOUT 
            = new CyParam(4, "Packet Timeout");
        
        public static readonly CyParam REQUEST_TIMEOUT 
            = new CyParam(5, "Request Timeout");
        
        public static readonly CyParam PACKET_SIZE 
            = new CyParam(6, "Packet Size");
        
        public static readonly CyParam COMMAND_RETRY_COUNT 
            = new CyParam(7, "Command Retry Count");
        
        public static readonly CyParam ACCESS_MODE 
            = new CyParam(8, "Access Mode");
        
        public static readonly CyParam ADAPTER_ID 
            = new CyParam(9, "Adapter ID");
        
        public static readonly CyParam ADDRESS_IP 
            = new CyParam(10, "IP Address");
        
        public static readonly CyParam ADDRESS_MAC 
            = new CyParam(11, "MAC Address");
        
        public static readonly CyParam DEVICE_NAME 
            = new CyParam(12, "Device Name");
        
        public static readonly CyParam DEVICE_TYPE 
            = new CyParam(13, "Device Type");
        
        public static readonly CyParam HEARTBEAT_INTERVAL 
            = new CyParam(14, "Heartbeat Interval");
        
        public static readonly CyParam HEARTBEAT_EXPIRATION 
            = new CyParam(15, "Heartbeat Expiration");
        
        public static readonly CyParam DATA_SENDING_MODE 
            = new CyParam(16, "Data Sending Mode");

        public static readonly CyParam DATA_SENDING_MODE_MASTER 
            = new CyParam(17, "Data Sending Mode Master");

        public static readonly CyParam DATA_SENDING_MODE_ADDRESS 
            = new CyParam(18, "Data Sending Mode Address");

        public static readonly CyParam SUBNET_MASK 
            = new CyParam(19, "Subnet mask");

        public static readonly CyParam GATEWAY 
            = new CyParam(20, "Gateway");
    }
}
