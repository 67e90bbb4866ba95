/*
 * Holds the user settings and version data of one unit. Callers change the settable properties.
 * The device code fills the internal fields (rear-panel options, firmware, LP and LR versions, and
 * whether the front outputs may change), and read-only properties expose them.
 */
using System;

namespace Solteno.GPS12Usb
{
	public enum GPS12_FRONTOUT : byte
	{
		MHZ2048
	}

	public enum GPS12_OPTIONS : byte
	{
		NONE,
		EXTREF
	}

	public class GPS12DataUser
	{
		/// <summary>
		/// ApplyShiftGMT treats TimeZone as minutes, so a step of 30 lets callers move the offset
		/// in half-hour units, for example 330 for +5:30.
		/// </summary>
		private const int m_TimeZoneStep = 30;
		internal bool m_FrontOutputsCanChange = false;
		internal GPS12_OPTIONS m_RearPanelLo = GPS12_OPTIONS.NONE;
		internal GPS12_OPTIONS m_RearPanelUp = GPS12_OPTIONS.NONE;
		internal byte m_VerFwMajor;
		internal byte m_VerFwMinor;
		internal ushort m_VerFwYear;
		internal byte m_VerFwMonth;
		internal byte m_VerFwDay;
		internal byte m_VerLpMajor;
		internal byte m_VerLpMinor;
		internal byte m_VerLrMajor;
		internal byte m_VerLrMinor;

		public int TimeZone { get; set; }
		public int TimeZoneStep { get { return m_TimeZoneStep; } }
		public GPS12_DTFORM DateFormat { get; set; }
		public GPS12_FRONTOUT FrontOutputs { get; set; }
		public bool FrontOutputsCanChange { get { return m_FrontOutputsCanChange; } }
		public bool Front1PPSto10MHz { get; set; }
		public bool ExtRef { get; set; }
		public GPS12_OPTIONS RearPanelLo { get { return m_RearPanelLo; } }
		public GPS12_OPTIONS RearPanelUp { get { return m_RearPanelUp; } }
		public byte VerFwMajor { get { return m_VerFwMajor; } }
		public byte VerFwMinor { get { return m_VerFwMinor; } }
		public ushort VerFwYear { get { return m_VerFwYear; } }
		public byte VerFwMonth { get { return m_VerFwMonth; } }
		public byte VerFwDay { get { return m_VerFwDay; } }
		public byte VerLpMajor { get { return m_VerLpMajor; } }
		public byte VerLpMinor { get { return m_VerLpMinor; } }
		public byte VerLrMajor { get { return m_VerLrMajor; } }
		public byte VerLrMinor { get { return m_VerLrMinor; } }

		/// <summary>
		/// Either rear-panel slot can hold the external reference; the emulator puts it in the
		/// lower slot, so this returns true there.
		/// </summary>
		public bool HasExtRef()
		{
			return (RearPanelLo == GPS12_OPTIONS.EXTREF) || (RearPanelUp == GPS12_OPTIONS.EXTREF);
		}
	}
}
