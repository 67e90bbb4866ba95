namespace Solteno.GPS12Usb
{
	public enum GPS12_GNSSMODE : byte
	{
		GPS
	}

	public enum GPS12_GNSSMODEL : byte
	{
		TRIMBLE,
		MNPM3,
		UNKNOWN
	}

	public enum GPS12_GNSSSTATE : byte
	{
		OK
	}

	public class GPS12_GNSSSATELLITE
	{
		public double Signal;
		public double Azimuth;
		public double Elevation;
	}

	public class GPS12DataGNSS
	{
		public GPS12_GNSSMODE Mode;
		public int AntennaDelay;

		internal GPS12_GNSSMODEL m_Model;
		internal string m_ModelName;
		internal GPS12_GNSSSTATE m_State;
		internal byte m_LockedTo;
		internal uint m_UptimeSec;
		internal GPS12_DATETIME m_DateTime = new GPS12_DATETIME();
		internal GPS12_COORDS m_Latitude = new GPS12_COORDS();
		internal GPS12_COORDS m_Longitude = new GPS12_COORDS();
		internal uint m_SvPrns;
		internal GPS12_GNSSSATELLITE[] m_Satellites = new GPS12_GNSSSATELLITE[56];

		public GPS12DataGNSS()
		{
			for (int i = 0; i < m_Satellites.Length; i++)
				m_Satellites[i] = new GPS12_GNSSSATELLITE();
		}

		public GPS12_GNSSMODEL Model { get { return m_Model; } }
		public string ModelName { get { return m_ModelName; } }
		public GPS12_GNSSSTATE State { get { return m_State; } }
		public byte LockedTo { get { return m_LockedTo; } }
		public uint UptimeSec { get { return m_UptimeSec; } }
		public GPS12_DATETIME DateTime { get { return m_DateTime; } }
		public GPS12_COORDS Latitude { get { return m_Latitude; } }
		public GPS12_COORDS Longitude { get { return m_Longitude; } }
		public uint SvPrns { get { return m_SvPrns; } }
		public GPS12_GNSSSATELLITE[] Satellites { get { return m_Satellites; } }
	}
}
