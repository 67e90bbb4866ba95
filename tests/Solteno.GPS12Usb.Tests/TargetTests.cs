using System.Drawing;
using System.Linq;
using System.Text.RegularExpressions;
using Solteno.GPS12Usb;
using Xunit;

/// <summary>Plugged units: the stand-in units of stubs/, reached through the library's own Windows calls</summary>
public class TargetTests
{
	// Memory table indexes and user store offsets, as gps12r.cs lays them out
	const int GNSS = 0, OSC = 1, USTORE = 2, SSTORE = 3, ALARM = 4, POWER = 5, REAR = 6, GFAIL = 9;
	const int US_GNS = 762, US_OSC = 770, US_GUI = 775, US_USO = 777, US_POW = 780;

	[Fact]
	public void GetTargetDevicesConnectsTheUnitsSkipsOtherDevicesAndDropsUnpluggedOnes()
	{
		Stub.gps12stub_units(2);
		// Serial bytes are high byte first: 00 12 D6 87 is 1234567, while unit 0 keeps its default
		// 100001.
		Stub.WriteX(1, SSTORE, 0, 0, 0x12, 0xD6, 0x87);

		var old = Gps12DevsManager.GetTargetDevices().ToList();
		Assert.Equal(new uint[] { 100001, 1234567 }, old.Select(d => d.Syst.SerialNum));
		Assert.All(old, d => Assert.Equal(GPS12_DEVSTATE.CONNECTED, d.State));

		Stub.gps12stub_unplug(0);
		var now = Gps12DevsManager.GetTargetDevices();
		Assert.Equal(1234567u, now.Single().Syst.SerialNum);
		// Every object from the earlier call drops to state 0, including the unit that is still
		// plugged.
		Assert.All(old, d => Assert.Equal(0u, d.State));
	}

	[Fact]
	public void BaseInfoIsReadOnConnect()
	{
		var d = Stub.Plug(u =>
		{
			Stub.WriteX(u, USTORE, US_GNS, 45); // time zone +3 h
			// Years are high byte first (0x07E9 = 2025), bit 0x80 on a minutes byte marks south or
			// west, and seconds are big-endian floats (0x40A80000 = 5.25, 0x41200000 = 10.0);
			// Since's 08:15 reads as 11:15 after the +3 h zone.
			Stub.BaseInfo(u, 2, 0, 15, 8, 9, 10, 0x07, 0xE9, 1, 0,
				151, 0x80 | 12, 0x41, 0x20, 0, 0, 33, 0x80 | 51, 0x40, 0xA8, 0, 0,
				15, 30, 22, 7, 3, 0x07, 0xE8, 5, 0, 0, 0x0E, 0x10, 0, 1, 4, 0, 0x04, 2, 5, 24, 6, 30);
		});

		Assert.Equal(180, d.User.TimeZone);
		Assert.Equal("2025/10/09  11:15:00", d.Oscr.Since.ToString(GPS12_DTFORM.YYYYsMMsDD));
		Assert.Equal(GPS12_OSCSTATE.DISBYGPS, d.Oscr.SinceWhat);
		Assert.Equal("GLONASS/GPS", d.GNSS.ModelName);
		Assert.Equal(4, d.Alarm.LogsNew);
		Assert.Equal(GPS12_ALATYPE.HOLDOVER, d.Alarm.Current);
		Assert.Equal(new object[] { (byte)2, (byte)5, (ushort)2024, (byte)6, (byte)30 },
			new object[] { d.User.VerFwMajor, d.User.VerFwMinor, d.User.VerFwYear, d.User.VerFwMonth, d.User.VerFwDay });

		// The later reads of connecting take the XDATA blocks; the base info gives the rest again
		Assert.True(d.ReadBaseInfo(false));
		Assert.Equal(GPS12_OSCSTATE.HOLDOVER, d.Oscr.State);
		Assert.Equal("S33°51'05.250''", d.GNSS.Latitude.ToString(true));
		Assert.Equal("W151°12'10''", d.GNSS.Longitude.ToString(false));
		// The block holds 22:30:15, which the +3 h zone turns into 01:30:15; uptime 0x0E10 is
		// 3600.
		Assert.Equal("2024/03/07  01:30:15", d.GNSS.DateTime.ToString(GPS12_DTFORM.YYYYsMMsDD));
		Assert.Equal(5, d.GNSS.LockedTo);
		Assert.Equal(3600u, d.GNSS.UptimeSec);
		Assert.Equal(GPS12_POWSRC.BATTERY, d.Power.Active);
	}

