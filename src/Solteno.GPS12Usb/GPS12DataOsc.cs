/*
 * Holds the oscillator's status for one unit: model, mode, state, and the time its current state
 * began. Callers set Mode and PPSOffset. The device code fills the internal fields, and the
 * read-only properties expose them.
 */
namespace Solteno.GPS12Usb
{
	public enum GPS12_OSCMODEL : byte
	{
		PRS,
		SRO,
		SXO
	}

	public enum GPS12_OSCMODE : byte
	{
		AUTOMATIC,
		DISBYEXT,
		MANHOVER
	}

	public enum GPS12_OSCSTATE : byte
	{
		WARMINGUP,
		DISBYGPS,
		HOLDOVER,
		DISBYEXT,
		MANHOVER
	}

	public class GPS12DataOsc
	{
		public GPS12_OSCMODE Mode;
		public int PPSOffset;
		
		internal GPS12_OSCSTATE m_State = GPS12_OSCSTATE.WARMINGUP;
		internal GPS12_OSCMODEL m_Model;
		internal string m_ModelName;
		internal GPS12_DATETIME m_Since = new GPS12_DATETIME();
		internal GPS12_OSCSTATE m_SinceWhat = GPS12_OSCSTATE.WARMINGUP;

		public GPS12_OSCSTATE State { get { return m_State; } }
		public GPS12_OSCMODEL Model { get { return m_Model; } }
		public string ModelName { get { return m_ModelName; } }
		public GPS12_DATETIME Since { get { return m_Since; } }
		public GPS12_OSCSTATE SinceWhat { get { return m_SinceWhat; } }
		/// <summary>
		/// Only the PRS model offers a 1PPS offset. DefineOscModel also maps unknown model bytes to
		/// PRS, so those report true as well.
		/// </summary>
		public bool Can1PPSOffset { get { return (m_Model == GPS12_OSCMODEL.PRS); } }
	}
}
