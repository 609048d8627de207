namespace Welvaren.GEV
{
    /// <summary>
    /// A 16-bit register description; WriteMask marks which bits may be written.
    /// </summary>
    internal class Register16
    {
        string _description;
        int _address;
        ushort _writeMask;

        public Register16(int address, string description, ushort writeMask)
        {
            _address = address;
            _description = description;
            _writeMask = writeMask;
        }

        public string Description { get { return _description; } }
        public int Address { get { return _address; } }
        public ushort WriteMask { get { return _writeMask; } }
    }
}
