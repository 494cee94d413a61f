using System.Collections.Generic;
using System.Linq;
using PELTELOR.ElreVia.DeviceObject;
using PELTELOR.ElreVia.DeviceEditor;

namespace PELTELOR.ElreVia.DeviceEditorModbus.New
{
    /// <summary>
    /// Data interface
    /// </summary>
    interface IChannelData
    {
        /// <summary>
        /// Number of maximum entries that can be created in whole project
        /// Based on this value, the IDs are calculated for the new entry
        /// </summary>
        uint MaxChannels { get; set; }

        /// <summary>
        /// Loads the data from the device
        /// </summary>
        /// <param name="conn">Node start connector, the parent connector itself</param>
        /// <returns>List of entries</returns>
        System.Collections.Generic.List<ModbusChannelItem> LoadSlaveChannels(IConnector conn);
        /// <summary>
        /// Removes the entries from device
        /// </summary>
        /// <param name="con">Parent connector</param>
        /// <param name="item">Item to remove</param>
        void RemoveSingleChannel(IConnector con, ModbusChannelItem item);
        /// <summary>
        /// Saves the init value items to device
        /// </summary>
        /// <param name="connframe">Editor frame</param>
        /// <param name="conn">Parent connector</param>
        /// <param name="items">List of entries</param>
        void SaveSlaveInitValues(IConnectorEditorFrame connframe, IConnector conn, System.Collections.Generic.List<ModbusInitItem> items);
        /// <summary>
        /// Loads the init values from the device
        /// </summary>
        /// <param name="conn">Node start connector</param>
        /// <returns>List of init value items</returns>
        System.Collections.Generic.List<ModbusInitItem> LoadSlaveInitValues(IConnector conn);
        /// <summary>
        /// Gets next available ParameterID based on MaxChannles 
        /// </summary>
        /// <param name="channels">List of channels in the node</param> 
        /// <returns>Free ID in this node</returns>
        uint GetNextAvailableParamID(List<ModbusChannelItem> channels);
        /// <summary>
        /// Creates a new entry on device
        /// </summary>
        /// <param name="conn">Parent connector</param>
        /// <param name="item">Item to Insert</param>
        /// <param name="presetFactory">Presets to select from</param>
        void CreateSlaveChannel(IConnector conn, ModbusChannelItem item, PresetFactory presetFactory);

        /// <summary>
        /// Updates an existing entry on device
        /// </summary>
        /// <param name="con">Parent connector</param>
        /// <param name="newItem">Item to update</param>
        /// <param name="presetFactory">Presets to select from</param>
        void UpdateSlaveChannel(IConnector con, ModbusChannelItem newItem, PresetFactory presetFactory);

        /// <summary>
        /// Swaps two entries on device, with all their parameters
        /// </summary>
        /// <param name="item">Item to move</param>
        /// <param name="item2">Item whose place it takes</param>
        /// <param name="con">Parent connector</param>
        /// <param name="presetFactory">Presets to select from</param>
        void MoveChannel(ModbusChannelItem item, ModbusChannelItem item2, IConnector con, PresetFactory presetFactory);
    }
}
