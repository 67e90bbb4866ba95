namespace Solteno.GPS12Usb
{
	public class GPS12DataSyst
	{
		// Feature bits are in the high word
		private const uint m_FeaturePCA = 0x00010000;

		internal uint m_SerialNum;
		internal uint m_Features;
		internal bool m_GenFailGNSS;
		internal bool m_GenFailOsc;

		public uint SerialNum { get { return m_SerialNum; } }
		public uint Features { get { return m_Features; } }
		public bool HasFeaturesPCA { get { return (m_Features & m_FeaturePCA) != 0; } }
		public bool GenFailGNSS { get { return m_GenFailGNSS; } }
		public bool GenFailOsc { get { return m_GenFailOsc; } }
	}
}
