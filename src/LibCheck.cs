/*
 * Finds the libraries a Modbus master connector needs, checks whether they are loaded, and reads a
 * channel limit from them. GetModbusMasterConnector walks up from any connector to the master.
 * TryGetMaxChannels and GetRequiredLibs then resolve each required library in the master's driver
 * info, either through a placeholder mapping in the target settings of the devices above it or by
 * its plain name. They match it to an item in the library managers under the application and map
 * that item to a library project. Loaded state is the handle list that AfterLazyLibraryLoad fills,
 * so results depend on which lazy-load events have already arrived.
 */
using System;
using System.Collections.Generic;
using PELTELOR.ElreVia.Core;
using PELTELOR.ElreVia.Core.Device;
using PELTELOR.ElreVia.Core.LanguageModel;
using PELTELOR.ElreVia.Core.Objects;
using PELTELOR.ElreVia.Core.TargetSettings;
using PELTELOR.ElreVia.DeviceObject;
using PELTELOR.ElreVia.LibManObject;


namespace PELTELOR.ElreVia.DeviceEditorModbus
{
	/// <summary>
	/// checks the availability of the modbus library
	/// </summary>
	class LibCheck
	{
		/// <summary>
		/// Raised once per lazy library load, with this instance as sender and null event args,
		/// after any handle has been recorded.
		/// </summary>
		internal event EventHandler ProjectLazyLoadFinished;

		internal void AfterLazyLibraryLoad(object sender, EventArgs e)
		{
			// Event args of another type still raise ProjectLazyLoadFinished but record no handle.
			LazyLibraryLoadEventArgs args = e as LazyLibraryLoadEventArgs;
			if (args != null)
				this.LoadedProjects.Add(args.ProjectHandle);
			if (this.ProjectLazyLoadFinished != null)
			{
				this.ProjectLazyLoadFinished(this, null);
			}
		}

		/// <summary>
		/// returns the app guid of a given object
		/// </summary>
		/// <param name="projectHandle"></param>
		/// <param name="plcGuid"></param>
		/// <returns></returns>
		internal static Guid GetAppGuid(int projectHandle, Guid plcGuid)
		{
			// Any missing link (empty guid, absent object, non-device object, older driver info)
			// yields Guid.Empty.
			if (plcGuid != Guid.Empty)
			{
				IMetaObject meta = APEnvironment.ObjectMgr.GetObjectToRead(projectHandle, plcGuid);
				if (meta != null)
				{
					IDeviceObject2 devobj = meta.Object as IDeviceObject2;
					if (devobj != null)
					{
						IDriverInfo2 diDev = devobj.DriverInfo as IDriverInfo2;
						if (diDev != null)
						{
							return diDev.IoApplication;
						}
					}
				}
			}
			return Guid.Empty;
		}

		/// <summary>
		/// returns the plc guid of a given object
		/// </summary>
		/// <param name="projectHandle"></param>
		/// <param name="objectGuid"></param>
		/// <returns></returns>
		internal static Guid GetPLCGuid(Int32 projectHandle, Guid objectGuid)
		{
			//get plc object which is the hostobject at the end of the chain
			IMetaObjectStub plcStub = GetHostStub(projectHandle, objectGuid);
			if (plcStub != null) return plcStub.ObjectGuid;
			return Guid.Empty;
		}

		/// <summary>
		/// Returns the stub object at the top of the hierachy of the given object socket
		/// </summary>
		/// <param name="nProjectHandle"></param>
		/// <param name="ObjectGuid"></param>
		/// <returns></returns>
		internal static IMetaObjectStub GetHostStub(Int32 nProjectHandle, Guid ObjectGuid)
		{
			if ((ObjectGuid != Guid.Empty) && APEnvironment.ObjectMgr.ExistsObject(nProjectHandle, ObjectGuid))
			{
				// The device manager's PLC lookup is tried first; only when it finds nothing is
				// the parent chain climbed by hand.
				IMetaObjectStub hostStub = APEnvironment.DeviceMgr.GetPlcDevice(nProjectHandle, ObjectGuid);
				if (hostStub == null)
				{
					//geraet in der baumstruktur bis nach oben verfolgen
					hostStub = APEnvironment.ObjectMgr.GetMetaObjectStub(nProjectHandle, ObjectGuid);
					// Stops at the first stub whose parent guid is empty, so the result is the
					// root of the object tree, not necessarily a PLC.
					while (hostStub.ParentObjectGuid != Guid.Empty)
					{
						hostStub = APEnvironment.ObjectMgr.GetMetaObjectStub(nProjectHandle, hostStub.ParentObjectGuid);
					}
				}
				return hostStub;
			}
			return null;
		}

