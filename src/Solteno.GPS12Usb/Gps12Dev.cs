using System.Drawing;

namespace Solteno.GPS12Usb
{
	/// <summary>
	/// Class incorporating Device State bits. 
	/// These fields are parametrs of Device State bits.
	/// </summary>
	public class GPS12_DEVSTATE
	{	
		public static readonly uint DISCONNECTED = 0x0000;
		public static readonly uint CONNECTED	 = 0x0001;
		public static readonly uint UPLOADING	 = 0x0002;
	}
	
	/// <summary>
	/// Remote control of an emulated device: what it reports on the next reads.
	/// </summary>
	public interface IGps12DevEmuParams
	{
		void SetRubOscModel(GPS12_OSCMODEL model);
		void SetGnssRecvModel(GPS12_GNSSMODEL model);
		void SetRearPanelOption(bool upper, GPS12_OPTIONS option);
		void SetPowerUseBattery(bool use);
		void SetPowerCharging(byte charging);
		void SetPowerActive(GPS12_POWSRC active);
		void SetPowerHW(GPS12_POWSRC src, bool connected, bool installed);
		void SetFronOut1PPSto10MHz(bool to10MHz);
		void SetSysFeatures(uint features);
	}

	/// <summary>
	/// GPS12 Device class.
	/// Base interface, provides Read and Write actions with data structures.
	/// </summary>
	public abstract class IGps12Dev
	{
		//Device state bits
		protected uint m_State;

		/// <summary>Device state</summary>
		public uint State
		{
			get { return m_State; }
		}

		/// <summary>OSC structure acess</summary>
		public GPS12DataOsc Oscr
		{
			get { return m_Oscr; }
		}
		protected GPS12DataOsc m_Oscr = new GPS12DataOsc();

		/// <summary>GNSS structure acess</summary>
		public GPS12DataGNSS GNSS
		{
			get { return m_GNSS; }
		}
		protected GPS12DataGNSS m_GNSS = new GPS12DataGNSS();

		/// <summary>ALARM structure acess</summary>
		public GPS12DataAlarm Alarm
		{
			get { return m_Alarm; }
		}
		protected GPS12DataAlarm m_Alarm = new GPS12DataAlarm();

		/// <summary>POWER structure acess</summary>
		public GPS12DataPower Power
		{
			get { return m_Power; }
		}
		protected GPS12DataPower m_Power = new GPS12DataPower();

		/// <summary>USER structure acess</summary>
		public GPS12DataUser User
		{
			get { return m_User; }
		}
		protected GPS12DataUser m_User = new GPS12DataUser();

		/// <summary>SYST structure acess</summary>
		public GPS12DataSyst Syst
		{
			get { return m_Syst; }
		}
		protected GPS12DataSyst m_Syst = new GPS12DataSyst();

		/// <summary>BootLoader init</summary>
		public abstract bool LoaderInit(GPS12_LdrInfo info);
		/// <summary>BootLoader load</summary>
		public abstract bool LoaderLoad(GPS12_LdrInfo info);

		/// <summary>Reads base MCU info</summary>
		public abstract bool ReadBaseInfo(bool remoteState);

		/// <summary>Reads raw memory content</summary>
		public abstract bool RawRead(GPS12_XMEM memory, byte[] buffer);
		/// <summary>Writes raw memory content</summary>
		public abstract bool RawWrite(GPS12_XMEM memory, byte[] buffer);

		/// <summary>Disconnects from device</summary>
		public abstract void Disconnect();
		/// <summary>Runs all possible tests</summary>
		public abstract string TestsRun();
		
		/// <summary>Reads Oscillator structure</summary>
		public abstract bool OscRead(bool bFlash);
		/// <summary>Writes Oscillator structure</summary>
		public abstract bool OscWrite(bool bFlash);
		/// <summary>Reads GNSS structure</summary>
		public abstract bool GNSSRead(bool bFlash);
		/// <summary>Writes GNSS structure</summary>
		public abstract bool GNSSWrite(bool bFlash);

		/// <summary>Reads Alarm structure</summary>
		public abstract bool AlarmRead(bool bFlash);
		/// <summary>Writes Alarm structure</summary>
		public abstract bool AlarmWrite(bool bFlash);
		/// <summary>ALARM clear log</summary>
		public abstract bool AlarmClearLogs(bool bFlash);
		/// <summary>Reads Power structure</summary>
		public abstract bool PowerRead(bool bFlash);
		/// <summary>Writes Power structure</summary>
		public abstract bool PowerWrite(bool bFlash);

		/// <summary>Reads User structure</summary>
		public abstract bool UserRead(bool bFlash);
		/// <summary>Writes User structure</summary>
		public abstract bool UserWrite(bool bFlash);
		/// <summary>Reads Syst structure</summary>
		public abstract bool SystRead(bool bFlash);
		/// <summary>Writes Syst structure</summary>
		public abstract bool SystWrite(bool bFlash);

		/// <summary>Resets MCU</summary>
		public abstract bool SystResetMCU();
		/// <summary>Gets snapshot image</summary>
		public abstract Bitmap SystGetSnapshot();

		/// <summary>Class c-tor</summary>
		protected IGps12Dev()
		{
			
		}

		/// <summary>
		/// Obtains data structure to remotely control dummy emulator
		/// </summary>
		public abstract IGps12DevEmuParams GetEmulatorParams();
	}
}
