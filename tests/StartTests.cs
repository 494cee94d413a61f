/*
 * Starting the host with the plug-in registers ConfigController as the system instance, the same
 * object as APEnvironment.ConfigController, along with one logger page filter factory and two
 * update device parameter factories; a compile then reports the legacy slave.
 */
using System.Linq;
using PELTELOR.ElreVia.Core.Components;
using PELTELOR.ElreVia.DeviceEditor;
using PELTELOR.ElreVia.DeviceObject;
using Xunit;

namespace PELTELOR.ElreVia.DeviceEditorModbus.Tests
{
    public class StartTests
    {
        [Fact]
        public void PluginStartRegistersConfigControllerAndItsHandlers()
        {
            Host.Host host = TestHost.Start();

            object systemInstance = ComponentManager.Singleton.InstanceFactory.GetSystemInstance("PELTELOR.ElreVia.DeviceEditorModbus.IConfigController");
            Assert.IsType<ConfigController>(systemInstance);
            Assert.Same(systemInstance, APEnvironment.ConfigController);
            Assert.Single(host.Instances<ILoggerPageFilterFactory>());
            Assert.Equal(2, host.Instances<IUpdateDeviceParametersFactory>().Count());

            // The compile handler is registered: a legacy slave under the TCP master, once the master
            // is packed, is reported.
            ((Connector)host.FindDevice("TCP_Master").Connectors[0]).Parameters.GetParameter(8000).Value = "TRUE";
            Assert.Contains(host.Compile(), m => m.Text.Contains("TCP_Slave_Legacy"));
        }
    }
}