		/// <summary>
		/// Maps each resolvable required library to its library project handle without checking
		/// whether that project is loaded; an item reached twice keeps the handle from the later
		/// pass.
		/// </summary>
		internal Dictionary<ILibManItem4, int> GetRequiredLibs(int projectHandle, Guid appGuid, IConnector2 masterCon)
		{
			Dictionary<ILibManItem4, int> libManagerItems = new Dictionary<ILibManItem4, int>();
			IDriverInfo8 drivInfo = masterCon.DriverInfo as IDriverInfo8;
			if (drivInfo != null)
			{
				foreach (var item in drivInfo.RequiredLibs)
				{
					var managedLib = ResolveRequiredLib(masterCon as IIoProvider, item);
					if (managedLib != null)
					{
						ILibraryResolutionContext context;
						ILibManItem4 libManagerItem = GetLibManItem(projectHandle, appGuid, managedLib, out context) as ILibManItem4;
						int libHandle = -1;
						// Libraries whose manager item or project cannot be found are left out
						// silently, so the dictionary may be empty.
						if ((libManagerItem != null) && TryGetProjectHandle(libManagerItem, out libHandle))
						{
							libManagerItems[libManagerItem] = libHandle;
						}
					}
				}
			}
			return libManagerItems;
		}

		/// <summary>
		/// returns the max modbus channels for a given modbus library item
		/// </summary>
		/// <param name="libManagerItem"></param>
		/// <param name="maxChannels"></param>
		/// <returns></returns>
		internal bool TryGetMaxChannels(ILibManItem4 libManagerItem, out uint maxChannels)
		{
			ILibManItem3 mgrItem3 = (ILibManItem3)libManagerItem;
			Dictionary<string, IExpression> parameters = mgrItem3.GetParameterValues();
			IExpression maxChannelsExpression = null;
			if (parameters.TryGetValue("MAX_MODBUS_CHANNELS", out maxChannelsExpression) && maxChannelsExpression.IsLiteral)
			{
				ILiteralValue literalValue = maxChannelsExpression.Literal(null);
				if (literalValue != null)
				{
					long maxChannelsValue;
					if (literalValue.GetSignedLong(out maxChannelsValue))
					{
						if (maxChannelsValue > ModbusConstants.MAX_CHANNELS && maxChannelsValue <= 128)
						{
							maxChannels = (uint)maxChannelsValue;
						}
						else
						{
							maxChannels = ModbusConstants.MAX_CHANNELS;
						}
						return true;
					}
				}
			}
			maxChannels = ModbusConstants.MAX_CHANNELS;
			// False means the parameter is missing, not literal or not a signed integer; callers
			// such as the overload below then try the next library.
			return false;
		}

		/// <summary>
		/// gets the maximum channels for a given modbus master.
		/// returns false if the maximum couldnt be determined. just dont have the libraries loaded then
		/// </summary>
		/// <param name="projectHandle"></param>
		/// <param name="appGuid"></param>
		/// <param name="masterCon"></param>
		/// <param name="maxChannels"></param>
		/// <returns></returns>
		internal bool TryGetMaxChannels(int projectHandle, Guid appGuid, IConnector2 masterCon, out uint maxChannels, out ILibManItem4 libManagerItem, out int libHandle)
		{
			bool libsLoaded = true;
			IDriverInfo8 drivInfo = masterCon.DriverInfo as IDriverInfo8;
			if (drivInfo != null && appGuid != Guid.Empty)
			{
				foreach (var item in drivInfo.RequiredLibs)
				{
					var managedLib = ResolveRequiredLib(masterCon as IIoProvider, item);
					if (managedLib != null)
					{
						ILibraryResolutionContext context;
						libManagerItem = GetLibManItem(projectHandle, appGuid, managedLib, out context) as ILibManItem4;
						if (libManagerItem != null && CheckIsLoaded(libManagerItem, out libHandle))
						{
							// A loaded library without a usable parameter does not end the search;
							// later required libraries may still supply the limit.
							if (!TryGetMaxChannels(libManagerItem, out maxChannels)) continue;
							return true;
						}
						else libsLoaded = false;
					}
				}
			}
			// All three outputs are reset here, so values written inside the loop never leak out
			// on the fallback path.
			maxChannels = ModbusConstants.MAX_CHANNELS;
			libManagerItem = null;
			libHandle = -1;
			return libsLoaded;
		}

