using System.Linq;
using Solteno.GPS12Usb;
using Xunit;

public class TargetTests
{
	[Fact]
	public void GetTargetDevicesConnectsTheUnitsAndSkipsOtherDevices()
	{
		Stub.gps12stub_units(2);
		Stub.WriteX(0, 3, 0, 0, 0x12, 0xD6, 0x87);
		var devs = Gps12DevsManager.GetTargetDevices().ToList();
		Assert.Equal(2, devs.Count);
		Assert.Equal(new uint[] { 1234567, 100002 }, devs.Select(d => d.Syst.SerialNum));
	}
}