	[Fact]
	public void OscillatorWritesLandInTheUserStoreAndReadsFollowTheUnit()
	{
		var d = Stub.Plug();
		d.Oscr.Mode = GPS12_OSCMODE.MANHOVER;
		d.Oscr.PPSOffset = -20;

		Assert.True(d.OscWrite(false));
		// -20 is stored as a 32-bit two's complement value, high byte first, followed by mode byte
		// 2.
		Assert.Equal(new byte[] { 0xFF, 0xFF, 0xFF, 0xEC, 2 }, Stub.ReadX(0, USTORE, US_OSC, 5));
		Assert.Equal(1, Stub.ReadX(0, OSC, 47, 1)[0]);

		Stub.WriteX(0, OSC, 36, (byte)GPS12_OSCSTATE.DISBYEXT);
		// Byte 48 of the OSC block picks the model (2 reads as OCXO), and mode byte 0 in the user
		// store reads as AUTOMATIC.
		Stub.WriteX(0, OSC, 48, 2);
		Stub.WriteX(0, USTORE, US_OSC, 0, 0, 0, 7, 0);
		Assert.True(d.OscRead(false));
		Assert.Equal(GPS12_OSCSTATE.DISBYEXT, d.Oscr.State);
		Assert.Equal("OCXO", d.Oscr.ModelName);
		Assert.Equal(7, d.Oscr.PPSOffset);
		Assert.Equal(GPS12_OSCMODE.AUTOMATIC, d.Oscr.Mode);
	}

	[Fact]
	public void GnssReadsPositionSatellitesAndShiftedTimeAndWritesToFlash()
	{
		var d = Stub.Plug(u => Stub.WriteX(u, USTORE, US_GNS, 45));
		byte[] g = new byte[479];
		// LockedTo 3 and uptime 3600 lead; satellite 0 gives signal 40 with tenth 5, then azimuth
		// 0x00B4 and elevation 0x002D followed by their tenths 3 and 7.
		new byte[] { 0, 3, 0, 0, 0, 0x0E, 0x10, 0, 15, 30, 22, 7, 3, 0x07, 0xE8,
			33, 0x80 | 51, 0x40, 0xA8, 0, 0, 151, 0x80 | 12, 0x41, 0x20, 0, 0,
			0, 0, 0, 7, 40, 5, 0, 180, 0, 45, 3, 7 }.CopyTo(g, 0);
		Stub.WriteX(0, GNSS, 0, g);

		Assert.True(d.GNSSRead(false));
		Assert.Equal(3, d.GNSS.LockedTo);
		Assert.Equal(3600u, d.GNSS.UptimeSec);
		Assert.Equal("2024/03/07  01:30:15", d.GNSS.DateTime.ToString(GPS12_DTFORM.YYYYsMMsDD));
		Assert.Equal("S33°51'05.250''", d.GNSS.Latitude.ToString(true));
		Assert.Equal("W151°12'10.000''", d.GNSS.Longitude.ToString(true));
		Assert.Equal(7u, d.GNSS.SvPrns);
		Assert.Equal(new[] { 40.5, 180.3, 45.7 }, new[] { d.GNSS.Satellites[0].Signal, d.GNSS.Satellites[0].Azimuth, d.GNSS.Satellites[0].Elevation });

		d.GNSS.AntennaDelay = 150;
		Assert.True(d.GNSSWrite(true));
		// A flash write mirrors the user store at BOOT 0x8000 plus its offset, so the delay sits
		// at US_GNS + 4; byte 0xFFFE ends up 0.
		Assert.Equal(new byte[] { 0, 0, 0, 0, 150, 0 }, Stub.Read(0, Stub.BOOT, 0x8000 + US_GNS, 6));
		Assert.Equal(1, Stub.ReadX(0, GNSS, 0, 1)[0]);
		Assert.Equal(0, Stub.Read(0, Stub.BOOT, 0xFFFE, 1)[0]);
	}

