using System.Collections.Generic;
using System.IO;
using System.Linq;
using Solteno.GPS12Usb;
using Xunit;

/// <summary>Firmware upload from Intel HEX files to a stand-in unit</summary>
public class LoaderTests
{
	/// <summary>
	/// Builds one Intel HEX line: length, big-endian address, type, data, then a checksum that
	/// makes all bytes sum to zero mod 256, e.g. Record(1, 0) gives ":00000001FF".
	/// </summary>
	static string Record(int type, int address, params byte[] data)
	{
		var bytes = new List<byte> { (byte)data.Length, (byte)(address >> 8), (byte)address, (byte)type };
		bytes.AddRange(data);
		bytes.Add((byte)-bytes.Sum(b => b));
		return ":" + string.Concat(bytes.Select(b => b.ToString("X2")));
	}

	static GPS12_LdrInfo HexFile(params string[] records)
	{
		string path = Path.GetTempFileName();
		// Every file ends with the end-of-file record, type 1.
		File.WriteAllLines(path, records.Concat(new[] { Record(1, 0) }));
		return new GPS12_LdrInfo { Path = path };
	}

	[Fact]
	public void MainFirmwareIsWrittenToTheBootPageAndFinalized()
	{
		var d = Stub.Plug();
		// Segment 0x0800 puts offset 0 at unit address 0x8000; constants: version 3.1, type FW
		var info = HexFile(Record(2, 0, 0x08, 0x00), Record(0, 0, 0x02, 0x80, 0x00), Record(4, 0, 0, 0), Record(0, 0xFFE2, 3, 1, (byte)GPS12_HEXTYPE.FW, 0));

		Assert.True(d.LoaderInit(info));
		Assert.Equal(GPS12_LDRERRS.OK, info.Result);
		Assert.Equal(GPS12_HEXTYPE.FW, info.Type);
		Assert.Equal(new byte[] { 3, 1 }, new[] { info.VerMajor, info.VerMinor });

		Assert.True(d.LoaderLoad(info));
		Assert.Equal(GPS12_LDRSTATE.FINISHING, info.State);
		Assert.Equal(100.0, info.Progress);
		Assert.Equal(0u, d.State & GPS12_DEVSTATE.UPLOADING);

		// Offset 0 of the read is unit address 0x8000 and bytes absent from the file read 0xFF; at
		// 0xFFDF the unit gets two 0xAA markers and 0xFF before the constants copied from 0xFFE2.
		byte[] image = Enumerable.Repeat((byte)0xFF, 0x8000).ToArray();
		new byte[] { 0x02, 0x80, 0x00 }.CopyTo(image, 0);
		new byte[] { 0xAA, 0xAA, 0xFF, 3, 1, 1, 0 }.CopyTo(image, 0x7FDF);
		Assert.Equal(image, Stub.Read(0, Stub.BOOT, 0x8000, 0x8000));
		Assert.Equal(new byte[4], Stub.Read(0, Stub.XDATA, 0x300, 4));
	}

	[Fact]
	public void LanguagePackTakesTheAuxPathToItsOwnPage()
	{
		var d = Stub.Plug();
		var info = HexFile(Record(0, 0x9000, 0x55), Record(0, 0xFFE2, 2, 4, (byte)GPS12_HEXTYPE.LP, 5));

		Assert.True(d.LoaderInit(info));
		Assert.Equal(5, info.LanguagesCount);
		Assert.True(d.LoaderLoad(info));

		Assert.Equal(new byte[] { 0x55 }, Stub.Read(0, Stub.LANGUAGE, 0x9000, 1));
		Assert.Equal(new byte[] { 0xAA, 0xAA }, Stub.Read(0, Stub.LANGUAGE, 0xFFDF, 2));
		// The BOOT page stays zero at 0x9000, so the pack went only to the LANGUAGE page.
		Assert.Equal(new byte[1], Stub.Read(0, Stub.BOOT, 0x9000, 1));
		Assert.True(d.UserRead(false));
		Assert.Equal(new byte[] { 2, 4 }, new[] { d.User.VerLpMajor, d.User.VerLpMinor });
	}

	[Fact]
	public void AFailedUploadStopsWhereItFailedAndIsNotFinalized()
	{
		var d = Stub.Plug();
		var info = HexFile(Record(0, 0x9000, 0x55), Record(0, 0xFFE2, 2, 4, (byte)GPS12_HEXTYPE.LP, 5));
		Assert.True(d.LoaderInit(info));
		// Unplugging after a good init leaves the load failed with progress 0 and UPLOADING
		// cleared.
		Stub.gps12stub_unplug(0);

		Assert.False(d.LoaderLoad(info));
		Assert.Equal(GPS12_LDRERRS.COMMERROR, info.Result);
		Assert.Equal(GPS12_LDRSTATE.PREPARING, info.State);
		Assert.Equal(0.0, info.Progress);
		Assert.Equal(0u, d.State & GPS12_DEVSTATE.UPLOADING);
	}

	[Theory]
	[InlineData("missing", GPS12_LDRERRS.NOFILE)]
	[InlineData(":0180000055FF", GPS12_LDRERRS.BADFILE)]  // wrong checksum
	[InlineData(":01800000G52A", GPS12_LDRERRS.BADFILE)]  // not hex
	[InlineData(":028000005529", GPS12_LDRERRS.BADFILE)]  // length says 2, holds 1
	[InlineData(":017FFF00552C", GPS12_LDRERRS.BADFILE)]  // below the image
	[InlineData(":020000040001F9", GPS12_LDRERRS.BADFILE)] // linear base 0x10000 puts the next record above it
	public void BadFilesAreRefused(string record, GPS12_LDRERRS error)
	{
		var d = Stub.Plug();
		// Each bad record is followed by a valid one at 0x8000, so the refusal comes from the bad
		// record alone.
		var info = record == "missing" ? new GPS12_LdrInfo { Path = "missing.hex" } : HexFile(record, Record(0, 0x8000, 1));
		info.Result = GPS12_LDRERRS.OK;

		Assert.False(d.LoaderInit(info));
		Assert.Equal(error, info.Result);
	}
}
