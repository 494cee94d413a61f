using PELTELOR.ElreVia.Core;
using PELTELOR.ElreVia.Core.Online;
using System;

namespace PELTELOR.ElreVia.DeviceEditor.Util
{
	/// <summary>Follows the online state of the active application and signals when monitoring of the watchpoints should start or stop</summary>
	internal class WatchpointMonitor : IDisposable
	{
		/// <summary>This event is fired, when the online mode is started <seealso cref="Start()"/></summary>
		public event MonitoringEventHandler StartMonitoring;
		/// <summary>This event is fired, when the online mode is stopped <seealso cref="Stop()"/></summary>
		public event MonitoringEventHandler StopMonitoring;
		/// <summary>
		/// Guards FireStart and FireStop so each event fires only once per start and stop cycle.
		/// </summary>
		private bool monitoring;
		private IOnlineManager5 onlineManager;
		/// <summary>
		/// Set on login while the application is not running, so monitoring starts on the first
		/// later change into run.
		/// </summary>
		private bool pending;
		private OperatingState operatingState;


		public void Dispose()
		{
			// Stop also calls FireStop, but the monitoring flag stops the second call from firing
			// again.
			FireStop();
			this.Stop();
		}

		private void FireStart()
		{
			if (!monitoring)
			{
				{
					monitoring = true;
				}

				if (StartMonitoring != null)
				{
					StartMonitoring(this, EventArgs.Empty);
				}
			}
		}

		private void FireStop()
		{
			if (monitoring)
			{
				{
					monitoring = false;
				}

				if (StopMonitoring != null)
				{
					StopMonitoring(this, EventArgs.Empty);
				}
			}
		}

		/// <summary>Start the monitoring of the online module</summary>
		public void Start()
		{
			// Start must run before Stop or Dispose, since Stop uses onlineManager without a null
			// check.
			onlineManager = SystemInstances.OnlineMgr as IOnlineManager5;

			// add online handlers
			onlineManager.AfterApplicationLogin += new AfterApplicationLoginEventHandler(OnAfterApplicationLogin);
			onlineManager.BeforeApplicationLogout += new BeforeApplicationLogoutEventHandler(OnBeforeApplicationLogout);
			onlineManager.OperatingStateChanged += new OperatingStateChangedEventHandler(OnOperatingStateChanged);
			onlineManager.AfterDeviceLogout +=new AfterDeviceLogoutEventHandler(OnAfterDeviceLogout);

			// control the online state
			if (this.IsOnline())
			{
				//online already; a stopped application leaves the start pending, as on login
				this.OnAfterApplicationLogin(this, null);
			}
		}

		private void OnAfterApplicationLogin(object sender, OnlineEventArgs e)
		{
			IProject project = SystemInstances.Engine.Projects.PrimaryProject;

			Guid app = project.ActiveApplication;

			IOnlineApplication application = SystemInstances.OnlineMgr.GetApplication(app);

			// Monitoring starts only when the run bit is set; a stopped application sets pending
			// instead.
			if ((application.OperatingState & OperatingState.run) > 0)
			{
				pending = false;
				FireStart();
			}
			else
			{
				pending = true;
			}
		}

		private void OnBeforeApplicationLogout(object sender, OnlineCancelEventArgs e)
		{
			pending = false;
			FireStop();
		}

		private void OnAfterDeviceLogout(object sender, OnlineEventArgs e)
		{
			pending = false;
			FireStop();
		}

		private void OnOperatingStateChanged(object sender, OnlineEventArgs e)
		{
			IOnlineApplication application = SystemInstances.OnlineMgr.GetApplication(e.GuidObject);
			if (application != null) 
			{
				// Any application's state change is recorded, but only the active one's starts a
				// pending monitoring.
				operatingState = application.OperatingState;
				if (pending && e.GuidObject == SystemInstances.Engine.Projects.PrimaryProject.ActiveApplication)
				{
					if ((operatingState & OperatingState.run) > 0)
					{
						pending = false;
						FireStart();
					}
				}
			}
		}

		/// <summary>Stop the monitoring of the online module and also stop any monitors</summary>
		public void Stop()
		{
			// remove online handlers
			onlineManager.AfterApplicationLogin -= new AfterApplicationLoginEventHandler(OnAfterApplicationLogin);
			onlineManager.BeforeApplicationLogout -= new BeforeApplicationLogoutEventHandler(OnBeforeApplicationLogout);
			onlineManager.OperatingStateChanged -= new OperatingStateChangedEventHandler(OnOperatingStateChanged);
			onlineManager.AfterDeviceLogout -=new AfterDeviceLogoutEventHandler(OnAfterDeviceLogout);
			FireStop();
		}

		private bool IsOnline()
		{
			IProject project = SystemInstances.Engine.Projects.PrimaryProject;
			if (project != null)
			{
				Guid app = project.ActiveApplication;
				IOnlineApplication application = SystemInstances.OnlineMgr.GetApplication(app);
				return application != null && application.IsLoggedIn;
			}
			return false;
		}

		public delegate void MonitoringEventHandler(object sender, EventArgs e);
	}
}
