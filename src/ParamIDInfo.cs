using System;

namespace PELTELOR.ElreVia.DeviceEditorModbus
{
    /// <summary>
    /// Parameter IDs of packed slave channels. Every ID of the scheme has the top two bits 10,
    /// so it lies in 0x80000000..0xBFFFFFFF, clear of the device's own parameters (below
    /// 0x10000, 8000, 8001, legacy slots from 9300, 0x70001000) and the temporary ID 0xF0000000.
    /// <code>
    /// bits 31..30  10          marker
    /// bit  29      0 read, 1 write
    /// bits 28..24  function code 1..31; 0 for the channel's own parameters
    /// bits 23..16  channel number 1..255
    /// bits 15..0   Modbus address; with function code 0: 0 config, 1 trigger
    /// </code>
    /// Examples for channel 5: config 0x80050000, trigger 0x80050001, FC 3 read of address 0x10
    /// 0x83050010, FC 23 read 0x97050000 and write 0xB7050000 at address 0.
    /// </summary>
    internal sealed class ParamIDInfo
    {
        const uint MarkerMask = 0xC0000000;
        const uint Marker = 0x80000000;
        const uint WriteFlag = 0x20000000;
        const int FunctionCodeShift = 24;
        const uint FunctionCodeMask = 0x1F;
        const int ChannelShift = 16;
        const uint ChannelMask = 0xFF;
        const uint AddressMask = 0xFFFF;
        const ushort ConfigAddress = 0;
        const ushort TriggerAddress = 1;

        enum Kind
        {
            None, Config, Trigger, Read, Write
        }

        readonly Kind kind;
        readonly ushort idFunctionCode;
        readonly ushort idAddress;

        /// <summary>
        /// Decodes the ID; an ID outside the scheme gets channel number 0.
        /// </summary>
        public ParamIDInfo(uint id)
        {
            kind = Decode(id);
            if (kind != Kind.None)
            {
                ChannelNumber = (ushort)((id >> ChannelShift) & ChannelMask);
                idFunctionCode = (ushort)((id >> FunctionCodeShift) & FunctionCodeMask);
                idAddress = (ushort)(id & AddressMask);
            }
        }

        /// <summary>
        /// Channel number 1..255, or 0 for an ID outside the scheme. A ushort, so it reads as
        /// int as well as uint.
        /// </summary>
        public ushort ChannelNumber { get; private set; }

        /// <summary>
        /// Read ID of the given address in this ID's channel.
        /// </summary>
        public uint CreateReadID(ushort functionCode, ushort address)
        {
            return CreateReadID(functionCode, ChannelNumber, address);
        }

        /// <summary>
        /// Write ID of the given address in this ID's channel.
        /// </summary>
        public uint CreateWriteID(ushort functionCode, ushort address)
        {
            return CreateWriteID(functionCode, ChannelNumber, address);
        }

        public static uint CreateConfigID(uint channelNr)
        {
            return Compose(false, 0, channelNr, ConfigAddress);
        }

        public static uint CreateTriggerID(uint channelNr)
        {
            return Compose(false, 0, channelNr, TriggerAddress);
        }

        /// <summary>
        /// ID of the input parameter at this address; it is also the ID of a whole input array
        /// that starts there.
        /// </summary>
        public static uint CreateReadID(ushort functionCode, uint channelNr, ushort address)
        {
            CheckFunctionCode(functionCode);
            return Compose(false, functionCode, channelNr, address);
        }

        /// <summary>
        /// ID of the output parameter at this address; it never equals a read ID, so function
        /// code 23 gets both.
        /// </summary>
        public static uint CreateWriteID(ushort functionCode, uint channelNr, ushort address)
        {
            CheckFunctionCode(functionCode);
            return Compose(true, functionCode, channelNr, address);
        }

        /// <summary>
        /// Channel number of an ID of the scheme, 0 for any other ID.
        /// </summary>
        public static uint GetChannelNr(uint id)
        {
            return new ParamIDInfo(id).ChannelNumber;
        }

        /// <summary>
        /// True when the ID is one the channel described by the item uses: its config ID, its
        /// trigger ID with a rising edge trigger, or a read or write ID with the item's function
        /// code and an address in the item's read or write range.
        /// </summary>
        public static bool CheckParameterUsed(uint id, ModbusChannelItem item)
        {
            var info = new ParamIDInfo(id);
            if (info.kind == Kind.None || item == null || info.ChannelNumber != GetChannelNr(item.uiParamID))
                return false;

            switch (info.kind)
            {
                case Kind.Config:
                    return true;
                case Kind.Trigger:
                    return item.triggerType == TriggerType.RISING_EDGE;
                case Kind.Read:
                    return item.IsReadAccess && info.idFunctionCode == item.usFunctionCode
                        && InRange(info.idAddress, item.usReadOffset, item.usReadLength);
                case Kind.Write:
                    return item.IsWriteAccess && info.idFunctionCode == item.usFunctionCode
                        && InRange(info.idAddress, item.usWriteOffset, item.usWriteLength);
                default:
                    return false;
            }
        }

        static bool InRange(ushort address, ushort offset, ushort length)
        {
            return address >= offset && address < offset + length;
        }

        static Kind Decode(uint id)
        {
            if ((id & MarkerMask) != Marker || ((id >> ChannelShift) & ChannelMask) == 0)
                return Kind.None;

            bool write = (id & WriteFlag) != 0;
            if (((id >> FunctionCodeShift) & FunctionCodeMask) != 0)
                return write ? Kind.Write : Kind.Read;

            // function code 0: only the config and trigger IDs exist
            if (write)
                return Kind.None;
            switch ((ushort)(id & AddressMask))
            {
                case ConfigAddress:
                    return Kind.Config;
                case TriggerAddress:
                    return Kind.Trigger;
                default:
                    return Kind.None;
            }
        }

        static uint Compose(bool write, ushort functionCode, uint channelNr, ushort address)
        {
            if (channelNr < 1 || channelNr > ChannelMask)
                throw new ArgumentOutOfRangeException("channelNr", channelNr, "Channel numbers go from 1 to 255.");

            return Marker
                | (write ? WriteFlag : 0)
                | ((uint)functionCode << FunctionCodeShift)
                | (channelNr << ChannelShift)
                | address;
        }

        static void CheckFunctionCode(ushort functionCode)
        {
            if (functionCode < 1 || functionCode > FunctionCodeMask)
                throw new ArgumentOutOfRangeException("functionCode", functionCode, "Function codes go from 1 to 31.");
        }
    }
}
