namespace PELTELOR.ElreVia.DeviceEditorModbus
{
    /// <summary>
    /// System interface of the Modbus configuration controller; ConfigController registers under
    /// its full name.
    /// </summary>
    internal interface IConfigController
    {
    }
}
