/*
 * Gives the editor static access to the platform services it uses, from the message service and
 * device manager to the library, language model and compiler version managers. Each property reads
 * through one DependencyBag. The bag is built on first access by a Lazy, which by default lets
 * only one thread build it, and its constructor asks the component model to fill its provider
 * properties. Eleven properties return a shared provider's Value; placeholder resolution instead
 * comes from CreatePlaceholderResolution calling Create on a provider not marked Shared.
 */
using System;
using PELTELOR.ElreVia.Core;
using PELTELOR.ElreVia.Core.ComponentModel;
using PELTELOR.ElreVia.Core.LanguageModel;
using PELTELOR.ElreVia.Core.Objects;
using PELTELOR.ElreVia.Core.TargetSettings;
using PELTELOR.ElreVia.Core.XmlHelper;
using PELTELOR.ElreVia.LibManObject;
using PELTELOR.ElreVia.DeviceObject;

namespace PELTELOR.ElreVia.DeviceEditorModbus
{
	internal static class APEnvironment
	{
		#region Static Properties

		public static IMessageServiceWithKeys MessageService
		{
			get { return s_bag.Value.MessageServiceProvider.Value; }
		}

		public static IDeviceManager10 DeviceMgr
		{
			get { return s_bag.Value.DeviceMgrProvider.Value; }
		}

		public static ITargetSettingsManager TargetSettingsMgr
		{
			get { return s_bag.Value.TargetSettingsMgrProvider.Value; }
		}

		public static ITargetSettingsProvider TargetSettingsProvider
		{
			get { return s_bag.Value.TargetSettingsProviderProvider.Value; }
		}

		public static IObjectManager8 ObjectMgr
		{
			get { return s_bag.Value.ObjectMgrProvider.Value; }
		}
		
		public static ConfigController ConfigController
		{
			get { return s_bag.Value.ConfigControllerProvider.Value; }
		}
		
		/// <summary>
		/// Calls Create on every call rather than reading a Value property.
		/// </summary>
		public static ILibraryPlaceholderResolution CreatePlaceholderResolution()
		{
			return s_bag.Value.PlaceholderResolutionProvider.Create();
		}
		
		public static IManagedLibraryManager ManagedLibraryMgr
		{
			get { return s_bag.Value.ManagedLibraryMgrProvider.Value; }
		}

		public static IEngine Engine
		{
			get { return s_bag.Value.EngineProvider.Value; }
		}

		public static ILanguageModelManager11 LanguageModelMgr
		{
			get { return s_bag.Value.LanguageModelMgrProvider.Value; }
		}
		
		public static ICompilerVersionManager6 CompilerVersionMgr
		{
			get { return s_bag.Value.CompilerVersionMgrProvider.Value; }
		}
		
		public static IDeviceRepository DeviceRepository
		{
			get { return s_bag.Value.DeviceRepositoryProvider.Value; }
		}
		
		/// <summary>
		/// The bag, and with it the injection, is built only when a member of this class is first
		/// read, not when the type loads.
		/// </summary>
		private static Lazy<DependencyBag> s_bag = new Lazy<DependencyBag>(() => {
			return new DependencyBag();
		});

		#endregion
	}
	
	/// <summary>
	/// Holds one provider per service; the private setters leave filling them to the injection done
	/// in the constructor.
	/// </summary>
	class DependencyBag : IDependencyInjectable
	{
		public DependencyBag()
		{
			// GetType passes the runtime type, whose InjectSingleInstance properties are the ones
			// to fill.
			ComponentModel.Singleton.InjectDependencies(this, GetType());
		}
		
		/// <summary>
		/// Nothing is needed after injection; the providers are used as they were set.
		/// </summary>
		public void InjectionComplete()
		{
		}
		
		[InjectSingleInstance(Shared = true)]
		public ISharedSingleInstanceProvider<IDeviceManager10> DeviceMgrProvider
		{ get; private set; }

		[InjectSingleInstance(Shared = true)]
		public ISharedSingleInstanceProvider<ITargetSettingsManager> TargetSettingsMgrProvider
		{ get; private set; }

		[InjectSingleInstance(Shared = true)]
		public ISharedSingleInstanceProvider<ITargetSettingsProvider> TargetSettingsProviderProvider
		{ get; private set; }

		[InjectSingleInstance(Shared = true)]
		public ISharedSingleInstanceProvider<IObjectManager8> ObjectMgrProvider
		{ get; private set; }

		[InjectSingleInstance(Shared = true)]
		public ISharedSingleInstanceProvider<ConfigController> ConfigControllerProvider
		{ get; private set; }

		/// <summary>
		/// This is the one provider without Shared = true, and it is read through Create, not
		/// Value.
		/// </summary>
		[InjectSingleInstance]
		public ISingleInstanceProvider<ILibraryPlaceholderResolution> PlaceholderResolutionProvider
		{ get; private set; }

		[InjectSingleInstance(Shared = true)]
		public ISharedSingleInstanceProvider<IManagedLibraryManager> ManagedLibraryMgrProvider
		{ get; private set; }

		[InjectSingleInstance(Shared = true)]
		public ISharedSingleInstanceProvider<IEngine> EngineProvider
		{ get; private set; }
		
		[InjectSingleInstance(Shared = true)]
		public ISharedSingleInstanceProvider<ILanguageModelManager11> LanguageModelMgrProvider
		{ get; private set; }
		
		[InjectSingleInstance(Shared = true)]
		public ISharedSingleInstanceProvider<ICompilerVersionManager6> CompilerVersionMgrProvider
		{ get; private set; }
		
		[InjectSingleInstance(Shared = true)]
		public ISharedSingleInstanceProvider<IMessageServiceWithKeys> MessageServiceProvider
		{ get; private set; }
		
		[InjectSingleInstance(Shared = true)]
		public ISharedSingleInstanceProvider<IDeviceRepository> DeviceRepositoryProvider
		{ get; private set; }
	}
}
