/*
 * Keeps a connector's driver info in step with a wanted function block instance: the required
 * library that holds it, and the type, diagnostic type and init method it is declared with.
 * CheckFB reports whether the current state already matches, and UpdateFB brings it there. Both
 * start with FindFB, which looks the instance up by variable name across the required libraries. A
 * missing library is added through AdjustRequiredLib before CreateFB adds the instance, and a null
 * definition means the instance should not exist.
 */
using System;
using System.Xml.Serialization;
using PELTELOR.ElreVia.Core.Objects;
using PELTELOR.ElreVia.DeviceObject;

namespace PELTELOR.ElreVia.DeviceEditorModbus
{
	internal static class ConfigManager
	{
		/// <summary>
		/// Returns true when both sides agree: no instance and no definition, or an instance whose
		/// library equals requiredLib and whose three names equal fb's. An instance that exists
		/// while fb is null counts as a mismatch.
		/// </summary>
		internal static bool CheckFB(IConnector2 con, IRequiredLib4 requiredLib, FBInstance fb, string instanceName)
		{
			IRequiredLib4 currentLib;
			IFbInstance currentInstance = FindFB(con, instanceName, out currentLib);
			if (currentInstance == null)
				return fb == null;
			if (fb == null)
				return false;
			return CheckLibEqual(requiredLib, currentLib) && CheckFBMatch(fb, currentInstance as IFbInstance3);
		}
		
		/// <summary>
		/// Returns the first instance whose variable name equals instanceName, scanning library by
		/// library, with its library in reqlib. Both are null when nothing matches or when the
		/// driver info or its library list is null.
		/// </summary>
		internal static IFbInstance FindFB(IConnector2 con, string instanceName, out IRequiredLib4 reqlib)
		{
			if (con.DriverInfo != null && con.DriverInfo.RequiredLibs != null)
			{
				foreach (IRequiredLib4 lib in con.DriverInfo.RequiredLibs)
				{
					foreach (IFbInstance instance in lib.FbInstances)
					{
						if (instance.Instance.Variable == instanceName)
						{
							reqlib = lib;
							return instance;
						}
					}
				}
			}
			reqlib = null;
			return null;
		}
		
		static bool CheckFBMatch(FBInstance fb, IFbInstance3 inst)
		{
			return fb.instanceType == inst.FbName && fb.instanceTypeDiag == inst.FbNameDiag && fb.initMethodName == inst.InitMethodName;
		}
		
		/// <summary>
		/// Two libraries are equal when they are the same reference, or when name, version, vendor
		/// and placeholder flag all match; Identifier is not compared.
		/// </summary>
		static bool CheckLibEqual(IRequiredLib4 requiredLib, IRequiredLib4 lib)
		{
			return ( lib == requiredLib
					|| ( (lib.LibName.Equals(requiredLib.LibName))
					    && (lib.Version.Equals(requiredLib.Version))
					    && (lib.Vendor.Equals(requiredLib.Vendor))
					    && (lib.PlaceHolderLib == requiredLib.PlaceHolderLib) ) );
		}

		internal static void UpdateFB(IConnector2 con, IRequiredLib4 requiredLib, FBInstance instanceDef, string instanceName)
		{
			IRequiredLib4 currentLib;
			IFbInstance currentInstance = FindFB(con, instanceName, out currentLib);
			if (currentInstance == null)
			{
				if (instanceDef != null)
					CreateFB(AdjustRequiredLib(con.DriverInfo, requiredLib), instanceDef, instanceName);
			}
			else
			{
				// A null definition removes currentLib from the list as a whole, together with any
				// other instances it holds.
				if (instanceDef == null)
				{
					((IRequiredLibsList2)con.DriverInfo.RequiredLibs).RemoveRequiredLib(currentLib);
				}
				else
				{
					if (!CheckLibEqual(currentLib, requiredLib))
					{
						((IRequiredLibsList2)con.DriverInfo.RequiredLibs).RemoveRequiredLib(currentLib);
						CreateFB(AdjustRequiredLib(con.DriverInfo, requiredLib), instanceDef, instanceName);
						return;
					}
					
					// Here the library already matches, so only the instance is swapped for a new
					// one in that same library.
					if (!CheckFBMatch(instanceDef, currentInstance as IFbInstance3))
					{
						(currentLib.FbInstances as IFbInstanceList2).RemoveFbInstance(currentInstance);
						CreateFB(currentLib, instanceDef, instanceName);
					}
				}
			}
		}

		static void CreateFB(IRequiredLib4 targetLib, FBInstance fb, string instanceName)
		{
			IFbInstance4 fbInst = (IFbInstance4)(targetLib.FbInstances as IFbInstanceList2).AddFbInstance(fb.instanceType, instanceName);
			if (fbInst != null)
			{
				fbInst.Instance.CreateVariable = true;
				fbInst.FbNameDiag = fb.instanceTypeDiag;
				fbInst.InitMethodName = fb.initMethodName;
			}
		}

		static IRequiredLib4 AdjustRequiredLib(IDriverInfo driverInfo, IRequiredLib4 requiredLib)
		{
			IRequiredLib4 currentRequiredLib = null;
			// There is no break, so if several libraries are equal the last one wins.
			foreach (IRequiredLib4 lib in driverInfo.RequiredLibs)
			{
				if (CheckLibEqual(requiredLib, lib))
					currentRequiredLib = lib;
			}
			
			if (currentRequiredLib == null)
			{
				((IRequiredLibsList2)driverInfo.RequiredLibs).AddRequiredLib(requiredLib.LibName, requiredLib.Vendor, requiredLib.Version, requiredLib.Identifier, requiredLib.PlaceHolderLib);
				foreach (IRequiredLib4 lib in driverInfo.RequiredLibs)
				{
					if (CheckLibEqual(requiredLib, lib))
						currentRequiredLib = lib;
				}
			}
			
			return currentRequiredLib;
		}
	}
	
	internal class FBInstance
	{
		internal string instanceType = string.Empty;
		internal string instanceTypeDiag = string.Empty;
		internal string initMethodName = string.Empty;
	}
}
