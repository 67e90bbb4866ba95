/*
 * Helpers for the device code. They map model bytes to enum values and display names, compare and
 * fill byte arrays, and shift a time of day by a time-zone offset in minutes.
 */
using System;

namespace Solteno.GPS12Usb
{
    class Utils
    {
		public static void DefineGNSSRecvModel(byte model, GPS12DataGNSS data)
		{
			// The byte is cast straight to the enum, so an unlisted value is kept as it is and
			// only the name becomes Unknown.
			data.m_Model = (GPS12_GNSSMODEL)model;
			switch (data.m_Model)
			{
				case GPS12_GNSSMODEL.TRIMBLE: data.m_ModelName = "GPS"; break;
				case GPS12_GNSSMODEL.MNPM3:   data.m_ModelName = "GLONASS/GPS"; break;
				default:				      data.m_ModelName = "Unknown"; break;
			}
		}

		public static void DefineOscModel(byte model, GPS12DataOsc data)
		{
			switch (model)
			{
				case 0: data.m_ModelName="Rubidium High Stability"; data.m_Model=GPS12_OSCMODEL.PRS; break;
				case 1: data.m_ModelName="Rubidium Standard"; data.m_Model=GPS12_OSCMODEL.SRO; break;
				case 2: data.m_ModelName="OCXO"; data.m_Model=GPS12_OSCMODEL.SXO; break;
				// An unknown byte still sets the model to PRS; only the name shows it is unknown.
				default: data.m_ModelName="Unknown"; data.m_Model=GPS12_OSCMODEL.PRS; break;
			}
		}

		/// <summary>
		/// Returns -1 when the arrays match and otherwise the first differing index. Differing
		/// lengths also return 0, the same value as a difference at index 0.
		/// </summary>
		public static int ByteArrayCompare(byte[] array0, byte[] array1)
		{
			if (array0.Length != array1.Length)
				return 0;
			for (int i = 0; i < array0.Length; i++)
				if (array0[i] != array1[i])
					return i;
			return -1;
		}

		public static void ByteArrayFill(byte[] array, byte value)
		{
			for (int i = 0; i < array.Length; i++)
				array[i] = value;
		}

		public static void ApplyShiftGMT(int timeZone, GPS12_TIME time)
		{
			TimeSpan res = new TimeSpan(time.h, time.m, time.s);
			int h1, m1;
			// timeZone is in minutes. For -90, h1 is -1 and m1 is -30, so 12:00:00 becomes
			// 10:30:00.
			h1 = timeZone / 60;
			m1 = timeZone - (h1 * 60);
			res = res.Add(new TimeSpan(h1, m1, 0));
			// Only a negative result wraps, by adding one day: 00:30 minus 60 minutes gives 23:30.
			// A result past midnight needs no wrap, because Hours is the time-of-day part: 23:00
			// plus 120 minutes gives Hours 1.
			if (res.Ticks < 0)
				res = res.Add(TimeSpan.FromDays(1));
			time.s = (byte)res.Seconds;
			time.m = (byte)res.Minutes;
			time.h = (byte)res.Hours;
		}
	}
}
