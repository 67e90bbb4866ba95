/*
 * Emulates a unit entirely in memory, filling the same data objects a real device would. The
 * constructor sets a serial number and fixed hardware options, then reads every block once. The
 * read methods generate values, and most writes just return true. GNSSRead cycles a count of
 * locked satellites. OscRead uses that count to choose the oscillator state, and entering holdover
 * adds an alarm log entry.
 */
using System;
using System.Drawing;

namespace Solteno.GPS12Usb
{
	internal class Gps12DeviceEmulator : IGps12Dev, IGps12DevEmuParams
	{
		public override bool GNSSRead(bool bFlash)
		{
			m_GNSS.m_State = GPS12_GNSSSTATE.OK;
			m_GNSS.m_Latitude.type = GPS12_COORDS.TYPE.N;
			m_GNSS.m_Longitude.type = GPS12_COORDS.TYPE.E;
			m_GNSS.m_Longitude.deg = m_GNSS.m_Latitude.deg = 10;
			m_GNSS.m_Longitude.min = m_GNSS.m_Latitude.min = 20;
			m_GNSS.m_Longitude.sec = m_GNSS.m_Latitude.sec = 30.0;
			InitDateTime(m_GNSS.m_DateTime);

			// The lock count advances only on wall-clock seconds divisible by five, so the sky
			// view changes in steps. It climbs to 15 and then wraps to 0.
			if (DateTime.Now.Second%5 == 0)
			{
				if (++m_GNSS.m_LockedTo > 15)
					m_GNSS.m_LockedTo = 0;

				// Clearing every signal first leaves satellites beyond the new count with none.
				for (int i = 0; i < m_GNSS.m_Satellites.Length; i++)
					m_GNSS.m_Satellites[i].Signal = 0;

				Random rnd = new Random();
				for (int i = 0; i < m_GNSS.m_LockedTo; i++)
				{
					m_GNSS.m_Satellites[i].Azimuth = GetRndValue(rnd, 360);
					m_GNSS.m_Satellites[i].Elevation = GetRndValue(rnd, 100);
					m_GNSS.m_Satellites[i].Signal = GetRndValue(rnd, 10);
				}
				// Sets one low bit per locked satellite: a count of 3 gives 7 (binary 111), and 0
				// gives 0.
				m_GNSS.m_SvPrns = (uint)Math.Pow(2, m_GNSS.m_LockedTo) - 1;
			}
			return true;
		}

		public override bool GNSSWrite(bool bFlash)
		{
			return true;
		}

		private void AlarmInit()
		{
			// Every alarm type starts as urgent, so none is disabled and each gets one log entry
			// in the next loop.
			for (int i = 0; i < (int)GPS12_ALATYPE.COUNT; i++)
				m_Alarm.Setup[i] = GPS12_ALASETUP.URGENT;

			for (int i = 0; i < (int)GPS12_ALATYPE.COUNT; i++)
				AlarmAddLog((GPS12_ALATYPE)i);
		}

		public override bool AlarmRead(bool bFlash)
		{
			return true;
		}

		public override bool AlarmWrite(bool bFlash)
		{
			return true;
		}

		public override bool AlarmClearLogs(bool bFlash)
		{
			m_Alarm.m_LogsTotal = 0;
			m_Alarm.m_LogsNew = 0;
			return true;
		}

		private void AlarmAddLog(GPS12_ALATYPE type)
		{
			// Disabled alarm types leave no log entry.
			if (GPS12_ALASETUP.DISABLED == m_Alarm.Setup[(int)type])
				return;

			// Shifts every entry down one slot so index 0 can take the newest. The oldest entry at
			// index 49 is overwritten, which keeps 50 entries, and the total is capped at the same
			// 50.
			for (int i = 49; i > 0; i--)
			{
				m_Alarm.Logs[i].alarm = m_Alarm.Logs[i - 1].alarm;
				m_Alarm.Logs[i - 1].start.CopyTo(m_Alarm.Logs[i].start);
				m_Alarm.Logs[i - 1].stop.CopyTo(m_Alarm.Logs[i].stop);
			}
			if (++m_Alarm.m_LogsTotal > 50)
				m_Alarm.m_LogsTotal = 50;
			m_Alarm.Logs[0].alarm = type;
			InitDateTime(m_Alarm.Logs[0].start);
			InitDateTime(m_Alarm.Logs[0].stop);
			// Counts entries added since the last AlarmClearLogs, which resets it together with
			// the total.
			m_Alarm.m_LogsNew++;
		}

