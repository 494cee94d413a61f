/*
 * Registers the Modbus device editor as a target-settings user. It gives internal code the
 * placeholder-libraries setting, looked up by its path through the environment's target settings
 * provider.
 */
using PELTELOR.ElreVia.Core.Components;
using PELTELOR.ElreVia.Core.TargetSettings;
using PELTELOR.ElreVia.Core.TargetSettings.Serialization;
using PELTELOR.ElreVia.Core.LanguageModel;

namespace PELTELOR.ElreVia.DeviceEditorModbus
{
    [TypeGuid("{04B990F2-CBD9-4ABC-8A36-725A999129D8}")]
    class LocalTargetSettings : ITargetSettingsUser
    {
        public LocalTargetSettings()
        {
        }

        internal static IRegisteredTargetSetting PlaceholderLibraries
        {
            // The setting is fetched from the provider on every access; nothing is cached here.
            get { return APEnvironment.TargetSettingsProvider.GetSetting("library-management\\placeholder-libraries"); }
        }
    }
}
