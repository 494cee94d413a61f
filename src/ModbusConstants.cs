using System;

namespace PELTELOR.ElreVia.DeviceEditorModbus
{
    /// <summary>
    /// Module types, parameter IDs, parameter names and IEC types shared by the Modbus editors.
    /// Fixed IDs used elsewhere as literals: 8000 (packed mapping), 8001 (config converted),
    /// 8010 (check slave address), 9010 (mapping FB), 9105 (write access), 0x70001000 (config
    /// version). Legacy channel slots use 9300..10299, init values 8020..8099 and presets
    /// 2000..2899; every other ID here stays below 0x10000, so none decodes as a packed channel ID.
    /// </summary>
    internal static class ModbusConstants
    {
        #region Module types

        public const int MODBUSPORT_TYPE = 110;
        public const int MODBUSMASTER_TYPE = 111;
        public const int MODBUSSLAVE_TYPE = 112;
        public const int MODBUS_TCP_MASTER_TYPE = 115;
        public const int MODBUS_TCP_SLAVE_TYPE = 116;

        #endregion

        #region Limits

        /// <summary>
        /// Default channel limit; a library may raise it through MAX_MODBUS_CHANNELS.
        /// </summary>
        public const uint MAX_CHANNELS = 10;

        /// <summary>
        /// Init values are stored with consecutive IDs from PARAM_ID_DEFAULTVALUES, and removal
        /// stops at ID 8100, so the block holds 8100 - PARAM_ID_DEFAULTVALUES = 80 entries.
        /// </summary>
        public const int MAX_INITS = (int)(8100L - PARAM_ID_DEFAULTVALUES);

        #endregion

        #region Parameter IDs

        // Slave connector
        public const long PARAM_ID_SLAVEADDRESS = 1000;
        public const long PARAM_ID_SLAVERESPONSETIMEOUT = 1001;
        public const long PARAM_ID_FUNCTIONSUPPORT = 1002;

        // Master connector
        public const long PARAM_ID_TRANSMISSION = 1100;
        public const long PARAM_ID_RESPONSETIMEOUT = 1101;
        public const long PARAM_ID_TIMEBETWEENFRAMES = 1102;
        public const long PARAM_ID_ASCII_SUPPORTED = 1103;
        public const long PARAM_ID_RTU_AUTO_RESTART = 1104;

        // Serial port connector
        public const long PARAM_ID_BAUDRATE = 1200;
        public const long PARAM_ID_PARITY = 1201;
        public const long PARAM_ID_DATABITS = 1202;
        public const long PARAM_ID_STOPBITS = 1203;
        public const long PARAM_ID_COMPORT = 1204;
        public const long PARAM_ID_MEDIUM = 1205;
        public const long PARAM_ID_POLARIZATION = 1206;

        /// <summary>
        /// First preset ID; presets follow consecutively, at most 900 (2000..2899).
        /// </summary>
        public const long PARAM_ID_NUMBEROFPRESETS = 2000;

        /// <summary>
        /// First init value ID; init values follow consecutively up to 8099 (see MAX_INITS).
        /// </summary>
        public const long PARAM_ID_DEFAULTVALUES = 8020;

        /// <summary>
        /// First legacy channel slot; each channel owns 100 IDs (config, trigger, registers), so
        /// MAX_CHANNELS slots cover 9300..10299.
        /// </summary>
        public const uint PARAM_ID_FIRST_ITEM_ID = 9300;

        #endregion

        #region Parameter names

        public const string PARAM_NAME_SLAVEADDRESS = "SlaveAddress";
        public const string PARAM_NAME_RESPONSETIMEOUT = "ResponseTimeout";
        public const string PARAM_NAME_FUNCTIONSUPPORT = "FunctionSupport";
        public const string PARAM_NAME_TRANSMISSION = "Transmission";
        public const string PARAM_NAME_TIMEBETWEENFRAMES = "TimeBetweenFrames";
        public const string PARAM_NAME_PARITY = "Parity";
        public const string PARAM_NAME_DATABITS = "DataBits";
        public const string PARAM_NAME_STOPBITS = "StopBits";
        public const string PARAM_NAME_COMPORT = "ComPort";
        public const string PARAM_NAME_CHANNEL_CONFIG = "ChannelConfig";

        #endregion

        #region Sub-parameter names (channel and init value structs)

        public const string SUBPARAM_NAME_CHANNELNAME = "ChannelName";
        public const string SUBPARAM_NAME_COMMENT = "Comment";
        public const string SUBPARAM_NAME_ACCESSTYPE = "AccessType";
        public const string SUBPARAM_NAME_FUNCTIONCODE = "FunctionCode";
        public const string SUBPARAM_NAME_TRIGGER = "Trigger";
        public const string SUBPARAM_NAME_CYCLETIME = "CycleTime";
        public const string SUBPARAM_NAME_READ_OFFSET = "ReadOffset";
        public const string SUBPARAM_NAME_READ_LENGTH = "ReadLength";
        public const string SUBPARAM_NAME_WRITE_OFFSET = "WriteOffset";
        public const string SUBPARAM_NAME_WRITE_LENGTH = "WriteLength";
        public const string SUBPARAM_NAME_ERROR_HANDLING = "ErrorHandling";

        #endregion

        #region Parameter types

        public const string PARAM_TYPE_BIT = "std:BIT";
        public const string PARAM_TYPE_BOOL = "std:BOOL";
        public const string PARAM_TYPE_BYTE_UNSIGNED_NUMERIC = "std:USINT";
        public const string PARAM_TYPE_DWORD = "std:DWORD";
        public const string PARAM_TYPE_STRING = "std:STRING";
        public const string PARAM_TYPE_LOCAL_PARITY = "localTypes:PARITY";
        public const string PARAM_TYPE_LOCAL_CHANNEL = "localTypes:CHANNEL";
        public const string PARAM_TYPE_LOCAL_CHANNEL2 = "localTypes:CHANNEL2";
        public const string PARAM_TYPE_LOCAL_CHANNEL_PACKED = "localTypes:CHANNEL_PACKED";

        /// <summary>
        /// Register I/O parameter type; its base type is WORD (see ChannelData.CheckParameterType).
        /// </summary>
        public const string PARAM_TYPE_LOCAL_REGISTERBITS = "localTypes:REGISTERBITS";

        #endregion
    }
}
