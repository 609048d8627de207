/*
 * Generic read and write access to values stored at typed addresses.
 */
namespace Welvaren.GEV
{
	internal interface IDataBus<AddressType, ValueType>
	{
		void Write(AddressType address, ValueType value);
		ValueType Read(AddressType address);
	}
}
