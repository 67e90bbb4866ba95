using System.Drawing;

namespace Solteno.GPS12Usb.Properties
{
	/// <summary>Images shipped in the library</summary>
	internal class Resource
	{
		/// <summary>Placeholder LCD snapshot (320x97) of the emulated units</summary>
		internal static Bitmap imgSnapshot
		{
			get { return new Bitmap(typeof(Resource).Assembly.GetManifestResourceStream("Solteno.GPS12Usb.Properties.imgSnapshot.png")); }
		}
	}
}
