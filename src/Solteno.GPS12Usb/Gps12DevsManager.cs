/*
 * Keeps a shared static list of connected units and reacts to USB removals. Initialize starts a
 * WMI watcher that polls every second for deleted Win32_USBControllerDevice instances. For events
 * matching the unit's VID/PID, the handler disconnects each listed device whose HID path has
 * vanished, unless some device is uploading. GetTargetDevices rebuilds the list from current HID
 * paths after disconnecting the previous entries.
 */
using System;
using System.Collections.Generic;
using System.Management;

namespace Solteno.GPS12Usb
{
    public class Gps12DevsManager
    {
		private static IGps12Dev m_DevEmpty = new Gps12DeviceEmulator(false);
		private static List<IGps12Dev> m_DevsList = new List<IGps12Dev>();
		private static ManagementEventWatcher m_Watcher = null;

		public static IGps12Dev DevEmpty { get { return m_DevEmpty; } }

		public static void Initialize()
		{
			try
			{
				WqlEventQuery query = new WqlEventQuery();
				query.EventClassName = "__InstanceDeletionEvent";
				query.WithinInterval = new TimeSpan(0, 0, 1);
				query.Condition = "TargetInstance ISA 'Win32_USBControllerDevice'";
				m_Watcher = new ManagementEventWatcher(query);
				m_Watcher.EventArrived += new EventArrivedEventHandler(EventWatcherEvent);
				m_Watcher.Start();
			}
			catch (Exception) { UnInitialize(); }
		}

		public static void UnInitialize()
		{
			if (m_Watcher == null) return;
			m_Watcher.EventArrived -= new EventArrivedEventHandler(EventWatcherEvent);
			m_Watcher.Stop();
			m_Watcher.Dispose();
			m_Watcher = null;
			ReleaseTargetDevices();

			// After the watcher is gone, asks setup to re-check every device instance with the
			// unit's VID and PID.
			HidUsb.InvalidateDevices(Gps12rTargetHid.DEV_VID,Gps12rTargetHid.DEV_PID);
		}

		public static List<IGps12Dev> GetEmulationDevices()
		{
			List<IGps12Dev> devs = new List<IGps12Dev>();
			// Always returns five new connected emulators. They are not added to the shared list,
			// so the watcher never touches them.
			for (int i = 0; i < 5; i++)
				devs.Add(new Gps12DeviceEmulator(true));
			return devs;
		}

		private static void ReleaseTargetDevices()
		{
			foreach (IGps12Dev i in m_DevsList)
				i.Disconnect();
			m_DevsList.Clear();
		}

        public static List<IGps12Dev> GetTargetDevices()
        {
			ReleaseTargetDevices();
			List<string> paths = HidUsb.GetDevsPaths();

			foreach (string i in paths)
				if (-1 != i.IndexOf(Gps12rTargetHid.DEV_VIDPD))
					m_DevsList.Add(new Gps12DeviceTarget(i, true));

			// Returns the shared list itself, so a later call clears and refills the same object
			// the caller holds.
			return m_DevsList;
        }

		public static void EventWatcherEvent(System.Object sender, EventArrivedEventArgs e)
		{
			try
			{
			    ManagementBaseObject classInstance = (ManagementBaseObject)e.NewEvent["TargetInstance"];
			    // The dependent path is lower-cased before the VID/PID substring match.
			    string target = classInstance["Dependent"].ToString().ToLower();
			    if (-1 == target.IndexOf(Gps12rTargetHid.DEV_VIDPD))
			    {
			        return;
			    }
			    foreach (IGps12Dev i in m_DevsList)
			    {
			        // While any listed device has the UPLOADING flag, the whole removal check is
			        // skipped.
			        if ((i.State & GPS12_DEVSTATE.UPLOADING) != 0)
			            return;
			    }
			    List<string> paths = HidUsb.GetDevsPaths();
			    bool found;
			    foreach (IGps12Dev i in m_DevsList)
			    {
			        found = false;
			        // The cast expects only target devices in the list. Any other type would
			        // throw, and the empty catch would end the check.
			        Gps12DeviceTarget dev = (Gps12DeviceTarget)i;
			        foreach (string j in paths)
			        {
			            if (j == dev.GetPath())
			            {
			                found = true;
			            }
			        }
			        if (!found)
			        {
			            dev.Disconnect();
			        }
			    }
			}
			catch (Exception) { }
		}
    }
}