		/// <summary>
		/// The first project whose id matches decides the result; a match that is not in
		/// LoadedProjects returns false even if a later project would also match.
		/// </summary>
		private bool CheckIsLoaded(ILibManItem4 libManagerItem, out int projectHandle)
		{
			foreach (var project in APEnvironment.Engine.Projects.Projects)
			{
				// Project ids are compared to the lower-cased library name, so a match needs the
				// id to be lower case; a placeholder item is matched by its effective resolution.
				IPlaceholderLibManItem placeholder = libManagerItem as IPlaceholderLibManItem;
				// Note the case difference: GetLibManItem matches names case-sensitively, while
				// here the project id must equal the lower-cased name.
				if (project.Id == libManagerItem.Name.ToLowerInvariant()
					|| (placeholder != null && placeholder.EffectiveResolution != null && placeholder.EffectiveResolution.DisplayName.ToLowerInvariant() == project.Id))
				{
					projectHandle = project.Handle;
					return LoadedProjects.Contains(projectHandle);
				}
			}
			projectHandle = -1;
			return false;
		}

		/// <summary>
		/// Same matching as CheckIsLoaded but ignores loaded state; it checks the plain name before
		/// the placeholder resolution for each project in turn.
		/// </summary>
		private bool TryGetProjectHandle(ILibManItem4 libManagerItem, out int projectHandle)
		{
			foreach (var project in APEnvironment.Engine.Projects.Projects)
			{
				if (project.Id == libManagerItem.Name.ToLowerInvariant())
				{
					projectHandle = project.Handle;
					return true;
				}
				IPlaceholderLibManItem placeholder = libManagerItem as IPlaceholderLibManItem;
				if (placeholder != null && placeholder.EffectiveResolution != null)
				{
					if (placeholder.EffectiveResolution.DisplayName.ToLowerInvariant() == project.Id)
					{
						projectHandle = project.Handle;
						return true;
					}
				}
			}
			projectHandle = -1;
			return false;
		}

		private bool CheckIsLoaded(string name)
		{
			foreach (var project in APEnvironment.Engine.Projects.Projects)
			{
				if (project.Id == name)
				{
					return LoadedProjects.Contains(project.Handle);
				}
			}
			return false;
		}
		
		/// <summary>
		/// Searches the application's library managers in sub-object order and returns the first
		/// item whose name, or whose placeholder's effective resolution, equals the managed
		/// library's display name. A resolution context is created only for managers that support
		/// ILibManObject7, otherwise it is null.
		/// </summary>
		private ILibManItem GetLibManItem(int projectHandle, Guid appGuid, IManagedLibrary managedLib, out ILibraryResolutionContext context)
		{
			IEnumerable<ILibManObject> libManagers = GetLibManagers(projectHandle, appGuid);
			foreach (var manager in libManagers)
			{
				// GetLibManagers can yield null when the object read does not cast, so it is
				// skipped here.
				if (manager != null)
				{
					foreach (var item in manager.GetAllLibraries(false))
					{
						if (item.Name == managedLib.DisplayName)
						{
							context = manager as ILibManObject7 != null ? (manager as ILibManObject7).CreateResolutionContext() : null;
							return item;
						}
						//special case : placeholder libs dont show there original name. check the original name too
						IPlaceholderLibManItem placeholderLibManItem = item as IPlaceholderLibManItem;
						if (placeholderLibManItem != null && placeholderLibManItem.EffectiveResolution != null)
						{
							if (placeholderLibManItem.EffectiveResolution.DisplayName == managedLib.DisplayName)
							{
								context = manager as ILibManObject7 != null ? (manager as ILibManObject7).CreateResolutionContext() : null;
								return item;
							}
						}

					}
				}
			}
			context = null;
			return null;
		}

		/// <summary>
		/// Lazy iterator: objects are read only as the caller enumerates, and enumeration stops
		/// early when GetLibManItem returns.
		/// </summary>
		private IEnumerable<ILibManObject> GetLibManagers(int projectHandle, Guid appGuid)
		{
			IMetaObjectStub app = APEnvironment.ObjectMgr.GetMetaObjectStub(projectHandle, appGuid);
			foreach (var subObject in app.SubObjectGuids)
			{
				IMetaObjectStub submo = APEnvironment.ObjectMgr.GetMetaObjectStub(projectHandle, subObject);
				if (typeof(ILibManObject).IsAssignableFrom(submo.ObjectType))
				{
					ILibManObject manager = APEnvironment.ObjectMgr.GetObjectToRead(projectHandle, subObject).Object as ILibManObject;
					yield return manager;
				}
			}
		}