		public override bool LoaderLoad(GPS12_LdrInfo info)
		{
			// Reports the upload as done at once; info.Path is not read.
			info.State = GPS12_LDRSTATE.FINISHING;
			info.Progress = 100.0;
			return true;
		}

		public override bool LoaderInit(GPS12_LdrInfo info)
		{
			info.State = GPS12_LDRSTATE.PREPARING;
			info.Type = GPS12_HEXTYPE.FW;
			info.VerMajor = 1;
			info.VerMinor = 1;
			return true;
		}

		public override bool PowerRead(bool bFlash)
		{
			InitDate(m_Power.m_LastFastCharging);
			// Battery presence follows the installed flag set through SetPowerHW, so each read
			// overrides SetPowerUseBattery.
			m_Power.m_HasBattery = (m_Power.m_SrcInfo[(int)GPS12_POWSRC.BATTERY].installed);
			return true;
		}

		public override bool PowerWrite(bool bFlash)
		{
			// Requesting conditioning switches the active source to the battery.
			if (m_Power.StartConditioning)
				m_Power.m_Active = GPS12_POWSRC.BATTERY;

			return true;
		}

		public Gps12DeviceEmulator(bool connected)
		{
			// The serial number is the first six decimal digits of this object's hash code, so
			// 1234567890 becomes 123456. Shorter strings are used whole.
			string str = ((uint)GetHashCode()).ToString();
			if (str.Length > 6)
				str = str.Remove(6, str.Length - 6);
			m_Syst.m_SerialNum = Convert.ToUInt32(str);
			m_State = connected ? GPS12_DEVSTATE.CONNECTED : GPS12_DEVSTATE.DISCONNECTED;
			m_User.FrontOutputs = GPS12_FRONTOUT.MHZ2048;
			AlarmInit();
			// Runs after AlarmInit, so Setup is filled before OscRead may log a holdover alarm.
			ReadBaseInfo(true);
			SetRubOscModel(GPS12_OSCMODEL.PRS);
			SetGnssRecvModel(GPS12_GNSSMODEL.TRIMBLE);
			SetRearPanelOption(true, GPS12_OPTIONS.NONE);
			SetRearPanelOption(false, GPS12_OPTIONS.EXTREF);
			SetPowerActive(GPS12_POWSRC.VAC110240);
			SetPowerCharging(50);
			SetPowerHW(GPS12_POWSRC.VAC110240, true, true);
			SetPowerHW(GPS12_POWSRC.BATTERY, true, true);
		}

		public override string TestsRun()
		{
			return "All tests passed.";
		}

		public override bool ReadBaseInfo(bool remoteState)
		{
			// OscRead runs before GNSSRead here, so it decides the state from the lock count left
			// by the previous GNSS read.
			OscRead(false);
			GNSSRead(false);
			AlarmRead(false);
			PowerRead(false);
			UserRead(false);
			SystRead(false);
			return true;
		}

		public override bool SystRead(bool bFlash)
		{
			return true;
		}

		public override bool SystWrite(bool bFlash)
		{
			return true;
		}

		private void InitTime(GPS12_TIME time)
		{
			// Starts from UTC and shifts by the user time zone, so emulated times follow TimeZone
			// rather than the PC's local zone.
			DateTime now = DateTime.Now.ToUniversalTime();
			time.h = (byte)now.Hour;
			time.m = (byte)now.Minute;
			time.s = (byte)now.Second;
			Utils.ApplyShiftGMT(m_User.TimeZone, time);
		}

		private void InitDate(GPS12_DATE date)
		{
			date.y = (ushort)DateTime.Now.Year;
			date.m = (byte)DateTime.Now.Month;
			date.d = (byte)DateTime.Now.Day;
		}

		private void InitDateTime(GPS12_DATETIME dt)
		{
			InitDate(dt.date);
			InitTime(dt.time);
		}

		private double GetRndValue(Random rnd, int value)
		{
			// Returns a whole part from 0 to value-1 plus one decimal from 0.0 to 0.9. For value
			// 360 the range is 0.0 to 359.9.
			double res = 0.1 * (rnd.Next() % 10);
			res += rnd.Next() % value;
			return res;
		}

		public override bool SystResetMCU()
		{
			return true;
		}