	[Fact]
	public void AlarmLogChainIsReadNewestFirstAndCleared()
	{
		var d = Stub.Plug();
		byte[] store = new byte[786];
		// Each 15-byte log is an alarm byte, then start and stop as s, m, h, day, month and a
		// two-byte year; a stop year of 0xFFFF marks an open log, read back as year 0.
		for (int i = 0; i < 3; i++) // logs in slots 0..2, 2 the newest and still open
			new byte[] { (byte)i, 0, 0, (byte)(10 + i), (byte)(1 + i), 5, 0x07, 0xE4, 0, 0, 11, 1, 5, (byte)(i == 2 ? 0xFF : 0x07), (byte)(i == 2 ? 0xFF : 0xE4) }.CopyTo(store, 10 + 15 * i);
		// Byte 760 holds the newest slot, so logs come back as 2, 1, 0.
		store[760] = 2;
		Stub.WriteX(0, USTORE, 0, store);
		Stub.WriteX(0, ALARM, 12, 1, 0);

		Assert.True(d.AlarmRead(false));
		Assert.Equal(3u, d.Alarm.LogsTotal);
		Assert.Equal(new byte[] { 2, 1, 0 }, d.Alarm.Logs.Take(3).Select(l => (byte)l.alarm));
		Assert.Equal("2020/05/02  11:00:00", d.Alarm.Logs[1].start.ToString(GPS12_DTFORM.YYYYsMMsDD));
		Assert.Equal("2020/05/01  11:00:00", d.Alarm.Logs[1].stop.ToString(GPS12_DTFORM.YYYYsMMsDD));
		Assert.Equal(0, d.Alarm.Logs[0].stop.date.y);
		Assert.Equal(1, d.Alarm.LogsNew);

		d.Alarm.Setup[3] = GPS12_ALASETUP.DISABLED;
		Assert.True(d.AlarmWrite(false));
		Assert.Equal((byte)GPS12_ALASETUP.DISABLED, Stub.ReadX(0, USTORE, 3, 1)[0]);

		Assert.True(d.AlarmClearLogs(false));
		// Clearing writes 50 to both 760 and 761, zeroes the new count and sets the current alarm
		// to NONE.
		Assert.Equal(new byte[] { 50, 50 }, Stub.ReadX(0, USTORE, 760, 2));
		Assert.Equal(new byte[] { 0, (byte)GPS12_ALATYPE.NONE }, Stub.ReadX(0, ALARM, 12, 2));
	}

	[Fact]
	public void PowerPortBitsGiveTheSourcesAndWritesApplyConditioning()
	{
		// Byte 2 is the charge level; with byte 6 at 0x10 the unit runs on battery in
		// conditioning.
		var d = Stub.Plug(u => Stub.WriteX(u, POWER, 0, 0x00, 0x00, 75, 0, 0, 0, 0x10));

		Assert.True(d.PowerRead(false));
		Assert.Equal(GPS12_POWSRC.BATTERY, d.Power.Active);
		Assert.True(d.Power.IsInConditioning);
		Assert.Equal(75, d.Power.Charging);
		Assert.True(d.Power.HasBattery);
		Assert.Equal(new[] { true, false, true, false, true }, d.Power.SrcInfo.Select(s => s.installed));
		Assert.Equal(new[] { false, false, true, false, false }, d.Power.SrcInfo.Select(s => s.connected));

		Stub.WriteX(0, POWER, 1, 0x30);
		Stub.WriteX(0, POWER, 6, 0x02);
		Assert.True(d.PowerWrite(false) && d.PowerRead(false));
		Assert.Equal(0x40, Stub.ReadX(0, POWER, 0, 1)[0]);
		Assert.Equal(GPS12_POWSRC.VAC110240, d.Power.Active);
		Assert.False(d.Power.HasBattery);
		Assert.Equal(new[] { true, false, false, false, true }, d.Power.SrcInfo.Select(s => s.connected));
	}

	[Fact]
	public void UserReadsOptionsAndVersionsAndWritesTheStore()
	{
		var d = Stub.Plug(u =>
		{
			Stub.WriteX(u, REAR, 0, 1, 20);
			Stub.Write(u, Stub.LANGUAGE, 0xFFE2, 2, 7);
			Stub.Write(u, Stub.LOADER, 0xFFE2, 1, 3);
		});

		Assert.Equal(GPS12_OPTIONS.EXTREF, d.User.RearPanelLo);
		Assert.Equal(GPS12_OPTIONS.NONE, d.User.RearPanelUp);
		Assert.Equal(new byte[] { 2, 7, 1, 3 }, new[] { d.User.VerLpMajor, d.User.VerLpMinor, d.User.VerLrMajor, d.User.VerLrMinor });

		d.User.TimeZone = -120;
		d.User.DateFormat = GPS12_DTFORM.DDsMMsYY;
		d.User.ExtRef = true;
		Assert.True(d.UserWrite(false) && d.UserRead(false));
		Assert.Equal(4, Stub.ReadX(0, USTORE, US_GNS, 1)[0]);
		Assert.Equal((byte)GPS12_DTFORM.DDsMMsYY, Stub.ReadX(0, USTORE, US_GUI, 1)[0]);
		Assert.Equal(new byte[] { 0, 0, 0 }, Stub.ReadX(0, USTORE, US_USO, 3)); // ExtRef needs the PCA feature
		Assert.Equal(1, Stub.ReadX(0, 7, 0, 1)[0]);
		Assert.Equal(-120, d.User.TimeZone);
		Assert.False(d.User.ExtRef);
	}

