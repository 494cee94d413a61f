/*
 * Groups an IIoMapping, an int bitCount and an array of IIoMapping.
 */
using PELTELOR.ElreVia.DeviceObject;

namespace PELTELOR.ElreVia.DeviceEditorModbus
{
	internal class BitIOMapping
	{
		internal IIoMapping mapping;
		internal int bitCount;
		internal IIoMapping[] bitMapping;
	}
}