		private static IManagedLibrary ResolveRequiredLib(IIoProvider ioProvider, IRequiredLib lib)
		{
			IIoProvider iop = ioProvider;
			string name = lib.LibName;
			string version = lib.Version;
			string vendor = lib.Vendor;
			string placeHolderLib = string.Empty;

			IRequiredLib3 reqLib3 = lib as IRequiredLib3;
			if (reqLib3 != null && !string.IsNullOrEmpty(reqLib3.PlaceHolderLib))
			{
				placeHolderLib = reqLib3.PlaceHolderLib;
			}

			if (placeHolderLib != String.Empty)
			{
				ILibraryPlaceholderResolution res = APEnvironment.CreatePlaceholderResolution();

				while (iop != null)
				{
					IMetaObject mo = iop.GetMetaObject();
					if (mo != null && mo.Object is IDeviceObject)
					{
						IDeviceObject devobj = (IDeviceObject)mo.Object;
						IDeviceIdentification devId = null;
						// The non-simulated identification is preferred so the target settings of
						// the real device are used.
						if (devobj is IDeviceObject5)
						{
							devId = ((IDeviceObject5)devobj).DeviceIdentificationNoSimulation;
						}
						else
						{
							devId = devobj.DeviceIdentification;
						}

						if (!(devId is IModuleIdentification))
						{
							ITargetSettings settings = APEnvironment.TargetSettingsMgr.Settings.GetTargetSettingsById(devId);

							if (settings != null)
							{
								string mappedLib = null;

								if (res != null)
								{
									string resFrom;
									string nameVer = string.Format("{0}, {1} ({2})", name, version, vendor);
									mappedLib = res.ResolvePlaceholder(settings, placeHolderLib, nameVer, out resFrom);
								}
								// The resolution service is tried first; the raw settings key
								// under library-management\placeholder-libraries is the fallback
								// when it yields nothing.
								if (string.IsNullOrEmpty(mappedLib))
								{
									string libmapStr = string.Format(@"library-management\placeholder-libraries\{0}", placeHolderLib);
									mappedLib = settings.GetStringValue(libmapStr, null);
								}
								if (!string.IsNullOrEmpty(mappedLib))
								{
									IManagedLibraryRepository repository;
									return APEnvironment.ManagedLibraryMgr.FindLibrary(mappedLib, out repository);
								}
							}
						}
					}
					iop = iop.Parent;
				}
			}

			// without registration everything is resolved against the IoConfig libraries
			string nameString = string.Format("{0}, {1} ({2})", name, version, vendor);
			IManagedLibraryRepository repo;
			return APEnvironment.ManagedLibraryMgr.FindLibrary(nameString, out repo);
		}
		
		internal IConnector GetModbusMasterConnector(IConnector con)
		{
			IConnector2 conn = con as IConnector2;
			while (conn != null)
			{
				// A master connector is accepted only if its driver info lists required libraries;
				// otherwise the search continues upward, and null means no ancestor qualified.
				if (conn.ModuleType == ModbusConstants.MODBUSMASTER_TYPE 
					|| conn.ModuleType == ModbusConstants.MODBUS_TCP_MASTER_TYPE)
				{
					IDriverInfo8 drivInfo = conn.DriverInfo as IDriverInfo8;
					if (drivInfo != null && drivInfo.RequiredLibs != null)
					{
						return conn;
					}
				}
				conn = GetParentConnector(conn) as IConnector2;
			}
			return null;
		}

		private IConnector GetParentConnector(IConnector connector)
		{
			// Assumes the connector supports IConnector5. The iterator and editor helper are
			// disposed before returning, and a non-connector parent yields null.
			using (IIoModuleIterator iter = ((IConnector5)connector).CreateModuleIterator())
			{
				if (iter.MoveToParent() && iter.Current.IsConnector)
				{
					using (IIoModuleEditorHelper moduleHelper = iter.Current.CreateEditorHelper())
					{
						return moduleHelper.GetConnector(false);
					}
				}
			}
			return null;
		}

		/// <summary>
		/// Handles of library projects regarded as loaded; filled by AfterLazyLibraryLoad and read by
		/// CheckIsLoaded.
		/// </summary>
		private List<int> _loadedProjects = new List<int>();
		/// <summary>
		/// Replacing the list through this setter discards handles recorded so far.
		/// </summary>
		public List<int> LoadedProjects
		{
			get { return _loadedProjects; }
			set { _loadedProjects = value; }
		}
	}
}
