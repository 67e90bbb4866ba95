/*
 * Initializes the device manager, prints a count and readings for the emulated units and then the
 * plugged units, and uninitializes the manager last, so both device queries run between those two
 * calls.
 */
using System;
using System.Collections.Generic;
using Solteno.GPS12Usb;

/// <summary>Lists the emulated units and the plugged units with their main readings</summary>
class Program
{
	static void Main()
	{
		Gps12DevsManager.Initialize();
		Print("Emulated units", Gps12DevsManager.GetEmulationDevices());
		Print("Plugged units", Gps12DevsManager.GetTargetDevices());
		Gps12DevsManager.UnInitialize();
	}

	static void Print(string title, List<IGps12Dev> devs)
	{
		Console.WriteLine("{0}: {1}", title, devs.Count);
		foreach (IGps12Dev dev in devs)
		{
			Console.WriteLine("  Serial {0}: {1}, {2}", dev.Syst.SerialNum, dev.Oscr.ModelName, dev.Oscr.State);
			// The date is formatted with each unit's own User.DateFormat, so dates can print
			// differently from one unit to the next.
			Console.WriteLine("    GNSS {0} {1}, {2}", dev.GNSS.Latitude.ToString(false), dev.GNSS.Longitude.ToString(false),
				dev.GNSS.DateTime.ToString(dev.User.DateFormat));
			Console.WriteLine("    Power from {0}, firmware {1}.{2}", dev.Power.Active, dev.User.VerFwMajor, dev.User.VerFwMinor);
		}
	}
}