		public override Bitmap SystGetSnapshot()
		{
			// Constructing a new Bitmap from the resource image gives the caller its own copy to
			// dispose.
			return new Bitmap(Solteno.GPS12Usb.Properties.Resource.imgSnapshot);
		}

		public override void Disconnect()
		{
			m_State = GPS12_DEVSTATE.DISCONNECTED;
		}

		public override IGps12DevEmuParams GetEmulatorParams()
		{
			// The emulator itself is its parameter interface, so the setters below change this
			// same instance.
			return this;
		}

		public override bool RawRead(GPS12_XMEM memory, byte[] buffer)
		{
			return false;
		}

		public override bool RawWrite(GPS12_XMEM memory, byte[] buffer)
		{
			return false;
		}

		public override bool UserRead(bool bFlash)
		{
			m_User.m_VerFwMajor = 1;
			m_User.m_VerFwMinor = 0;
			m_User.m_VerFwYear = (ushort)DateTime.Now.Year;
			m_User.m_VerFwMonth = (byte)DateTime.Now.Month;
			m_User.m_VerFwDay = (byte)DateTime.Now.Day;
			m_User.m_VerLpMajor = 1;
			m_User.m_VerLpMinor = 0;
			m_User.m_VerLrMajor = 1;
			m_User.m_VerLrMinor = 0;
			// Copied on every read, so it follows any later change to the system's PCA feature
			// flag.
			m_User.m_FrontOutputsCanChange = m_Syst.HasFeaturesPCA;
			return true;
		}

		public override bool UserWrite(bool bFlash)
		{
			return true;
		}

		public void SetRubOscModel(GPS12_OSCMODEL model)
		{
			// Goes through the same byte mapping as a real read, which also sets the model name.
			Utils.DefineOscModel((byte)model, m_Oscr);
		}

		public void SetGnssRecvModel(GPS12_GNSSMODEL model)
		{
			Utils.DefineGNSSRecvModel((byte)model, m_GNSS);
		}

		public void SetRearPanelOption(bool upper, GPS12_OPTIONS option)
		{
			if (upper)
				m_User.m_RearPanelUp = option;
			else
				m_User.m_RearPanelLo = option;
		}

		public void SetPowerUseBattery(bool use)
		{
			m_Power.m_HasBattery = use;
		}

		public void SetPowerCharging(byte charging)
		{
			m_Power.m_Charging = charging;
		}

		public void SetPowerActive(GPS12_POWSRC active)
		{
			m_Power.m_Active = active;
		}

		public void SetPowerHW(GPS12_POWSRC src, bool connected, bool installed)
		{
			m_Power.m_SrcInfo[(int)src].connected = connected;
			m_Power.m_SrcInfo[(int)src].installed = installed;
		}

		public void SetFronOut1PPSto10MHz(bool to10MHz)
		{
			m_User.Front1PPSto10MHz = to10MHz;
		}

		public void SetSysFeatures(uint features)
		{
			m_Syst.m_Features = features;
		}

		public override bool OscRead(bool bFlash)
		{
			// In AUTOMATIC mode, more than three locked satellites mean GPS discipline; three or
			// fewer mean holdover.
			if (Oscr.Mode == GPS12_OSCMODE.AUTOMATIC)
			{
				if (m_GNSS.m_LockedTo > 3)
					m_Oscr.m_State = GPS12_OSCSTATE.DISBYGPS;
				else
					m_Oscr.m_State = GPS12_OSCSTATE.HOLDOVER;
			}
			else if (GPS12_OSCMODE.DISBYEXT == Oscr.Mode)
				m_Oscr.m_State = GPS12_OSCSTATE.DISBYEXT;
			else
				m_Oscr.m_State = GPS12_OSCSTATE.MANHOVER;
			// Since is restamped only when the state changes, so it keeps the time the current
			// state began. Entering HOLDOVER also logs an alarm.
			if (m_Oscr.m_SinceWhat != Oscr.State)
			{
				if (GPS12_OSCSTATE.HOLDOVER == Oscr.State)
					AlarmAddLog(GPS12_ALATYPE.HOLDOVER);
				m_Oscr.m_SinceWhat = Oscr.State;
				InitDateTime(m_Oscr.Since);
			}
			return true;
		}

		public override bool OscWrite(bool bFlash)
		{
			return true;
		}
	}
}
