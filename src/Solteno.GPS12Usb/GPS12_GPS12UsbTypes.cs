/*
 * Shared value types for the unit. Enums cover date formats, loader results and states, hex file
 * kinds, memory blocks and pages. Small classes hold a date, a time, a coordinate and loader
 * progress. The date and time classes copy field by field into an existing target and format
 * themselves. GPS12_DATETIME joins both and delegates to them.
 */
using System;

namespace Solteno.GPS12Usb
{
	public enum GPS12_DTFORM
	{
		YYYYsMMsDD,
		YYdMMdDD,
		YYsMMsDD,
		DDdMMdYYYY,
		DDsMMsYYYY,
		DDdMMdYY,
		DDsMMsYY,
		MMsDDsYYYY
	}

	public enum GPS12_LDRERRS : byte
	{
		NOFILE,
		BADFILE,
		DIFFTYPES,
		SAMEVERSION,
		LOWERVERSION,
		UPLOADFAIL,
		OK,
		COMMERROR,
		CHECKING
	}

	public enum GPS12_LDRSTATE : byte
	{
		NOTHING,
		PREPARING,
		UPLOADING,
		FINISHING,
		FINISHED,
		ERROR,
		STARTING,
		CHECKING
	}

	public enum GPS12_HEXTYPE : byte
	{
		NODEVICE,
		FW,
		LP,
		LDR
	}

	/// <summary>Indexes of the unit's memory table (XDATA blocks)</summary>
	public enum GPS12_XMEM
	{
		OSC = 1,
		POWERS = 5,
		GFAILC = 9
	}

	/// <summary>Memory pages: XDATA, and the flash pages (page 2 holds the system store)</summary>
	public enum GPS12_PAGE : byte
	{
		XDATA = 0,
		BOOT = 1,
		LOADER = 3,
		LANGUAGE = 4
	}

	public class GPS12_DATE
	{
		public ushort y;
		public byte m, d;

		/// <summary>
		/// Fills the given object instead of returning a new one, so everyone holding that
		/// reference sees the new values. A null target is skipped.
		/// </summary>
		public void CopyTo(GPS12_DATE date)
		{
			if (date == null)
				return;
			date.y = y;
			date.m = m;
			date.d = d;
		}

		public String ToString(GPS12_DTFORM format)
		{
			switch (format)
			{
				case GPS12_DTFORM.YYYYsMMsDD: return String.Format("{0:D4}/{1:D2}/{2:D2}", y, m, d);
				// Two-digit forms print y minus 2000, so year 2024 with month 5 and day 1 gives
				// 24-05-01.
				case GPS12_DTFORM.YYdMMdDD: return String.Format("{0:D2}-{1:D2}-{2:D2}", (y-2000), m, d);
				case GPS12_DTFORM.YYsMMsDD: return String.Format("{0:D2}/{1:D2}/{2:D2}", (y-2000), m, d);
				case GPS12_DTFORM.DDdMMdYYYY: return String.Format("{0:D2}-{1:D2}-{2:D4}", d, m, y);
				case GPS12_DTFORM.DDsMMsYYYY: return String.Format("{0:D2}/{1:D2}/{2:D4}", d, m, y);
				case GPS12_DTFORM.DDdMMdYY: return String.Format("{0:D2}-{1:D2}-{2:D2}", d, m, (y-2000));
				case GPS12_DTFORM.DDsMMsYY: return String.Format("{0:D2}/{1:D2}/{2:D2}", d, m, (y-2000));
				case GPS12_DTFORM.MMsDDsYYYY: return String.Format("{0:D2}/{1:D2}/{2:D4}", m, d, y);
				// Any value outside the enum falls back to year-month-day with dashes, such as
				// 2024-05-01.
				default: return String.Format("{0:D4}-{1:D2}-{2:D2}", y, m, d);
			}
		}
	}

	public class GPS12_TIME
	{
		public byte h, m, s;

		public void CopyTo(GPS12_TIME t)
		{
			if (t == null)
				return;
			t.h = h;
			t.m = m;
			t.s = s;
		}

		public override String ToString()
		{
			return String.Format("{0:D2}:{1:D2}:{2:D2}", h, m, s);
		}
	}

	public class GPS12_DATETIME
	{
		public GPS12_DATE date = new GPS12_DATE();
		public GPS12_TIME time = new GPS12_TIME();

		public void CopyTo(GPS12_DATETIME dt)
		{
			// Nothing is copied when the target or either of its parts is null, so a partial copy
			// never happens.
			if (dt == null || dt.date==null || dt.time==null)
				return;
			date.CopyTo(dt.date);
			time.CopyTo(dt.time);
		}

		public String ToString(GPS12_DTFORM format)
		{
			String str = date.ToString(format);
			// Date and time are separated by two spaces, for example 2024/05/01  12:00:00.
			str += "  " + time.ToString();
			return str;
		}
	}

	public class GPS12_COORDS
	{
		public enum TYPE : int { N, S, W, E }

		public byte deg;
		public byte min;
		public double sec;
		public GPS12_COORDS.TYPE type;

		/// <summary>
		/// With exact, seconds keep three decimals. Otherwise they are cast to int, which
		/// truncates: 30.9 prints as N10°20'30''.
		/// </summary>
		public String ToString(bool exact)
		{
			if (exact)
				return String.Format("{0:S}{1:D2}°{2:D2}'{3:00.000}''", type.ToString(), deg, min, sec);
			return String.Format("{0:S}{1:D2}°{2:D2}'{3:D2}''", type.ToString(), deg, min, (int)sec);
		}
	}

	public class GPS12_LdrInfo
	{
		public String Path = null;
		public GPS12_LDRERRS Result;
		public GPS12_LDRSTATE State;
		public double Progress;
		public GPS12_HEXTYPE Type;
		public byte VerMinor, VerMajor, LanguagesCount;
	}
}
