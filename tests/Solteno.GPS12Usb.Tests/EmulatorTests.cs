using System;
using Solteno.GPS12Usb;
using Xunit;

public class EmulatorTests
{
	[Fact]
	public void GetEmulationDevicesGivesFiveFilledConnectedUnitsAndOneEmpty()
	{
		// Each of the five emulated units is checked against the same filled values; DevEmpty
		// stays disconnected.
		var devs = Gps12DevsManager.GetEmulationDevices();

		Assert.Equal(5, devs.Count);
		foreach (var d in devs)
		{
			Assert.Equal(GPS12_DEVSTATE.CONNECTED, d.State);
			Assert.InRange(d.Syst.SerialNum, 1u, 999999u);
			Assert.Equal("Rubidium High Stability", d.Oscr.ModelName);
			Assert.Equal(GPS12_OSCSTATE.HOLDOVER, d.Oscr.State);
			Assert.Equal("N10°20'30''", d.GNSS.Latitude.ToString(false));
			Assert.Equal("E10°20'30''", d.GNSS.Longitude.ToString(false));
			Assert.Equal(DateTime.Now.Year, d.GNSS.DateTime.date.y);
			Assert.Equal(11u, d.Alarm.LogsTotal);
			Assert.Equal(GPS12_ALATYPE.HOLDOVER, d.Alarm.Logs[0].alarm);
			Assert.True(d.Power.SrcInfo[(int)GPS12_POWSRC.BATTERY].installed);
			Assert.Equal(GPS12_POWSRC.VAC110240, d.Power.Active);
			Assert.Equal(1, d.User.VerFwMajor);
			Assert.Equal(GPS12_OPTIONS.EXTREF, d.User.RearPanelLo);
		}
		Assert.Equal(GPS12_DEVSTATE.DISCONNECTED, Gps12DevsManager.DevEmpty.State);
	}

	[Fact]
	public void ReadsAndWritesAnswerAndFollowTheSettings()
	{
		var d = Gps12DevsManager.GetEmulationDevices()[0];

		// Each round runs every write and read in turn, first with flash false, then true; &&
		// stops at the first call that fails.
		foreach (bool flash in new[] { false, true })
			Assert.True(d.OscWrite(flash) && d.OscRead(flash) && d.GNSSWrite(flash) && d.GNSSRead(flash)
				&& d.AlarmWrite(flash) && d.AlarmRead(flash) && d.PowerWrite(flash) && d.PowerRead(flash)
				&& d.UserWrite(flash) && d.UserRead(flash) && d.SystWrite(flash) && d.SystRead(flash));

		// Choosing manual holdover makes the next read report MANHOVER in SinceWhat.
		d.Oscr.Mode = GPS12_OSCMODE.MANHOVER;
		d.OscRead(false);
		Assert.Equal(GPS12_OSCSTATE.MANHOVER, d.Oscr.SinceWhat);

		d.Power.StartConditioning = true;
		d.PowerWrite(false);
		Assert.Equal(GPS12_POWSRC.BATTERY, d.Power.Active);

		Assert.True(d.AlarmClearLogs(false));
		Assert.Equal(0u, d.Alarm.LogsTotal);
		Assert.Equal(0, d.Alarm.LogsNew);

		d.Disconnect();
		Assert.Equal(GPS12_DEVSTATE.DISCONNECTED, d.State);
	}

	[Fact]
	public void EmulatorParamsChangeWhatTheUnitReportsNext()
	{
		var d = Gps12DevsManager.GetEmulationDevices()[0];
		var emu = d.GetEmulatorParams();

		// Model changes show in the properties at once, while a power hardware change needs
		// PowerRead before HasBattery follows.
		emu.SetRubOscModel(GPS12_OSCMODEL.SXO);
		Assert.Equal("OCXO", d.Oscr.ModelName);
		Assert.False(d.Oscr.Can1PPSOffset);

		emu.SetGnssRecvModel(GPS12_GNSSMODEL.MNPM3);
		Assert.Equal("GLONASS/GPS", d.GNSS.ModelName);

		emu.SetPowerHW(GPS12_POWSRC.BATTERY, false, false);
		d.PowerRead(false);
		Assert.False(d.Power.HasBattery);
		emu.SetPowerHW(GPS12_POWSRC.BATTERY, true, true);
		d.PowerRead(false);
		Assert.True(d.Power.HasBattery);

		Assert.False(d.User.FrontOutputsCanChange);
		// The feature word 0x00010000 turns on changeable front outputs from the next UserRead.
		emu.SetSysFeatures(0x00010000);
		d.UserRead(false);
		Assert.True(d.User.FrontOutputsCanChange);
	}

	[Fact]
	public void EmulatedLoaderSnapshotAndSelfTest()
	{
		var d = Gps12DevsManager.GetEmulationDevices()[0];
		var info = new GPS12_LdrInfo();

		Assert.True(d.LoaderInit(info));
		Assert.Equal(GPS12_HEXTYPE.FW, info.Type);
		Assert.True(d.LoaderLoad(info));
		Assert.Equal(GPS12_LDRSTATE.FINISHING, info.State);
		Assert.Equal(100.0, info.Progress);

		using (var bmp = d.SystGetSnapshot())
			Assert.Equal(new[] { 320, 97 }, new[] { bmp.Width, bmp.Height });

		Assert.Equal("All tests passed.", d.TestsRun());
	}
}