	[Fact]
	public void SystemReadsFailureFlagsAndWritesTheFlashStore()
	{
		var d = Stub.Plug(u => Stub.WriteX(u, GFAIL, 0, 0, 1, 0));
		Assert.True(d.Syst.GenFailGNSS);
		Assert.False(d.Syst.GenFailOsc);

		// Set to 0xFF first, so reading 0 after the write shows that the write cleared it.
		Stub.Write(0, Stub.SYSFLASH, 0xFFFE, 0xFF);
		Assert.True(d.SystWrite(true));
		// Serial 100001 is 00 01 86 A1; feature bytes 00 01 00 00 (0x00010000) then give
		// HasFeaturesPCA, as the SSTORE write of the self-test does.
		Assert.Equal(new byte[] { 0, 1, 0x86, 0xA1, 0, 0, 0, 0 }, Stub.Read(0, Stub.SYSFLASH, 0x8000, 8));
		Assert.Equal(0, Stub.Read(0, Stub.SYSFLASH, 0xFFFE, 1)[0]);

		Stub.Write(0, Stub.SYSFLASH, 0x8000, 0, 0, 0, 9, 0, 1, 0, 0);
		Assert.True(d.SystRead(true));
		Assert.Equal(9u, d.Syst.SerialNum);
		Assert.True(d.Syst.HasFeaturesPCA);
	}

	[Fact]
	public void ResetOpensTheUnitAgain()
	{
		var d = Stub.Plug();
		Assert.True(d.SystResetMCU());
		Assert.True(d.SystRead(false));
		Assert.Equal(100001u, d.Syst.SerialNum);
	}

	[Fact]
	public void SnapshotPixelsFollowTheLcdBytes()
	{
		var d = Stub.Plug(u =>
		{
			Stub.Write(u, Stub.XDATA, 0x7000, 0x80);
			Stub.Write(u, Stub.XDATA, 0x7000 + 41 * 96 + 39, 0x01);
		});

		// Bit 0x80 of the first LCD byte turns pixel (1,0) black while (0,0) stays white.
		using (Bitmap bmp = d.SystGetSnapshot())
		{
			Assert.Equal(new[] { 320, 97 }, new[] { bmp.Width, bmp.Height });
			Assert.Equal(Color.White.ToArgb(), bmp.GetPixel(0, 0).ToArgb());
			Assert.Equal(Color.Black.ToArgb(), bmp.GetPixel(1, 0).ToArgb());
			Assert.Equal(Color.White.ToArgb(), bmp.GetPixel(319, 96).ToArgb());
		}
	}

	[Fact]
	public void SelfTestPassesOnAUnitWithThePcaFeature()
	{
		var d = Stub.Plug(u => Stub.WriteX(u, SSTORE, 4, 0, 1, 0, 0));
		// With the PCA feature word set, all twelve tests report a tab, OK and a newline.
		Assert.Equal(12, Regex.Matches(d.TestsRun(), "\tOK\n").Count);
	}

	[Fact]
	public void RawReadAndWriteOfABlock()
	{
		var d = Stub.Plug(u => Stub.WriteX(u, OSC, 0, 9, 8, 7));
		byte[] buffer = new byte[3];
		Assert.True(d.RawRead(GPS12_XMEM.OSC, buffer));
		Assert.Equal(new byte[] { 9, 8, 7 }, buffer);

		Assert.True(d.RawWrite(GPS12_XMEM.POWERS, new byte[] { 1, 2, 3 }));
		Assert.Equal(new byte[] { 1, 2, 3 }, Stub.ReadX(0, POWER, 0, 3));
	}

	[Fact]
	public void DisconnectStopsTheUnitAndTheWatchIsANoOpHere()
	{
		Gps12DevsManager.Initialize();
		var d = Stub.Plug();
		// A plugged unit has no emulator parameters.
		Assert.Null(d.GetEmulatorParams());

		d.Disconnect();
		Assert.Equal(0u, d.State);
		Assert.False(d.SystRead(false));
		Gps12DevsManager.UnInitialize();
	}
}
