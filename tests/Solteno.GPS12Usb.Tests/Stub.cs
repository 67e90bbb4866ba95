using System;
using System.Linq;
using System.Runtime.InteropServices;
using Solteno.GPS12Usb;

/// <summary>Control of the stand-in units (stubs/gps12stub.c), loaded as hid.dll like the library's own calls</summary>
static class Stub
{
	/// <summary>
	/// Page indexes for gps12stub_read and gps12stub_write; XDATA addresses are the gps12stub_xmem
	/// base plus an offset.
	/// </summary>
	public const int XDATA = 0, BOOT = 1, SYSFLASH = 2, LOADER = 3, LANGUAGE = 4;

	[DllImport("hid.dll")] public static extern void gps12stub_units(int count);
	[DllImport("hid.dll")] public static extern void gps12stub_unplug(int unit);
	[DllImport("hid.dll")] public static extern int gps12stub_xmem(int unit, int index);
	[DllImport("hid.dll")] static extern void gps12stub_write(int unit, int page, int addr, byte[] data, int len);
	[DllImport("hid.dll")] static extern void gps12stub_read(int unit, int page, int addr, byte[] data, int len);
	[DllImport("hid.dll")] static extern void gps12stub_baseinfo(int unit, byte[] block, int len);

	/// <summary>
	/// The length is taken from the array so the native copy matches the managed buffer.
	/// </summary>
	public static void Write(int unit, int page, int addr, params byte[] data) { gps12stub_write(unit, page, addr, data, data.Length); }
	public static void WriteX(int unit, int xmem, int offset, params byte[] data) { Write(unit, XDATA, gps12stub_xmem(unit, xmem) + offset, data); }
	public static void BaseInfo(int unit, params byte[] block) { gps12stub_baseinfo(unit, block, block.Length); }

	public static byte[] Read(int unit, int page, int addr, int len)
	{
		byte[] data = new byte[len];
		gps12stub_read(unit, page, addr, data, len);
		return data;
	}

	/// <summary>Plugs one new unit, lets the test set its memory, and connects it as a caller does</summary>
	public static IGps12Dev Plug(Action<int> setup = null)
	{
		// Setup runs before GetTargetDevices so the reads made on connecting already see the
		// test's memory; Single fails unless exactly one unit is found.
		gps12stub_units(1);
		setup?.Invoke(0);
		return Gps12DevsManager.GetTargetDevices().Single();
	}

	public static byte[] ReadX(int unit, int xmem, int offset, int len) { return Read(unit, XDATA, gps12stub_xmem(unit, xmem) + offset, len); }
}
