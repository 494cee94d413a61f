/*
 * Answers a device parameter update for connectors whose module type is one of two Modbus slave
 * types. It returns true for every added parameter, and true for every merged parameter except one
 * Id. The start and end hooks do nothing, so no state is kept between calls.
 */
using PELTELOR.ElreVia;
using PELTELOR.ElreVia.DeviceObject;
using PELTELOR.ElreVia.Core.Components;
using PELTELOR.ElreVia.DeviceEditorModbus;

using System.Drawing.Design;
using System.Windows.Forms;

namespace PELTELOR.ElreVia.DeviceEditorModbus
{
    [TypeGuid("{16ABD213-37C5-47bb-BD8A-65303E7AE7CA}")]
    public class ParameterUpdateHandler : IUpdateDeviceParametersFactory
    {
        #region IUpdateDeviceParameters Members
        public bool GetMatch(IDeviceObject deviceObject, IConnector con)
        {            
            // Only the connector's module type is checked; the device object is not used.
            return (con.ModuleType == ModbusConstants.MODBUS_TCP_SLAVE_TYPE ||
                   con.ModuleType == ModbusConstants.MODBUSSLAVE_TYPE);
        }
        
        public bool MergeParameter(IParameterSet paramset, IParameter oldparam, IParameter newparam)
        {
            // Returns false only when the new parameter's Id is 8000. Any other Id, 8001 included,
            // gives true, and neither the old parameter nor the set is read.
            return (newparam.Id != 8000L || newparam.Id == 8001L) ? true : false;
        }
        
        public bool AddParameter(IParameterSet paramset, IParameter newparam)
        {
            // Accepts every new parameter, whatever its set or content.
            return true;
        }
        
        /// <summary>
        /// Does no setup, so nothing has to happen before the per-parameter calls.
        /// </summary>
        public void StartUpdateParameters(IDeviceObject deviceObject, IConnector connector)
        {
            
        }

        public void EndUpdateParameters(IDeviceObject deviceObject, IConnector connector)
        {
        }
        #endregion

        
    }
    
}
