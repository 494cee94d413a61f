// Stand-in for the IDE's API: component attributes, the system-instance registry and dependency
// injection. The IDE creates the plug-in's classes by these attributes; Host.LoadPlugin does it here.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace PELTELOR.ElreVia.Core.Components
{
    /// <summary>Registers a class under a fixed type GUID.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class TypeGuidAttribute : Attribute
    {
        public TypeGuidAttribute(string guid)
        {
            this.Guid = new Guid(guid);
        }

        public Guid Guid { get; private set; }
    }

    /// <summary>Marks a class as the one system instance of the named interface.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class SystemInterfaceAttribute : Attribute
    {
        public SystemInterfaceAttribute(string name)
        {
            this.Name = name;
        }

        public string Name { get; private set; }
    }

    /// <summary>Called once every system instance exists.</summary>
    public interface ISystemInstanceRequiresInitialization
    {
        void OnAllSystemInstancesAvailable();
    }

    /// <summary>The host's registry of created instances, keyed by type and system-interface name.</summary>
    public class InstanceRegistry
    {
        private readonly List<object> _instances = new List<object>();
        private readonly Dictionary<string, object> _systemInstances = new Dictionary<string, object>();
        private readonly Dictionary<Type, Func<object>> _factories = new Dictionary<Type, Func<object>>();

        /// <summary>Adds an instance; its SystemInterface names and its own type find it.</summary>
        public void Add(object instance)
        {
            _instances.Add(instance);
            foreach (SystemInterfaceAttribute a in instance.GetType().GetCustomAttributes(typeof(SystemInterfaceAttribute), false))
                _systemInstances[a.Name] = instance;
        }

        /// <summary>Forgets every instance and factory (a new host starts from an empty registry).</summary>
        public void Clear()
        {
            _instances.Clear();
            _systemInstances.Clear();
            _factories.Clear();
        }

        /// <summary>Registers how a new object is made for a non-shared provider.</summary>
        public void AddFactory(Type type, Func<object> factory)
        {
            _factories[type] = factory;
        }

        public object GetSystemInstance(string name)
        {
            object o;
            return _systemInstances.TryGetValue(name, out o) ? o : null;
        }

        public object Find(Type type)
        {
            return _instances.LastOrDefault(type.IsInstanceOfType);
        }

        public IEnumerable<T> All<T>()
        {
            return _instances.OfType<T>();
        }

        internal object Create(Type type)
        {
            Func<object> f;
            if (_factories.TryGetValue(type, out f))
                return f();
            throw new InvalidOperationException("No factory for " + type.FullName);
        }
    }

    public class ComponentManager
    {
        public static readonly ComponentManager Singleton = new ComponentManager();

        public InstanceRegistry InstanceFactory { get; } = new InstanceRegistry();
    }
}

namespace PELTELOR.ElreVia.Core.ComponentModel
{
    /// <summary>Marks a provider property that the host fills.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class InjectSingleInstanceAttribute : Attribute
    {
        public bool Shared { get; set; }
    }

    public interface IDependencyInjectable
    {
        void InjectionComplete();
    }

    public interface ISharedSingleInstanceProvider<T>
    {
        T Value { get; }
    }

    public interface ISingleInstanceProvider<T>
    {
        T Create();
    }
}

namespace PELTELOR.ElreVia
{
    using PELTELOR.ElreVia.Core.Components;
    using PELTELOR.ElreVia.Core.ComponentModel;

    /// <summary>Fills the [InjectSingleInstance] provider properties of an object from the registry.</summary>
    public class ComponentModel
    {
        public static readonly ComponentModel Singleton = new ComponentModel();

        public void InjectDependencies(object target, Type type)
        {
            InstanceRegistry registry = ComponentManager.Singleton.InstanceFactory;
            foreach (PropertyInfo p in type.GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                if (p.GetCustomAttributes(typeof(InjectSingleInstanceAttribute), true).Length == 0)
                    continue;
                Type provider = p.PropertyType;
                Type valueType = provider.GetGenericArguments()[0];
                Type impl = (provider.GetGenericTypeDefinition() == typeof(ISharedSingleInstanceProvider<>)
                    ? typeof(SharedProvider<>) : typeof(NewInstanceProvider<>)).MakeGenericType(valueType);
                p.SetValue(target, Activator.CreateInstance(impl, registry), null);
            }
            IDependencyInjectable injectable = target as IDependencyInjectable;
            if (injectable != null)
                injectable.InjectionComplete();
        }

        private class SharedProvider<T> : ISharedSingleInstanceProvider<T>
        {
            private readonly InstanceRegistry _registry;

            public SharedProvider(InstanceRegistry registry)
            {
                _registry = registry;
            }

            public T Value
            {
                get { return (T)_registry.Find(typeof(T)); }
            }
        }

        private class NewInstanceProvider<T> : ISingleInstanceProvider<T>
        {
            private readonly InstanceRegistry _registry;

            public NewInstanceProvider(InstanceRegistry registry)
            {
                _registry = registry;
            }

            public T Create()
            {
                return (T)_registry.Create(typeof(T));
            }
        }
    }
}
