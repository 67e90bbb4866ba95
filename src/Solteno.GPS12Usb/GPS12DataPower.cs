namespace Solteno.GPS12Usb
{
	public enum GPS12_POWSTANBY : byte
	{
		ASK
	}

	public enum GPS12_POWCONDNG : byte
	{
		ASK
	}

	public enum GPS12_POWSRC : byte
	{
		VAC110240,
		VDC48,
		BATTERY,
		VDC12,
		VRUBIDIUM
	}

	public class GPS12_POWSRCINFO
	{
		public bool installed;
		public bool connected;
	}

	public class GPS12DataPower
	{
		public GPS12_POWSTANBY Standby;
		public GPS12_POWCONDNG Conditioning;
		public bool StartConditioning;

		internal GPS12_DATE m_LastFastCharging = new GPS12_DATE();
		internal bool m_HasBattery;
		internal GPS12_POWSRC m_Active;
		internal byte m_Charging;
		internal bool m_IsInConditioning;
		internal GPS12_POWSRCINFO[] m_SrcInfo = new GPS12_POWSRCINFO[5];

		public GPS12DataPower()
		{
			for (int i = 0; i < m_SrcInfo.Length; i++)
				m_SrcInfo[i] = new GPS12_POWSRCINFO();
		}

		public GPS12_DATE LastFastCharging { get { return m_LastFastCharging; } }
		public bool HasBattery { get { return m_HasBattery; } }
		public GPS12_POWSRC Active { get { return m_Active; } }
		public byte Charging { get { return m_Charging; } }
		public bool IsInConditioning { get { return m_IsInConditioning; } }
		public GPS12_POWSRCINFO[] SrcInfo { get { return m_SrcInfo; } }
	}
}
