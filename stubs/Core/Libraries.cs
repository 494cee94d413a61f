// Stand-in for the IDE's API: target settings, the library manager objects of an application with
// their libraries and parameter values, the managed library repository and placeholder resolution.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using PELTELOR.ElreVia.Core.Objects;
using PELTELOR.ElreVia.DeviceObject;

namespace PELTELOR.ElreVia.Core.TargetSettings
{
    public interface ITargetSettings
    {
        string GetStringValue(string path, string defaultValue);
    }

    public interface ITargetSettingsCollection
    {
        ITargetSettings GetTargetSettingsById(IDeviceIdentification deviceId);
    }

    public interface ITargetSettingsManager
    {
        ITargetSettingsCollection Settings { get; }
    }

    public interface IRegisteredTargetSetting
    {
        string Path { get; }
    }

    public interface ITargetSettingsProvider
    {
        IRegisteredTargetSetting GetSetting(string path);
    }

    /// <summary>Implemented by classes that register target settings.</summary>
    public interface ITargetSettingsUser
    {
    }

    /// <summary>Target settings per device id, as path/value pairs from the project file.</summary>
    public class TargetSettingsManager : ITargetSettingsManager, ITargetSettingsCollection, ITargetSettingsProvider
    {
        private readonly Dictionary<string, SettingsTable> _byDevice = new Dictionary<string, SettingsTable>();

        public ITargetSettingsCollection Settings
        {
            get { return this; }
        }

        public void Set(string deviceId, string path, string value)
        {
            SettingsTable s;
            if (!_byDevice.TryGetValue(deviceId, out s))
                _byDevice[deviceId] = s = new SettingsTable();
            s.Values[path] = value;
        }

        public ITargetSettings GetTargetSettingsById(IDeviceIdentification deviceId)
        {
            SettingsTable s;
            return deviceId != null && _byDevice.TryGetValue(deviceId.Id, out s) ? s : null;
        }

        public IRegisteredTargetSetting GetSetting(string path)
        {
            return new Registered(path);
        }

        private class Registered : IRegisteredTargetSetting
        {
            public Registered(string path)
            {
                this.Path = path;
            }

            public string Path { get; private set; }
        }

        private class SettingsTable : ITargetSettings
        {
            public readonly Dictionary<string, string> Values = new Dictionary<string, string>();

            public string GetStringValue(string path, string defaultValue)
            {
                string v;
                return this.Values.TryGetValue(path, out v) ? v : defaultValue;
            }
        }
    }
}

namespace PELTELOR.ElreVia.LibManObject
{
    using PELTELOR.ElreVia.Core.TargetSettings;

    public interface ILiteralValue
    {
        bool GetSignedLong(out long value);
    }

    public interface IExpression
    {
        bool IsLiteral { get; }
        ILiteralValue Literal(object context);
    }

    /// <summary>A library parameter value as IEC text; it is a literal when it parses as an integer literal.</summary>
    public class Expression : IExpression, ILiteralValue
    {
        private readonly string _text;

        public Expression(string text)
        {
            _text = text;
        }

        public bool IsLiteral
        {
            get
            {
                long v;
                return this.GetSignedLong(out v);
            }
        }

        public ILiteralValue Literal(object context)
        {
            return this.IsLiteral ? this : null;
        }

        public bool GetSignedLong(out long value)
        {
            value = 0;
            try
            {
                object o;
                Core.LanguageModel.TypeClass t;
                new Core.LanguageModel.LanguageModelManager().GetConverterFromIEC().GetInteger(_text, out o, out t);
                value = Convert.ToInt64(o, CultureInfo.InvariantCulture);
                return true;
            }
            catch (FormatException)
            {
                return false;
            }
            catch (ArgumentException)
            {
                return false;
            }
            catch (OverflowException)
            {
                return false;
            }
        }
    }

    public interface ILibManItem
    {
        string Name { get; }
    }

    public interface ILibManItem3 : ILibManItem
    {
        Dictionary<string, IExpression> GetParameterValues();
    }

