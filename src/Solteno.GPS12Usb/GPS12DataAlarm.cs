namespace Solteno.GPS12Usb
{
	public enum GPS12_ALATYPE : byte
	{
		HOLDOVER,
		COUNT = 10,
		NONE
	}

	public enum GPS12_ALASETUP : byte
	{
		URGENT,
		NOURGENT,
		DISABLED
	}

	public class GPS12_ALALOG
	{
		public GPS12_ALATYPE alarm;
		public GPS12_DATETIME start = new GPS12_DATETIME();
		public GPS12_DATETIME stop = new GPS12_DATETIME();
	}

	public class GPS12DataAlarm
	{
		public GPS12_ALASETUP[] Setup = new GPS12_ALASETUP[(int)GPS12_ALATYPE.COUNT];
		public GPS12_ALALOG[] Logs = new GPS12_ALALOG[50];

		internal uint m_LogsTotal;
		internal byte m_LogsNew;
		internal GPS12_ALATYPE m_Current = GPS12_ALATYPE.NONE;
		internal byte[] m_Opened = new byte[10];

		public GPS12DataAlarm()
		{
			for (int i = 0; i < Logs.Length; i++)
				Logs[i] = new GPS12_ALALOG();
		}

		public uint LogsTotal { get { return m_LogsTotal; } }
		public byte LogsNew { get { return m_LogsNew; } }
		public GPS12_ALATYPE Current { get { return m_Current; } }
		public byte[] Opened { get { return m_Opened; } }
	}
}
