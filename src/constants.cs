using System;

namespace PELTELOR.ElreVia.DeviceEditorModbus
{
    /// <summary>
    /// This class contains constants used to specify physical medium used for communication
    /// </summary>
    public enum PhysicalMedium
    {
        RS232, RS485, RS422, ETHERNET
    }

    /// <summary>
    /// This class contains the possible values of Transmission
    /// </summary>
    public enum Transmission
    {
        RTU,ASCII, TCP_IP
    }

    /// <summary>
    /// This class contains the possible access types for modbus objects
    /// </summary>
    public enum AccessType
    {
        /// <summary>
        /// The values equal the Modbus function codes in MBFunctionCode: 3 read holding registers,
        /// 16 write multiple registers, 23 read/write multiple registers. NONE is 17, so the
        /// numbers are not flags and cannot be combined.
        /// </summary>
        READWRITE = 23, READ = 3, WRITE = 16, NONE = 17
    }

    /// <summary>
    /// This class contains the possible values of Edit Style
    /// </summary>
    public enum EditStyle
    {
        UNCHANGED, NEW, COMPATIBLE, INCOMPATIBLE
    }

    /// <summary>
    /// This class contains the possible values of Trigger Type
    /// </summary>
    public enum TriggerType
    {
        /// <summary>
        /// Values are explicit and not contiguous, so keep them when adding members.
        /// </summary>
        APPLICATION = 0, CYCLIC = 5, RISING_EDGE = 6
    }

    /// <summary>
    /// This class contains the possible values of Parity
    /// </summary>
    public enum Parity
    {
        EVEN, ODD, NONE
    }
}