    public interface ILibManItem4 : ILibManItem3
    {
    }

    public interface IManagedLibrary
    {
        string DisplayName { get; }
    }

    public interface IPlaceholderLibManItem : ILibManItem
    {
        IManagedLibrary EffectiveResolution { get; }
    }

    public class LibManItem : ILibManItem4
    {
        private readonly Dictionary<string, string> _parameters = new Dictionary<string, string>();

        public LibManItem(string name)
        {
            this.Name = name;
        }

        public string Name { get; private set; }

        public IDictionary<string, string> Parameters
        {
            get { return _parameters; }
        }

        public Dictionary<string, IExpression> GetParameterValues()
        {
            return _parameters.ToDictionary(p => p.Key, p => (IExpression)new Expression(p.Value));
        }
    }

    /// <summary>A placeholder entry of the library manager, resolved to a managed library.</summary>
    public class PlaceholderLibManItem : LibManItem, IPlaceholderLibManItem
    {
        public PlaceholderLibManItem(string name, IManagedLibrary resolution)
            : base(name)
        {
            this.EffectiveResolution = resolution;
        }

        public IManagedLibrary EffectiveResolution { get; private set; }
    }

    public interface ILibraryResolutionContext
    {
    }

    public interface ILibManObject : IObject
    {
        IEnumerable<ILibManItem> GetAllLibraries(bool bRecursive);
    }

    public interface ILibManObject7 : ILibManObject
    {
        ILibraryResolutionContext CreateResolutionContext();
    }

    public class LibManObject : ILibManObject7, ILibraryResolutionContext
    {
        private readonly List<LibManItem> _libraries = new List<LibManItem>();

        public List<LibManItem> Libraries
        {
            get { return _libraries; }
        }

        public IEnumerable<ILibManItem> GetAllLibraries(bool bRecursive)
        {
            return _libraries;
        }

        public ILibraryResolutionContext CreateResolutionContext()
        {
            return this;
        }

        public IObject CloneObject()
        {
            LibManObject c = new LibManObject();
            c._libraries.AddRange(_libraries);
            return c;
        }
    }

    public interface IManagedLibraryRepository
    {
    }

    public interface IManagedLibraryManager
    {
        IManagedLibrary FindLibrary(string displayName, out IManagedLibraryRepository repository);
    }

    public class ManagedLibraryManager : IManagedLibraryManager, IManagedLibraryRepository
    {
        private readonly List<ManagedLibrary> _libraries = new List<ManagedLibrary>();

        /// <summary>Installs a library, named "Name, Version (Vendor)".</summary>
        public ManagedLibrary Install(string displayName)
        {
            ManagedLibrary lib = new ManagedLibrary(displayName);
            _libraries.Add(lib);
            return lib;
        }

        public IManagedLibrary FindLibrary(string displayName, out IManagedLibraryRepository repository)
        {
            ManagedLibrary lib = _libraries.FirstOrDefault(l => string.Equals(l.DisplayName, displayName, StringComparison.OrdinalIgnoreCase));
            repository = lib == null ? null : this;
            return lib;
        }
    }

    public class ManagedLibrary : IManagedLibrary
    {
        public ManagedLibrary(string displayName)
        {
            this.DisplayName = displayName;
        }

        public string DisplayName { get; private set; }
    }

    public interface ILibraryPlaceholderResolution
    {
        string ResolvePlaceholder(ITargetSettings settings, string placeholder, string requested, out string resolvedFrom);
    }

    /// <summary>Resolves a placeholder through the target settings' placeholder-library table.</summary>
    public class LibraryPlaceholderResolution : ILibraryPlaceholderResolution
    {
        public string ResolvePlaceholder(ITargetSettings settings, string placeholder, string requested, out string resolvedFrom)
        {
            string path = @"library-management\placeholder-libraries\" + placeholder;
            string mapped = settings == null ? null : settings.GetStringValue(path, null);
            resolvedFrom = mapped == null ? null : path;
            return mapped;
        }
    }
}
