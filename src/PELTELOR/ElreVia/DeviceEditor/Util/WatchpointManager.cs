/*
 * Creates online watches for parameters that can be watched, attaches the caller's handler to each
 * watch's Changed event and remembers each pair. RemoveWatchpoints uses these pairs to detach and
 * release every watch created here.
 */
using System.Collections.Generic;
using PELTELOR.ElreVia.DeviceObject;
using PELTELOR.ElreVia.Core.Online;
using PELTELOR.ElreVia.Core;
using System.Windows.Forms;

namespace PELTELOR.ElreVia.DeviceEditor.Util
{
	internal class WatchpointManager
	{
		/// <summary>
		/// Keeps the exact delegate added to each watch so that the same delegate can be removed
		/// later.
		/// </summary>
		Dictionary<IOnlineVarRef, OnlineVarRefEventHandler> onlineRefs = new Dictionary<IOnlineVarRef, OnlineVarRefEventHandler>();

		internal void CreateWatchpoint(IParameter param, OnlineVarRefEventHandler changeHandler)
		{
			IOnlineVarRef onlineRef = this.CreateOnlineRef(param);
			if (onlineRef != null)
			{
				onlineRef.Changed += changeHandler;
				onlineRefs[onlineRef] = changeHandler;
				// Calls the handler immediately when the watch is already ok, so the caller gets
				// the current value without waiting for a change.
				if (onlineRef.State == VarRefState.ok)
				{
					changeHandler(onlineRef);
				}
			}
		}

		internal void RemoveWatchpoints()
		{
			foreach (IOnlineVarRef onlineRef in onlineRefs.Keys)
			{
				onlineRef.Changed -= onlineRefs[onlineRef];
				onlineRef.Release();
			}
			onlineRefs.Clear();
		}

		/// <summary>
		/// Returns default(T) unless the state is ok and the value's runtime type is exactly T; for
		/// example, a boxed short read as int gives 0.
		/// </summary>
		internal T GetValue<T>(IOnlineVarRef varRef)
		{
			if (varRef.State == VarRefState.ok && varRef.Value.GetType() == typeof(T))
			{
				return (T)varRef.Value;
			}
			return default(T);
		}

		private IOnlineVarRef CreateOnlineRef(IParameter param)
		{
			if (param != null)
			{
				IDataElement2 de2 = param as IDataElement2;
				if (de2 != null && de2.CanWatch)
				{
					return de2.CreateWatch();
				}
			}

			return null;
		}
	}
}
