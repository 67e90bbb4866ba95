using Solteno.GPS12Usb;
using Xunit;

public class DisplayTests
{
	[Theory]
	[InlineData(GPS12_DTFORM.YYYYsMMsDD, "2024/03/07  09:05:01")]
	[InlineData(GPS12_DTFORM.YYdMMdDD, "24-03-07  09:05:01")]
	[InlineData(GPS12_DTFORM.YYsMMsDD, "24/03/07  09:05:01")]
	[InlineData(GPS12_DTFORM.DDdMMdYYYY, "07-03-2024  09:05:01")]
	[InlineData(GPS12_DTFORM.DDsMMsYYYY, "07/03/2024  09:05:01")]
	[InlineData(GPS12_DTFORM.DDdMMdYY, "07-03-24  09:05:01")]
	[InlineData(GPS12_DTFORM.DDsMMsYY, "07/03/24  09:05:01")]
	[InlineData(GPS12_DTFORM.MMsDDsYYYY, "03/07/2024  09:05:01")]
	public void DateTimeInEachForm(GPS12_DTFORM form, string text)
	{
		var dt = new GPS12_DATETIME();
		dt.date.y = 2024; dt.date.m = 3; dt.date.d = 7;
		dt.time.h = 9; dt.time.m = 5; dt.time.s = 1;
		Assert.Equal(text, dt.ToString(form));
	}

	[Fact]
	public void CoordinatesExactAndRounded()
	{
		// The exact form pads seconds to two digits with three decimals (5.25 as 05.250); the
		// short form drops the decimals.
		var c = new GPS12_COORDS { deg = 33, min = 51, sec = 5.25, type = GPS12_COORDS.TYPE.S };
		Assert.Equal("S33°51'05.250''", c.ToString(true));
		Assert.Equal("S33°51'05''", c.ToString(false));
	}

	/// <summary>
	/// timeZone is in minutes and only the time wraps: 23:30 plus 90 gives 01:00, and 00:30 minus
	/// 60 gives 23:30.
	/// </summary>
	[Theory]
	[InlineData(23, 30, 90, "01:00:15")]
	[InlineData(0, 30, -60, "23:30:15")]
	public void ShiftGMTAcrossMidnight(byte h, byte m, int timeZone, string text)
	{
		var t = new GPS12_TIME { h = h, m = m, s = 15 };
		Utils.ApplyShiftGMT(timeZone, t);
		Assert.Equal(text, t.ToString());
	}
}
