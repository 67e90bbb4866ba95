/*
 * Talks to a GPS12r board over USB HID: every operation is a command report, sometimes followed by
 * a stream of data reports, built by SendCmdRW, ReadEx, WriteEx and Erase. Settings live in a user
 * store and a system store kept in either XDATA or flash, and each Read/Write pair decodes or
 * patches fixed offsets in them, then writes activation bytes into live XDATA blocks. XDATA block
 * addresses come from the table ReadMemoryTable loads in the constructor, so it runs before any
 * block access. Firmware upload is LoaderInit, which parses the hex image, then LoaderLoad, which
 * erases, writes, verifies and marks it while reporting through a shared GPS12_LdrInfo.
 */
namespace Solteno.GPS12Usb
{
using System;
using System.Drawing;


/// <summary>
/// Gps12r HID target device implementation - USB protocol extensions layer
/// </summary>
internal class Gps12DeviceTarget : IGps12Dev
{
    /// <summary>
    /// XDATA address where an upload request word (LDR_UPLS_NEED_MAIN_UPLOAD or
    /// LDR_UPLS_NEED_WORK_UPLOAD) is written before a reset; LoaderFinalize clears it to zero.
    /// </summary>
    private const ushort LDR_ADDR_IAP_NEEDUPL = 0x300;
    /// <summary>
    /// Added to FSADDR_STORAGE to reach the application status bytes in a flash page: 0x8000 +
    /// 0x7FDF = 0xFFDF, which still fits a ushort.
    /// </summary>
    private const uint LDR_ADDR_CONST_APP_STATUS = 0x7FDF;
    private const uint LDR_UPLS_NEED_WORK_UPLOAD = 0xABABABAB;
    private const uint LDR_UPLS_NEED_MAIN_UPLOAD = 0xAAAAAAAA;

    /// <summary>
    /// Bytes read from the OSC block; OscRead uses offsets 36 and 48 and OscWrite writes offset 47,
    /// so all of them lie inside it.
    /// </summary>
    private const int OSC_XDATA_SIZE = 57;
    private const uint ADDR_CONST_BASE = 0x7FDF;
    /// <summary>
    /// Alarm block layout used by AlarmRead and AlarmClearLogs: bytes 0-1, ten opened flags at
    /// 2-11, the new-log count at 12 and the current alarm at 13.
    /// </summary>
    private const int ALARM_XDATA_SIZE = 14;
    /// <summary>
    /// Power block: byte 0 holds the conditioning control bit 0x40, bytes 1 and 6 feed the source
    /// decoding, and byte 2 is the charging value.
    /// </summary>
    private const int POWER_XDATA_SIZE = 7;
    /// <summary>
    /// GNSS block size; satellite records of 8 bytes start at offset 31, and 31 + 8 × 56 = 479.
    /// </summary>
    private const int GNSS_XDATA_SIZE = 479;

    #region overrides

	/// <summary>
	/// Parses the hex file at info.Path into m_LdrParser, whose EEPROM image the upload and verify
	/// steps use later, so this has to succeed before LoaderLoad. Returns true only when the parser
	/// reports OK.
	/// </summary>
	public override bool LoaderInit(GPS12_LdrInfo info)
	{
        info.State = GPS12_LDRSTATE.STARTING;
        info.Progress = 0;

        if (!m_LdrParser.Parse(info.Path))
        {
            // The parser's error code becomes the result, and State stays STARTING.
            info.Result = m_LdrParser.LastError;
            return false; // info.Result is set in Parse()
        }

        info.Result = m_LdrParser.LastError;
        info.Type = m_LdrParser.Type;
        // The low byte of the parser version is the major number and the high byte the minor one,
        // e.g. 0x0203 gives 3.2.
        info.VerMajor = (byte)m_LdrParser.Version;
        info.VerMinor = (byte)(m_LdrParser.Version >> 8);
        info.LanguagesCount = m_LdrParser.Languages;

		return info.Result == GPS12_LDRERRS.OK;
	}

	/// <summary>
	/// FW images and every other hex type take separate prepare/upload paths, and both then share
	/// verification and finalization. The UPLOADING bit is cleared on success and failure alike,
	/// and the thread then sleeps one second before the result is returned.
	/// </summary>
	public override bool LoaderLoad(GPS12_LdrInfo info)
	{
        m_State |= GPS12_DEVSTATE.UPLOADING;

        bool result;

        if (GPS12_HEXTYPE.FW == info.Type)
            result = LoaderLoadMainFW(info);
        else
            result = LoaderLoadAuxFW(info);

        // && short-circuits, so verification and finalizing are skipped once an earlier stage
        // fails; info.Result then holds the error that stage set.
        result = result && LoaderVerify(info);

        result = result && LoaderFinalize(info);

        m_State &= ~GPS12_DEVSTATE.UPLOADING;

        System.Threading.Thread.Sleep(1000);

        return result;
	}

    /// <summary>
    /// FW goes to BOOT, LDR to LOADER, LP to LANGUAGE, and any other type to XDATA.
    /// </summary>
    private GPS12_PAGE LoaderGetPage(GPS12_HEXTYPE type)
    {
        if (GPS12_HEXTYPE.FW == type)
            return GPS12_PAGE.BOOT;
        else if (GPS12_HEXTYPE.LDR == type)
            return GPS12_PAGE.LOADER;
        else if (GPS12_HEXTYPE.LP == type)
            return GPS12_PAGE.LANGUAGE;
        else
            return GPS12_PAGE.XDATA;
    }

    /// <summary>
    /// param must be the GPS12_LdrInfo passed to ReadEx. Example: half of the read done gives 70 +
    /// 15 = 85.
    /// </summary>
    private void LoaderVerifyIOProgress(int progress, Object param)
    {
        GPS12_LdrInfo info = (GPS12_LdrInfo)param;

        // 100% verification progress takes the remaining 30% of the common
        // loading process, after the upload that brings the progress to 70%
        info.Progress = 70 + (int)(0.3 * progress);
    }

    /// <summary>
    /// Reads back a fixed 0x8000 bytes from offset 0x8000 of the target page and compares them with
    /// the parsed EEPROM image. Any result other than -1 from Utils.ByteArrayCompare counts as a
    /// mismatch and gives CHECKING, while an I/O failure gives COMMERROR.
    /// </summary>
    private bool LoaderVerify(GPS12_LdrInfo info)
    {
        info.State = GPS12_LDRSTATE.CHECKING;

        GPS12_PAGE page = LoaderGetPage(info.Type);

        byte[] buff = new byte[0x8000];

        if (!ReadEx(page, 0x8000, (ushort)buff.Length, buff, LoaderVerifyIOProgress, info))
        {
            info.Result = GPS12_LDRERRS.COMMERROR;
            return false;
        }

        if (-1 != Utils.ByteArrayCompare(buff, m_LdrParser.EEPROM))
        {
            info.Result = GPS12_LDRERRS.CHECKING;
            return false;
        }

        return true;
    }

    /// <summary>
    /// Writes two 0xAA bytes to the application status location of the target page, clears the
    /// upload request word in XDATA, then resets the MCU. A failing write returns false without
    /// changing info.Result.
    /// </summary>
    private bool LoaderFinalize(GPS12_LdrInfo info)
    {
        info.State = GPS12_LDRSTATE.FINISHING;
        info.Progress = 100;

        // Mark bootloader that work upload is needed.
        // Bootloader will flash new firmware and then will mark device
        // to enter work firmware onto the next restart

        byte[] mem = new byte[4];
        Utils.ByteArrayFill(mem, 0xaa);

        // 0x8000 + 0x7FDF = 0xFFDF, the same location LoaderLoadMainPrepare zeroed before the
        // upload.
        ushort address = (ushort)(FSADDR_STORAGE + LDR_ADDR_CONST_APP_STATUS);

        if (!Write(LoaderGetPage(info.Type), address, 2, mem))
            return false;

        Utils.ByteArrayFill(mem, 0x00);

        if (!Write(GPS12_PAGE.XDATA, LDR_ADDR_IAP_NEEDUPL, 4, mem))
            return false;

        return SystResetMCU();
    }

    /// <summary>
    /// Upload runs only if prepare returned true.
    /// </summary>
    private bool LoaderLoadMainFW(GPS12_LdrInfo info)
    {
        return LoaderLoadMainPrepare(info) &&
               LoaderLoadMainUpload(info);
    }

    /// <summary>
    /// The order matters: BOOT is erased first, the main-upload request word goes to XDATA, the MCU
    /// is reset so the request takes effect, and only then is the status area zeroed and the
    /// remaining pages erased. Progress climbs from 1 to 10 here, which is where
    /// LoaderLoadMainUploadIOProgress starts. The erase loop needs info.Result to be OK on entry,
    /// as a successful LoaderInit leaves it.
    /// </summary>
    private bool LoaderLoadMainPrepare(GPS12_LdrInfo info)
    {
        info.State = GPS12_LDRSTATE.PREPARING;

        // Erased just to mark device as not loaded if connection is lost
        info.Progress = 1;
        // Erase sends one command and waits 1.5 seconds; it can only report a failure to send.
        if (!Erase(GPS12_PAGE.BOOT, 0x8000))
        {
            info.Result = GPS12_LDRERRS.COMMERROR;
            return false;
        }

        // Work upload request
        byte[] buff = new byte[4];
        // Stored most significant byte first, like every UInt32ToArray conversion in this class.
        UInt32ToArray(LDR_UPLS_NEED_MAIN_UPLOAD, buff, 0);
        if (!Write(GPS12_PAGE.XDATA, LDR_ADDR_IAP_NEEDUPL, (ushort)buff.Length, buff))
        {
            info.Result = GPS12_LDRERRS.COMMERROR;
            return false;
        }

        // Apply it via software reset
        if (!SystResetMCU())
        {
            info.Result = GPS12_LDRERRS.COMMERROR;
            return false;
        }

        // For bootloader (!!!) emulate state of erased BOOT page
        // so that bootloader will think that main firmware was erased.
        // Doing this increases reliability since if uploading will fail,
        // even some old erased firmware may work if the flashing
        // procedure fails.

        info.Progress = 2;

        Utils.ByteArrayFill(buff, 0x00);

        // Two zero bytes at the application status location; LoaderFinalize later overwrites them
        // with 0xAA.
        ushort address = (ushort)(FSADDR_STORAGE + LDR_ADDR_CONST_APP_STATUS);
        if (!Write(GPS12_PAGE.BOOT, address, 2, buff))
        {
            info.Result = GPS12_LDRERRS.COMMERROR;
            return false;
        }

        // Erases the pages at 0x8100, 0xA100, 0xC100 and 0xE100 and adds 2 to progress each time,
        // so progress ends at 10. The loop stops early once an erase fails and sets COMMERROR.
        address = 0x8100;
        for (int i = 0; i < 4 && GPS12_LDRERRS.OK == info.Result; i++)
        {
            if (!Erase(GPS12_PAGE.BOOT, address))
            {
                info.Result = GPS12_LDRERRS.COMMERROR;
            }

            address += 8192; // each next page

            info.Progress += 2;
        }

        return GPS12_LDRERRS.OK == info.Result;
    }

    /// <summary>
    /// Maps upload progress 0-100 onto 10-70 of the total; e.g. 50% gives 10 + 30 = 40.
    /// </summary>
    private void LoaderLoadMainUploadIOProgress(int progress, Object param)
    {
        GPS12_LdrInfo info = (GPS12_LdrInfo)param;

        // Uploading takes 60% of the common loading process
        // i.e. goes after tasks that takes 10% and before jobs that
        // take the remaining 30%
        info.Progress = 10 + (int)(0.6 * progress);
    }

    /// <summary>
    /// Writes the whole parsed image to BOOT from 0x8000. A write failure sets COMMERROR; otherwise
    /// the result left by earlier stages decides the return value.
    /// </summary>
    private bool LoaderLoadMainUpload(GPS12_LdrInfo info)
    {
        info.State = GPS12_LDRSTATE.UPLOADING;

        bool result = WriteEx
        (
            GPS12_PAGE.BOOT,
            0x8000,
            (ushort)m_LdrParser.EEPROM.Length,
            m_LdrParser.EEPROM,
            LoaderLoadMainUploadIOProgress,
            info
        );

        if (!result)
            info.Result = GPS12_LDRERRS.COMMERROR;

        return GPS12_LDRERRS.OK == info.Result;
    }

    /// <summary>
    /// Decodes the oscillator section from the user store without its alarm part, then the live OSC
    /// block.
    /// </summary>
    public override bool OscRead(bool bFlash)
    { return OscRead(bFlash, UStoreReadBase(bFlash)); }

    /// <summary>
    /// storeBase starts USTORE_SIZE_ALA bytes into the user store, so store offsets shift down by
    /// 762: the OSC section at 770 lands at 8, with the 4-byte PPS offset at 8-11 and the mode at
    /// 12. In the default unchecked context the uint-to-int cast keeps the bit pattern, so a
    /// negative offset written by OscWrite reads back unchanged. The state comes from byte 36 of
    /// the OSC block and the model from byte 48.
    /// </summary>
    private bool OscRead(bool bFlash, byte[] storeBase)
    {
        if (null == storeBase)
            return false;

        UInt16 index;

        index = (UInt16)(USTORE_OFFSET_OSC - USTORE_SIZE_ALA);
        m_Oscr.PPSOffset = (int)ArrayToUInt32(storeBase, index);
        m_Oscr.Mode = (GPS12_OSCMODE)storeBase[index + 4];

        byte[] info = ReadXData(GPS12_XMEM.OSC, OSC_XDATA_SIZE);
        if (null == info)
            return false;

        m_Oscr.m_State = (GPS12_OSCSTATE)info[36];
        
        Utils.DefineOscModel(info[48], m_Oscr);

        return true;
    }

    /// <summary>
    /// ExtRef in the user options follows the mode (true only for DISBYEXT), and UserWrite runs
    /// first. The store is then read again, so the later write carries the user changes and not an
    /// older copy. The PPS offset goes to bytes 770-773 and the mode to 774, matching OscRead, and
    /// a 1 is finally written to byte 47 of the OSC XDATA block so the device applies the new
    /// offset.
    /// </summary>
    public override bool OscWrite(bool bFlash)
    {
        m_User.ExtRef = (GPS12_OSCMODE.DISBYEXT == m_Oscr.Mode);
        if (!UserWrite(bFlash))
            return false;

        byte[] store = UStoreRead(bFlash);
        if (null == store)
            return false;

        UInt16 index;

        index = USTORE_OFFSET_OSC;
        UInt32ToArray((uint)m_Oscr.PPSOffset, store, index);
        index += 4;
        store[index] = (byte)m_Oscr.Mode;

        if (!UStoreWrite(bFlash, store))
            return false;

        // Take in account new PPS offset
        byte[] buff = new byte[1]{ 1 };
        return Write(GPS12_PAGE.XDATA, (ushort)(m_XMemory[(int)GPS12_XMEM.OSC] + 47), 1, buff);
    }

    #endregion

    /// <summary>
    /// A null path leaves m_Hid null, and the I/O methods that check it then return false.
    /// ReadMemoryTable comes first because every XDATA block address is taken from m_XMemory.
    /// OscRead precedes PowerRead because the power source decoding checks the oscillator model.
    /// The read results are ignored, so a failing read leaves the previous values in place.
    /// </summary>
    public Gps12DeviceTarget(string devPath, bool connected)
    {
        if (null == devPath)
            return;

        m_State = GPS12_DEVSTATE.CONNECTED;

        m_Hid = new Gps12rTargetHid(devPath);

        ReadMemoryTable();
        SystRead(false);
        UserRead(false);
        ReadBaseInfo(false);

        OscRead(false);
        GNSSRead(false);
        PowerRead(false);
    }

    /// <summary>
    /// Holds the image parsed by LoaderInit for the upload and verify steps.
    /// </summary>
    private Gps12rHexParser m_LdrParser = new Gps12rHexParser();
    private Gps12rTargetHid m_Hid;
    /// <summary>
    /// Ten 16-bit XDATA block addresses filled by ReadMemoryTable, indexed by GPS12_XMEM values or
    /// by raw index.
    /// </summary>
    private UInt16[] m_XMemory = new UInt16[10];

    /// <summary>
    /// Marks the device disconnected, takes one last ReadBaseInfo snapshot while the handle is
    /// still open, then closes and drops the handle; after that GetPath returns an empty string and
    /// methods that check m_Hid return false.
    /// </summary>
    public override void Disconnect()
    {
        // Clear the bit, see GPS12_DEVSTATE for bit meaning
        m_State = GPS12_DEVSTATE.DISCONNECTED;

        // Board has been switched off

        if (null != m_Hid)
        {
            ReadBaseInfo(false);

            // Update some info before closing device
            m_Hid.Close();
            m_Hid = null;
        }
    }
    
    public string GetPath()
    {
        if (null == m_Hid)
            return "";
        
        return m_Hid.Path;
    }

    /// <summary>
    /// Byte 0 is 0 and byte 1 the opcode (6 read / 5 write for XDATA, 4 read / 3 write for other
    /// pages). Byte 2 is the page, and the address at 3-4 and the length at 5-6 are both high byte
    /// first. Example: reading 14 bytes from XDATA 0x1234 sends 00 06 &lt;page&gt; 12 34 00 0E.
    /// </summary>
    private bool SendCmdRW(GPS12_PAGE page, UInt16 address, UInt16 length, bool read)
    {
        if (null == m_Hid)
            return false;

        m_Hid.Report[0] = 0;
        if (page == GPS12_PAGE.XDATA)
            m_Hid.Report[1] = (byte)(read ? 6 : 5);
        else
            m_Hid.Report[1] = (byte)(read ? 4 : 3);

        m_Hid.Report[2] = (byte)page;

        UInt16ToArray(address, m_Hid.Report, 3);
        UInt16ToArray(length, m_Hid.Report, 5);

        return m_Hid.SetReport();
    }

    /// <summary>
    /// Read with no progress callback.
    /// </summary>
    private bool Read(GPS12_PAGE page, ushort address, ushort length, byte[] buffer)
    {
        return ReadEx(page, address, length, buffer, null, null);
    }

    /// <summary>
    /// Sends the read command, then pulls reports until length bytes have arrived. Each reply must
    /// have status 0 in byte 1 and carries up to REPORT_DATA_SIZE bytes from byte 2; only the
    /// remaining count is copied from the last one. Progress is the share of bytes received scaled
    /// to 0-100, so the last callback reports 100. A zero length sends only the command, and buffer
    /// must hold at least length bytes.
    /// </summary>
    private bool ReadEx(GPS12_PAGE page, ushort address, ushort length, byte[] buffer, IOProgress ioProgress, Object ioProgressParam)
    {
        if (null == m_Hid)
            return false;

        // Example: a length of 200 gives 0.5 per byte, so after 120 bytes progress is 60.
        double IOProgressDeltaProgress = 100.0 / length;

        if (!SendCmdRW(page, address, length, true))
            return false;

        int bytesToRead = length;
        int buffOffset = 0;
        int chunkSize;

        while (bytesToRead > 0)
        {
            if (!m_Hid.GetReport())
                return false;

            if (m_Hid.Report[1] != 0)
                return false;

            chunkSize = System.Math.Min(bytesToRead, Gps12rTargetHid.REPORT_DATA_SIZE);

            Array.Copy(m_Hid.Report, 2, buffer, buffOffset, chunkSize);
            buffOffset += chunkSize;
            bytesToRead -= chunkSize;
            
            if (null != ioProgress)
            {
                int progress = (int)(IOProgressDeltaProgress * (length - bytesToRead));
                ioProgress.Invoke(progress, ioProgressParam);
            }
        }

        return true;
    }

    /// <summary>
    /// Reads size bytes from the start of the given XDATA block, or returns null on any I/O
    /// failure.
    /// </summary>
    private byte[] ReadXData(GPS12_XMEM mem, uint size)
    {
        byte[] buff = new byte[size];

        ushort address = m_XMemory[(int)mem];
        if (!Read(GPS12_PAGE.XDATA, address, (ushort)buff.Length, buff))
            return null;

        return buff;
    }

    /// <summary>
    /// Write with no progress callback.
    /// </summary>
    private bool Write(GPS12_PAGE page, ushort address, ushort length, byte[] buffer)
    {
        return WriteEx(page, address, length, buffer, null, null);
    }

    /// <summary>
    /// Sends the write command, then streams data reports with bytes 0 and 1 set to zero and up to
    /// REPORT_DATA_SIZE bytes from byte 2. No reply is read, so success only means each report was
    /// sent. Progress is computed as in ReadEx.
    /// </summary>
    private bool WriteEx(GPS12_PAGE page, ushort address, ushort length, byte[] buffer, IOProgress ioProgress, Object ioProgressParam)
    {
        if (null == m_Hid)
            return false;

        double IOProgressDeltaProgress = 100.0 / length;

        if (!SendCmdRW(page, address, length, false))
            return false;

        int bytesToWrite = length;
        int buffOffset = 0;
        int chunkSize;

        while (bytesToWrite > 0)
        {
            m_Hid.Report[0] = 0;
            m_Hid.Report[1] = 0;

            chunkSize = System.Math.Min(bytesToWrite, Gps12rTargetHid.REPORT_DATA_SIZE);

            Array.Copy(buffer, buffOffset, m_Hid.Report, 2, chunkSize);

            if (!m_Hid.SetReport())
                return false;

            buffOffset += chunkSize;
            bytesToWrite -= chunkSize;

            if (null != ioProgress)
            {
                int progress = (int)(IOProgressDeltaProgress * (length - bytesToWrite));
                ioProgress.Invoke(progress, ioProgressParam);
            }
        }

        return true;
    }

    /// <summary>
    /// Opcode 2 with the page in byte 2 and the address high byte first at 3-4, followed by a fixed
    /// 1.5 second wait; no reply is read.
    /// </summary>
    private bool Erase(GPS12_PAGE page, ushort address)
    {
        if (null == m_Hid)
            return false;

        m_Hid.Report[0] = 0;
        m_Hid.Report[1] = 2;
        m_Hid.Report[2] = (byte)page;

        UInt16ToArray(address, m_Hid.Report, 3);

        if (!m_Hid.SetReport())
            return false;

        System.Threading.Thread.Sleep(1500);

        return true;
    }
    
    /// <summary>
    /// Asks the device with opcode 9 for its XDATA block address table. If sending, receiving or
    /// the status byte fails, m_XMemory keeps its previous contents.
    /// </summary>
    private void ReadMemoryTable()
    {
        if (null == m_Hid)
            return;

        m_Hid.Report[0] = 0;
        m_Hid.Report[1] = 9;

        if (!m_Hid.SetReport() || !m_Hid.GetReport())
            return;

        if (m_Hid.Report[1] != 0)
            return;

        // Ten 16-bit entries come from report bytes 2-21; ArrayToUInt16 takes the first byte of
        // each pair as the high byte, so 0x12 0x34 gives 0x1234.
        for (uint i = 0; i < m_XMemory.Length; i++)
        {
            // NB: -Little Endian-
            m_XMemory[i] = ArrayToUInt16(m_Hid.Report, 2 + 2 * i);
        }
    }

    public override IGps12DevEmuParams GetEmulatorParams()
    {
        return null;
    }

    /// <summary>
    /// Raw transfer covering the whole buffer, starting at the block's address; the length is the
    /// buffer length cast to ushort.
    /// </summary>
    public override bool RawRead(GPS12_XMEM memory, byte[] buffer)
    {
        UInt16 address = m_XMemory[(int)memory];
        return Read(GPS12_PAGE.XDATA, address, (ushort)buffer.Length, buffer);
    }

    public override bool RawWrite(GPS12_XMEM memory, byte[] buffer)
    {
        UInt16 address = m_XMemory[(int)memory];
        return Write(GPS12_PAGE.XDATA, address, (ushort)buffer.Length, buffer);
    }

    /// <summary>
    /// Reads user settings from the user store without its alarm part (offsets minus 762): the time
    /// zone at 0, the date format at 13 and the front-panel options at 15-17. It then reads the
    /// rear-panel options from XDATA block 6 and the language pack and loader versions from their
    /// flash pages. It ends with ReadBaseInfo(true) and returns that result.
    /// </summary>
    internal bool UserRead(bool bFlash, byte[] storeBase)
    {
        if (null == storeBase)
            return false;

        UInt16 index;

        index = (UInt16)(USTORE_OFFSET_GNS - USTORE_SIZE_ALA);
        m_User.TimeZone = DevToTimeZone(storeBase[index]);

        index = (UInt16)(USTORE_OFFSET_GUI - USTORE_SIZE_ALA);
        m_User.DateFormat = (GPS12_DTFORM)storeBase[index];

        index = (UInt16)(USTORE_OFFSET_USO - USTORE_SIZE_ALA);
        UInt16 devOptFP = storeBase[index];
        // Stored front-output values 0-2 count as selectable; anything higher marks the outputs
        // fixed and reports MHZ2048.
        m_User.m_FrontOutputsCanChange = (devOptFP <= 2);
        m_User.FrontOutputs = m_User.m_FrontOutputsCanChange ? (GPS12_FRONTOUT)devOptFP : GPS12_FRONTOUT.MHZ2048;
        m_User.Front1PPSto10MHz = (storeBase[index + 1] != 0);
        m_User.ExtRef = (storeBase[index + 2] != 0);

        UInt16 address;
        byte[] optionsRP = new byte[2];

        // Dynamic read rear panel options since they can change with firmware upgrade

        address = m_XMemory[6];
        if (!Read(GPS12_PAGE.XDATA, address, 2, optionsRP))
            return false;
        // Values of 15 or more are reported as NONE.
        if (optionsRP[0] < 15)
            m_User.m_RearPanelLo = (GPS12_OPTIONS)optionsRP[0];
        else
            m_User.m_RearPanelLo = GPS12_OPTIONS.NONE;

        if (optionsRP[1] < 15)
            m_User.m_RearPanelUp = (GPS12_OPTIONS)optionsRP[1];
        else
            m_User.m_RearPanelUp = GPS12_OPTIONS.NONE;

        // Read Language Pack & Loader versions

        address = (UInt16)(FSADDR_STORAGE + ADDR_CONST_BASE + 3);
        // 0x8000 + 0x7FDF + 3 = 0xFFE2. The same address is read from both the LANGUAGE and LOADER
        // pages, two bytes each, reusing optionsRP.
        if (!Read(GPS12_PAGE.LANGUAGE, address, 2, optionsRP))
            return false;
        m_User.m_VerLpMajor = optionsRP[0];
        m_User.m_VerLpMinor = optionsRP[1];

        if (!Read(GPS12_PAGE.LOADER, address, 2, optionsRP))
            return false;
        m_User.m_VerLrMajor = optionsRP[0];
        m_User.m_VerLrMinor = optionsRP[1];

        return ReadBaseInfo(true);
    }

    public override bool UserRead(bool bFlash)
    {
        return UserRead(bFlash, UStoreReadBase(bFlash));
    }

    /// <summary>
    /// Patches the full user store: the time zone at 762 and the date format at 775. The front
    /// outputs at 777 are written only when changeable, and 1PPS and ExtRef at 778-779 only when
    /// the PCA features flag is set. After the store is saved, a 1 is written to XDATA blocks 7
    /// and/or 8 under the same conditions so the device applies the change.
    /// </summary>
    public override bool UserWrite(bool bFlash)
    {
        byte[] store = UStoreRead(bFlash);
        if (null == store)
            return false;

        UInt16 index;
        index = USTORE_OFFSET_GNS;
        // Example with a TimeZoneStep of 15: +180 minutes becomes 1500 - 180 + 15 = 1335, which is
        // stored as 89.
        store[index] = TimeZoneToDev(m_User.TimeZone);

        index = USTORE_OFFSET_GUI;
        store[index] = (byte)m_User.DateFormat;

        if (m_User.FrontOutputsCanChange)
        {
            index = USTORE_OFFSET_USO;
            store[index] = (byte)m_User.FrontOutputs;
        }

        if (m_Syst.HasFeaturesPCA)
        {
            index = (UInt16)(USTORE_OFFSET_USO + 1);
            store[index] = (byte)(m_User.Front1PPSto10MHz ? 1 : 0);
            index++;
            store[index] = (byte)(m_User.ExtRef ? 1 : 0);
        }

        if (!UStoreWrite(bFlash, store))
            return false;

        UInt16 address;
        byte[] buffer = new byte[1] { 1 };

        if (m_User.FrontOutputsCanChange)
        {
            // Activate changed options
            address = m_XMemory[7];
            if (!Write(GPS12_PAGE.XDATA, address, 1, buffer))
                return false;
        }

        if (m_Syst.HasFeaturesPCA)
        {
            // Activate changed options
            address = m_XMemory[8];
            if (!Write(GPS12_PAGE.XDATA, address, 1, buffer))
                return false;
        }

        return true;
    }

    /// <summary>
    /// Fetches a status snapshot with opcode 10 (byte 2 is 1 when remoteState) and spreads it over
    /// the oscillator, user, GNSS, alarm, power and firmware fields. Layout: osc state 2, since
    /// 3-9, since-what 10, time zone 11, longitude 12-17, latitude 18-23, GNSS date-time 24-30,
    /// locked-to 31, uptime 32-35, GNSS state 36, receiver 37, new logs 38, current alarm 39, power
    /// 40, firmware 41-45.
    /// </summary>
    public override bool ReadBaseInfo(bool remoteState)
    {
        m_Hid.Report[0] = 0;
        m_Hid.Report[1] = 10;
        m_Hid.Report[2] = (byte)(remoteState ? 1 : 0);

        if (!m_Hid.SetReport() || !m_Hid.GetReport())
            return false;

        if (m_Hid.Report[1] != 0)
            return false;

        // Osc section

        m_Oscr.m_State = (GPS12_OSCSTATE)m_Hid.Report[2];

        ArrayToDateTime(m_Hid.Report, 3, m_Oscr.m_Since);

        m_Oscr.m_SinceWhat = (GPS12_OSCSTATE)m_Hid.Report[10];

        // User section

        m_User.TimeZone = DevToTimeZone(m_Hid.Report[11]);

        // We advocate the devices to offer valid parameters so we don't need
        // to check range of enum values here

        GNSSArrToCoord(m_Hid.Report, 12U, m_GNSS.m_Longitude, false);
        GNSSArrToCoord(m_Hid.Report, 18U, m_GNSS.m_Latitude, true);

        // m_User.TimeZone was set from byte 11 above, and ArrayToTime shifts this time by it.
        ArrayToDateTime(m_Hid.Report, 24U, m_GNSS.m_DateTime);

        m_GNSS.m_LockedTo = m_Hid.Report[31];

        m_GNSS.m_UptimeSec = ArrayToUInt32(m_Hid.Report, 32U);

        m_GNSS.m_State = (GPS12_GNSSSTATE)m_Hid.Report[36];

        // Recv does matter
        Utils.DefineGNSSRecvModel(m_Hid.Report[37], m_GNSS);

        // Alarm section

        m_Alarm.m_LogsNew = m_Hid.Report[38];
        m_Alarm.m_Current = (GPS12_ALATYPE)m_Hid.Report[39];

        // Power section

        byte active = m_Hid.Report[40];

        // Only 0x02, 0x04 and 0x08 pick a specific source; any other value, including 0, is
        // reported as VAC110240.
        switch (active)
        {
        case 0x02: m_Power.m_Active = GPS12_POWSRC.VDC48; break;
        case 0x04: m_Power.m_Active = GPS12_POWSRC.BATTERY; break;
        case 0x08: m_Power.m_Active = GPS12_POWSRC.VDC12; break;
        default:         m_Power.m_Active = GPS12_POWSRC.VAC110240; break;
        }

        // Syst section

        m_User.m_VerFwMajor = m_Hid.Report[41];
        m_User.m_VerFwMinor = m_Hid.Report[42];
        // The year byte is an offset from 2000. A result before 2009 or after the current year
        // zeroes every firmware version field, e.g. byte 5 gives 2005 and everything becomes 0.
        m_User.m_VerFwYear = (ushort)(2000 + m_Hid.Report[43]);
        m_User.m_VerFwMonth = m_Hid.Report[44];
        m_User.m_VerFwDay = m_Hid.Report[45];

        if (m_User.m_VerFwYear < 2009 || m_User.m_VerFwYear > System.DateTime.Now.Year)
            m_User.m_VerFwYear = m_User.m_VerFwMajor = m_User.m_VerFwMinor = 
            m_User.m_VerFwMonth = m_User.m_VerFwDay = 0;

        return true;
    }

    /// <summary>
    /// Loads alarm setup and the log chain from the full user store, then the live values from
    /// XDATA block 4: ten opened flags from bytes 2-11, the new-log count from 12 and the current
    /// alarm from 13.
    /// </summary>
    private bool AlarmRead(bool bFlash, byte[] store)
    {
        if (null == store)
            return false;

        AlarmParseUStoreParams(store);

        byte[] buffer = new byte[ALARM_XDATA_SIZE];
        UInt16 address = m_XMemory[4];
        if (!Read(GPS12_PAGE.XDATA, address, (ushort)buffer.Length, buffer))
            return false;

        //
        // NB
        // Copy only 'opened' parameter that is needed along with above UStore
        // Can't just parse the 'address' pointer since the memory locations
        // are different both in XDATA and USTORE representations
        //

        Array.Copy(buffer, 2, m_Alarm.m_Opened, 0, 10);
        m_Alarm.m_LogsNew = buffer[12];
        m_Alarm.m_Current = (GPS12_ALATYPE)buffer[13];

        return true;
    }

    public override bool AlarmRead(bool bFlash)
    { return AlarmRead(bFlash, UStoreRead(bFlash)); }

    /// <summary>
    /// Writes one setup byte per alarm type at the start of the store, then saves the whole store.
    /// </summary>
    public override bool AlarmWrite(bool bFlash)
    {
        byte[] store = UStoreRead(bFlash);
        if (null == store)
            return false;

        for (int i = 0; i < (int)GPS12_ALATYPE.COUNT; i++)
            store[USTORE_OFFSET_ALA + i] = (byte)m_Alarm.Setup[i];

        return UStoreWrite(bFlash, store);
    }

    /// <summary>
    /// Resets alarm history in both places. The XDATA block gets zeros in bytes 0-1, 50 in each
    /// opened slot, no new logs and NONE as current. In the user store the 750 log bytes at 10-759
    /// are zeroed and the chain bytes at 760 and 761 are set to 50, which AlarmParseUStoreParams
    /// reads as no logs. Nothing is written unless every read succeeds, and the store write is
    /// skipped if the XDATA write fails.
    /// </summary>
    public override bool AlarmClearLogs(bool bFlash)
    {
        if (!AlarmRead(bFlash))
            return false;

        byte[] buffer = new byte[ALARM_XDATA_SIZE];
        UInt16 address = m_XMemory[4];
        if (!Read(GPS12_PAGE.XDATA, address, (ushort)buffer.Length, buffer))
            return false;

        buffer[0] = buffer[1] = 0;

        for (int i = 0; i < m_Alarm.m_Opened.Length; i++)
            buffer[2 + i] = 50;

        buffer[12] = 0;
        buffer[13] = (byte)GPS12_ALATYPE.NONE;
        
        byte[] store = UStoreRead(bFlash);
        if (null == store)
            return false;

        UInt32 index = (UInt32)(USTORE_OFFSET_ALA + 10); // Offset of logs in history

        // address is reused here as store index 760, the first byte after the log area.
        address = (ushort)(index + USTORE_SIZE_ALA_LOGS);
        for (UInt32 i = index; i < address; i++)
            store[i] = 0;

        store[address + 0] = 50;
        store[address + 1] = 50;

        address = m_XMemory[4];
        return Write(GPS12_PAGE.XDATA, address, (ushort)buffer.Length, buffer) && UStoreWrite(bFlash, store);
    }

    /// <summary>
    /// Setup is one byte per alarm type from offset 0. Logs occupy 50 slots of 15 bytes from offset
    /// 10 (type, start date-time, stop date-time), and bytes 760-761 hold the first and last slot
    /// numbers of the chain. The walk steps backwards from the first, wrapping from 0 to 49, and
    /// stops at the last or after 50 entries; a first value of 50 means no logs. Example: first 2
    /// and last 48 give slots 2, 1, 0, 49, 48, five logs, with the first read from offset 40.
    /// </summary>
    private bool AlarmParseUStoreParams(byte[] store)
    {
        if (null == store)
            return false;

        int index;

        // Setup params

        for (index = 0; index < (int)GPS12_ALATYPE.COUNT; index++)
            m_Alarm.Setup[index] = (GPS12_ALASETUP)store[index];

        // Logs

        index = 10 + USTORE_SIZE_ALA_LOGS;

        int start_index = store[index + 0];
        int stop_index = store[index + 1];
        int helper_index = start_index;

        //
        // Form the chain
        //

        m_Alarm.m_LogsTotal = 0;
        while (start_index != 50 && m_Alarm.m_LogsTotal < 50)
        {
            GPS12_ALALOG log = m_Alarm.Logs[m_Alarm.m_LogsTotal++];

            index = 10 + helper_index * USTORE_SIZE_ALA_LOG;

            log.alarm = (GPS12_ALATYPE)store[index];
            index ++;

            this.ArrayToDateTime(store, (uint)index, log.start); index += 7;
            // The stop date-time follows 7 bytes after the start. A stop year of 0xFFFF marks an
            // alarm that has not ended, and its stop date and time are then reported as zeros.
            this.ArrayToDateTime(store, (uint)index, log.stop);

            // Log is being fixed at the moment
            // NB: Bugtracker Mantis entries 3509, 3510
            if (log.stop.date.y == 0xFFFF)
                log.stop.date.y = log.stop.date.m = log.stop.date.d =
                log.stop.time.h = log.stop.time.m = log.stop.time.s = 0;

            // Form the chain
            if (helper_index == stop_index)
                break;

            helper_index --;
            if (helper_index < 0)
                helper_index = 50 - 1;
        }

        return true;
    }

    /// <summary>
    /// Upload runs only if prepare returned true.
    /// </summary>
    private bool LoaderLoadAuxFW(GPS12_LdrInfo info)
    {
        return LoaderLoadAuxPrepare(info) &&
               LoaderLoadAuxUpload(info);
    }

    /// <summary>
    /// Sends opcode 1, writes the work-upload request word to XDATA, then erases the target page at
    /// 0x8000. There is no MCU reset on this path, and progress stays at its starting value until
    /// the upload callback moves it. An erase failure sets COMMERROR and falls through to the
    /// common return.
    /// </summary>
    private bool LoaderLoadAuxPrepare(GPS12_LdrInfo info)
    {
        info.State = GPS12_LDRSTATE.PREPARING;

        // Load device from remote mode
        m_Hid.Report[0] = 0;
        m_Hid.Report[1] = 1;
        if (!m_Hid.SetReport())
        {
            info.Result = GPS12_LDRERRS.COMMERROR;
            return false;
        }

        // Work upload request
        byte[] buff = new byte[4];
        UInt32ToArray(LDR_UPLS_NEED_WORK_UPLOAD, buff, 0);
        if (!Write(GPS12_PAGE.XDATA, LDR_ADDR_IAP_NEEDUPL, (ushort)buff.Length, buff))
        {
            info.Result = GPS12_LDRERRS.COMMERROR;
            return false;
        }

        if (!Erase(LoaderGetPage(info.Type), 0x8000))
        {
            info.Result = GPS12_LDRERRS.COMMERROR;
        }

        return GPS12_LDRERRS.OK == info.Result;
    }

    /// <summary>
    /// Maps upload progress 0-100 onto 0-70 of the total; e.g. 50% gives 35.
    /// </summary>
    private void LoaderLoadAuxUploadIOProgress(int progress, Object param)
    {
        GPS12_LdrInfo info = (GPS12_LdrInfo)param;

        // Uploading takes 70% of the common loading process
        // i.e. starts at the beginning and takes 70% of the whole.
        info.Progress = (int)(0.7 * progress);
    }

    /// <summary>
    /// Writes the parsed image to the page chosen by LoaderGetPage, from 0x8000, reporting through
    /// LoaderLoadAuxUploadIOProgress.
    /// </summary>
    private bool LoaderLoadAuxUpload(GPS12_LdrInfo info)
    {
        info.State = GPS12_LDRSTATE.UPLOADING;

        bool result = WriteEx
        (
            LoaderGetPage(info.Type),
            0x8000,
            (ushort)m_LdrParser.EEPROM.Length,
            m_LdrParser.EEPROM,
            LoaderLoadAuxUploadIOProgress,
            info
        );

        if (!result)
            info.Result = GPS12_LDRERRS.COMMERROR;

        return GPS12_LDRERRS.OK == info.Result;
    }

    public override bool PowerRead(bool bFlash)
    {
        return PowerRead(bFlash, UStoreReadBase(bFlash));
    }

    /// <summary>
    /// From the base store (offset 780 shifted to 18): standby at 18, conditioning at 19 and the
    /// last fast-charging date at 20-23. In the POWERS block, bit 0x40 of byte 0 clear means
    /// conditioning is running, byte 1 selects the active source, byte 2 is the charging value, and
    /// bytes 1 and 6 decide which sources are installed and connected. HasBattery follows the
    /// installed flag of the battery entry.
    /// </summary>
    private bool PowerRead(bool bFlash, byte[] storeBase)
    {
        if (null == storeBase)
            return false;

        UInt16 index;

        index = (UInt16)(USTORE_OFFSET_POW - USTORE_SIZE_ALA);
        m_Power.Standby = (GPS12_POWSTANBY)storeBase[index];
        m_Power.Conditioning = (GPS12_POWCONDNG)storeBase[index + 1];
        this.ArrayToDate(storeBase, index + 2u, m_Power.m_LastFastCharging);

        byte[] info = ReadXData(GPS12_XMEM.POWERS, POWER_XDATA_SIZE);
        if (null == info)
            return false;

        byte P3 = info[0];
        
        m_Power.m_IsInConditioning = (0 == (P3 & 0x40));

        byte P0 = info[1];
        byte P1 = info[6];
        m_Power.m_Active = Power_GetActive(P0);

        m_Power.m_Charging = info[2];

        Power_UpdateSources(P0, P1);
        m_Power.m_HasBattery = m_Power.m_SrcInfo[(int)GPS12_POWSRC.BATTERY].installed;

        return true;
    }

    /// <summary>
    /// Writes standby and conditioning to store bytes 780-781 and saves the store. Only when a
    /// battery is present does it read the POWERS block, clear bit 0x40 of byte 0 to start
    /// conditioning (or set it otherwise) and write the block back, the inverse of the
    /// m_IsInConditioning test in PowerRead.
    /// </summary>
    public override bool PowerWrite(bool bFlash)
    {
        byte[] store = UStoreRead(bFlash);
        if (null == store)
            return false;

        UInt16 index;
        index = USTORE_OFFSET_POW;
        store[index] = (byte)m_Power.Standby;
        index++;
        store[index] = (byte)m_Power.Conditioning;

        if (!UStoreWrite(bFlash, store))
            return false;

        if (m_Power.HasBattery)
        {
            byte[] data = new byte[POWER_XDATA_SIZE];

            ushort address = m_XMemory[(int)GPS12_XMEM.POWERS];
            if (!Read(GPS12_PAGE.XDATA, address, (ushort)data.Length, data))
                return false;

            // Apply software settings for power
            if (m_Power.StartConditioning)
                data[0] &= unchecked((byte)~0x40);
            else
                data[0] |= (byte)0x40;

            return Write(GPS12_PAGE.XDATA, address, (ushort)data.Length, data);
        }

        return true;
    }

    /// <summary>
    /// Decodes bits 0x30: both clear gives BATTERY, 0x10 set (with or without 0x20) gives
    /// VAC110240, and 0x20 alone gives VDC12. Example: 0x25 masks to 0x20, which gives VDC12.
    /// </summary>
    private GPS12_POWSRC Power_GetActive(byte pcaP0)
    {
        if ((pcaP0 & 0x30) == 0x00)
            return GPS12_POWSRC.BATTERY;
        else if (0x30 == (pcaP0 & 0x30))
            return GPS12_POWSRC.VAC110240;
        else if ((pcaP0 & 0x10) != 0)
            return GPS12_POWSRC.VAC110240;
        else
            return GPS12_POWSRC.VDC12;
    }

    /// <summary>
    /// Clears every source, marks VAC110240 installed, then checks bits 0x12 of cpuP1. Exactly 0x02
    /// adds VDC12; exactly 0x10 adds BATTERY and, for a PRS oscillator model, VRUBIDIUM; 0x00 or
    /// 0x12 add nothing. The connected flags come from bits 0x30 of pcaP0: neither set means
    /// battery, 0x10 means AC and 0x20 means VRUBIDIUM. m_Oscr.Model must be read before this runs.
    /// </summary>
    private void Power_UpdateSources(byte pcaP0, byte cpuP1)
    {
        foreach (var src in m_Power.m_SrcInfo)
            src.installed = src.connected = false;

        m_Power.m_SrcInfo[(int)GPS12_POWSRC.VAC110240].installed = true;

        switch (cpuP1 & 0x12)
        {
        case 0x02: m_Power.m_SrcInfo[(int)GPS12_POWSRC.VDC12].installed = true; break;
        case 0x10:
            m_Power.m_SrcInfo[(int)GPS12_POWSRC.BATTERY].installed = true;
            m_Power.m_SrcInfo[(int)GPS12_POWSRC.VRUBIDIUM].installed = m_Oscr.Model == GPS12_OSCMODEL.PRS;
            break;
        }

        if ((pcaP0 & 0x30) == 0x00) m_Power.m_SrcInfo[(int)GPS12_POWSRC.BATTERY].connected = true;
        if ((pcaP0 & 0x10) != 0) m_Power.m_SrcInfo[(int)GPS12_POWSRC.VAC110240].connected = true;
        if ((pcaP0 & 0x20) != 0) m_Power.m_SrcInfo[(int)GPS12_POWSRC.VRUBIDIUM].connected = true;
    }

    /// <summary>
    /// The serial number (bytes 0-3) and features (4-7) are updated only when the system store can
    /// be read. The return value reflects only the read of the three-byte GFAILC block, whose bytes
    /// 1 and 2 are the GNSS and oscillator failure flags.
    /// </summary>
    public override bool SystRead(bool bFlash)
    {
        byte[] SStore = SStoreRead(bFlash);
        if (null != SStore)
        {
            m_Syst.m_SerialNum = ArrayToUInt32(SStore, 0);
            m_Syst.m_Features = ArrayToUInt32(SStore, 4);
        }

        byte[] FRelated = ReadXData(GPS12_XMEM.GFAILC, 3);
        if (null == FRelated)
            return false;

        m_Syst.m_GenFailGNSS = FRelated[1] != 0;
        m_Syst.m_GenFailOsc = FRelated[2] != 0;

        return true;
    }

    /// <summary>
    /// Packs the serial number and features into the 8-byte layout SystRead decodes, then saves
    /// them.
    /// </summary>
    public override bool SystWrite(bool bFlash)
    {
        byte[] data = new byte[8];

        UInt32ToArray(m_Syst.SerialNum, data, 0);
        UInt32ToArray(m_Syst.m_Features, data, 4);

        return SStoreWrite(bFlash, data);
    }

    /// <summary>
    /// Sends opcode 8, waits two seconds and returns the result of m_Hid.Invalidate.
    /// </summary>
    public override bool SystResetMCU()
    {
        m_Hid.Report[0] = 0;
        m_Hid.Report[1] = 8;

        if (!m_Hid.SetReport())
            return false;

        System.Threading.Thread.Sleep(2000);

        return m_Hid.Invalidate();
    }

    /// <summary>
    /// Reads a 97-row display image from XDATA 0x7000, 41 bytes per row, and builds a 320×97 bitmap
    /// from the first 40 bytes of each row. Within a byte the most significant bit is the leftmost
    /// pixel, a set bit is white and a clear bit is black. Example: byte 0x80 at x_byte 2 lights
    /// only x = 16.
    /// </summary>
    public override Bitmap SystGetSnapshot()
    {
        byte[] buff = new byte[41 * 97];
        ushort address = 0x7000;
        if (!Read(GPS12_PAGE.XDATA, address, (ushort)buff.Length, buff))
            return null;

        Bitmap bmp = new Bitmap(320, 97);

        Color black = Color.Black, white = Color.White;

        for (int x_byte = 0; x_byte < 40; x_byte++)
        {
            for (int y_row = 0; y_row < 97; y_row++)
            {
                byte row = buff[y_row * 41 + x_byte];
                int start_x = 8 * x_byte;
                for (int i = 0; i < 8; i++)
                    bmp.SetPixel(start_x + 7 - i, y_row, ((row & (1 << i)) == 0) ? black : white);
            }
        }

        return bmp;
    }

    /// <summary>
    /// Runs write/read-back checks for each settings group, flash first and then XDATA, and joins
    /// their one-line reports. The tests leave their test values on the device. The elapsed figure
    /// is the Seconds component of the TimeSpan.
    /// </summary>
    public override string TestsRun()
    {
        string result = "";

        DateTime start = DateTime.Now;

        result += this.TestsDoRubOsc(true);
        result += this.TestsDoRubOsc(false);

        result += this.TestsDoGNSS(true);
        result += this.TestsDoGNSS(false);

        result += this.TestsDoAlarm(true);
        result += this.TestsDoAlarm(false);

        result += this.TestsDoPower(true);
        result += this.TestsDoPower(false);

        result += this.TestsDoUser(true);
        result += this.TestsDoUser(false);

        result += this.TestsDoSyst(true);
        result += this.TestsDoSyst(false);

        result += "\nElapsed: " + (DateTime.Now - start).Seconds + " sec";

        return result;
    }

    /// <summary>
    /// Example: ("GNSS", true, false) gives "GNSS XDATA:", two tabs, "OK" and a newline.
    /// </summary>
    private string TestsFormatResult(string testName, bool result, bool flash)
    {
        string output = testName + (flash ? " FLASH" : " XDATA") + ":\t\t";
        output += ((result) ? "OK" : "FAILED") + "\n";
        return output;
    }

    /// <summary>
    /// Writes MANHOVER and a PPS offset of 100, waits 100 ms and compares the values read back; a
    /// failed write gives FAILED.
    /// </summary>
    private string TestsDoRubOsc(bool bFlash)
    {
        bool result = false;

        Oscr.Mode = GPS12_OSCMODE.MANHOVER;
        Oscr.PPSOffset = 100;

        result = OscWrite(bFlash);
        System.Threading.Thread.Sleep(100);
        if (result && OscRead(bFlash))
        {
            result = Oscr.Mode == GPS12_OSCMODE.MANHOVER;
            result &= Oscr.PPSOffset == 100;
        }

        return TestsFormatResult("Rubidium", result, bFlash);
    }
    
    /// <summary>
    /// Same pattern for the GNSS mode and an antenna delay of 100.
    /// </summary>
    private string TestsDoGNSS(bool bFlash)
    {
        bool result = false;

        GNSS.Mode = GPS12_GNSSMODE.GPS;
        GNSS.AntennaDelay = 100;

        result = GNSSWrite(bFlash);
        System.Threading.Thread.Sleep(100);
        if (result && GNSSRead(bFlash))
        {
            result = GNSS.Mode == GPS12_GNSSMODE.GPS;
            result &= GNSS.AntennaDelay == 100;
        }

        return TestsFormatResult("GNSS", result, bFlash);
    }

    /// <summary>
    /// The alarm test has no pause and needs both the write and the read to return true.
    /// </summary>
    private string TestsDoAlarm(bool bFlash)
    {
        bool result = false;

        for (int i = 0; i < Alarm.Setup.Length; i++)
            Alarm.Setup[i] = GPS12_ALASETUP.NOURGENT;

        result = AlarmWrite(bFlash) && AlarmRead(bFlash);
        for (int i = 0; i < Alarm.Setup.Length; i++)
            result &= Alarm.Setup[i] == GPS12_ALASETUP.NOURGENT;

        return TestsFormatResult("Alarm", result, bFlash);
    }

    /// <summary>
    /// PowerWrite also writes the XDATA conditioning bit when a battery is present, but only the
    /// store fields are compared here.
    /// </summary>
    private string TestsDoPower(bool bFlash)
    {
        bool result = false;

        Power.Standby = GPS12_POWSTANBY.ASK;
        Power.Conditioning = GPS12_POWCONDNG.ASK;

        result = PowerWrite(bFlash);
        System.Threading.Thread.Sleep(100);
        if (result && PowerRead(bFlash))
        {
            result = Power.Standby == GPS12_POWSTANBY.ASK;
            result &= Power.Conditioning == GPS12_POWCONDNG.ASK;
        }

        return TestsFormatResult("Power", result, bFlash);
    }

    /// <summary>
    /// 180 minutes is positive, so it goes through the 1500-based branch of TimeZoneToDev and
    /// DevToTimeZone.
    /// </summary>
    private string TestsDoUser(bool bFlash)
    {
        bool result = false;

        User.TimeZone = 180;
        User.FrontOutputs = GPS12_FRONTOUT.MHZ2048;
        User.ExtRef = true;

        result = UserWrite(bFlash);
        System.Threading.Thread.Sleep(100);
        if (result && UserRead(bFlash))
        {
            result = User.TimeZone == 180;
            result &= User.FrontOutputs == GPS12_FRONTOUT.MHZ2048;
            result &= User.ExtRef == true;
        }

        return TestsFormatResult("User", result, bFlash);
    }

    /// <summary>
    /// Writes serial 1234567 and features 0xFFFF0000 to the system store and compares them after
    /// reading back.
    /// </summary>
    private string TestsDoSyst(bool bFlash)
    {
        bool result = false;

        Syst.m_SerialNum = 1234567;
        Syst.m_Features = 0xFFFF0000;

        result = SystWrite(bFlash);
        System.Threading.Thread.Sleep(100);
        if (result && SystRead(bFlash))
        {
            result = Syst.SerialNum == 1234567;
            result &= Syst.m_Features == 0xFFFF0000;
        }

        return TestsFormatResult("System", result, bFlash);
    }

    /// <summary>
    /// High byte first: 0x1234 becomes 12 34.
    /// </summary>
    private void UInt16ToArray(UInt16 value, byte[] buff, uint index)
    {
        buff[index + 1] = (byte)value;
        buff[index] = (byte)(value >> 8);
    }

    /// <summary>
    /// Inverse of UInt16ToArray: 12 34 gives 0x1234.
    /// </summary>
    private UInt16 ArrayToUInt16(byte[] buff, uint index)
    {
        UInt16 value;

        value = buff[index + 1];
        value |= (UInt16)(buff[index] << 8);

        return value;
    }

    /// <summary>
    /// High byte first: 0x01020304 becomes 01 02 03 04.
    /// </summary>
    private void UInt32ToArray(UInt32 value, byte[] buff, uint index)
    {
        buff[index + 3] = (byte)(value);
        buff[index + 2] = (byte)(value >> 8);
        buff[index + 1] = (byte)(value >> 16);
        buff[index] = (byte)(value >> 24);
    }

    /// <summary>
    /// Inverse of UInt32ToArray.
    /// </summary>
    private UInt32 ArrayToUInt32(byte[] buff, uint index)
    {
        UInt32 value;

        value = buff[index + 3];
        value |= (UInt32)(buff[index + 2] << 8);
        value |= (UInt32)(buff[index + 1] << 16);
        value |= (UInt32)(buff[index] << 24);

        return value;
    }

    /// <summary>
    /// Layout is day, month, then the year high byte first. A year below 2008 clears the whole date
    /// to zeros.
    /// </summary>
    private void ArrayToDate(byte[] buff, uint index, GPS12_DATE date)
    {
        date.d = buff[index];
        date.m = buff[index + 1];
        date.y = ArrayToUInt16(buff, index + 2);
        if (date.y < 2008)
            date.y = date.m = date.d = 0; // Most probably it is a incorrect date, which means it could be about 01.01.2000
    }

    /// <summary>
    /// Layout is second, minute, hour. The year at index + 5, inside the date that follows, decides
    /// whether Utils.ApplyShiftGMT shifts the time by the user time zone. A year of exactly 2008
    /// keeps its date but leaves the time unshifted.
    /// </summary>
    private void ArrayToTime(byte[] buff, uint index, GPS12_TIME time)
    {
        time.s = buff[index];
        time.m = buff[index + 1];
        time.h = buff[index + 2];

        UInt16 year = ArrayToUInt16(buff, index + 5);
        if (year > 2008) // Valid GNSS receiver year or registry time is valid date
            Utils.ApplyShiftGMT(m_User.TimeZone, time);
    }

    /// <summary>
    /// Seven bytes: the time at 0-2 and the date at 3-6.
    /// </summary>
    private void ArrayToDateTime(byte[] buff, uint index, GPS12_DATETIME dateTime)
    {
        ArrayToTime(buff, index, dateTime.time);
        ArrayToDate(buff, index + 3, dateTime.date);
    }

    /// <summary>
    /// Inverse of ArrayToDate, with day and month cast to bytes.
    /// </summary>
    private void DateToArray(GPS12_DATE date, byte[] buff, uint index)
    {
        buff[index] = (byte)date.d;
        buff[index + 1] = (byte)date.m;
        UInt16ToArray(date.y, buff, index + 2);
    }

    /// <summary>
    /// Writes only second, minute and hour, with no time zone shift applied.
    /// </summary>
    private void TimeToArray(GPS12_TIME time, byte[] buff, uint index)
    {
        buff[index] = (byte)time.s;
        buff[index + 1] = (byte)time.m;
        buff[index + 2] = (byte)time.h;
    }

    private void DateTimeToArray(GPS12_DATETIME dt, byte[] buff, uint index)
    {
        TimeToArray(dt.time, buff, index);
        DateToArray(dt.date, buff, index + 3);
    }

    /// <summary>
    /// The device value times TimeZoneStep gives minutes. Up to 720 this is a negative zone; above
    /// 720 it maps to 1500 - minutes + TimeZoneStep. Example with a step of 15: 4 gives 60, which
    /// becomes -60, and 89 gives 1335, which becomes 180.
    /// </summary>
    private int DevToTimeZone(byte devTimeZone)
    {
        int timeZone = m_User.TimeZoneStep * devTimeZone;
        return (timeZone <= 12 * 60) ? (-timeZone) : (1500 - timeZone + m_User.TimeZoneStep);
    }

    /// <summary>
    /// Inverse of DevToTimeZone: zero or negative zones store their magnitude, positive ones 1500 -
    /// zone + step, and the result is divided by the step. Example with a step of 15: -60 gives 4
    /// and +180 gives 89. Integer division drops any remainder.
    /// </summary>
    private byte TimeZoneToDev(int timeZone)
    {
        if (timeZone <= 0)
            timeZone = -timeZone;
        else
            timeZone = 1500 - timeZone + m_User.TimeZoneStep;

        return (byte)(timeZone / m_User.TimeZoneStep);
    }

    /// <summary>
    /// Reads size bytes from the start of an XDATA block and returns null on I/O failure, like
    /// ReadXData but with an int size.
    /// </summary>
    private byte[] UtilsReadXData(GPS12_XMEM memblock, int size)
    {
        byte[] buff;
        ushort address;

        buff = new byte[size];

        address = m_XMemory[(int)memblock];
        if (!Read(GPS12_PAGE.XDATA, address, (ushort)buff.Length, buff))
            return null;

        return buff;
    }

    /// <summary>
    /// XDATA stores are written directly. Flash stores are erased at address, written, and then a
    /// one-byte zero marker is written at FSADDR_VALIDF (0xFFFE); the first failing step returns
    /// false.
    /// </summary>
    private bool StoreWrite(GPS12_PAGE page, ushort address, byte[] data, ushort len)
    {
        if (page == GPS12_PAGE.XDATA)
        {
            return Write(page, address, len, data);
        }
        else
        {
            if (!Erase(page, address))
                return false;

            if (!Write(page, address, len, data))
                return false;

            // Set marker to read correct data
            byte[] mark;
            mark = new byte[1];

            return Write(page, FSADDR_VALIDF, (ushort)mark.Length, mark);
        }
    }

    /// <summary>
    /// Eight bytes from page 2 at FSADDR_STORAGE in flash mode, or from page 0 at XDATA block 3
    /// otherwise.
    /// </summary>
    private byte[] SStoreRead(bool bFlash)
    {
        byte[] info = new byte[8];

        GPS12_PAGE page = (GPS12_PAGE)(bFlash ? 2 : 0);
        ushort address = bFlash ? FSADDR_STORAGE : m_XMemory[3];

        if (!Read(page, address, (ushort)info.Length, info))
            return null;

        return info;
    }

    private bool SStoreWrite(bool bFlash, byte[] buff)
    {
        GPS12_PAGE page = (GPS12_PAGE)(bFlash ? 2 : 0);
        ushort address = bFlash ? FSADDR_STORAGE : m_XMemory[3];
        return StoreWrite(page, address, buff, (ushort)buff.Length);
    }

    /// <summary>
    /// The user store lives in BOOT at FSADDR_STORAGE in flash mode, or at XDATA block 2 otherwise.
    /// </summary>
    private GPS12_PAGE UStoreGetPage(bool bFlash)
    {
        return bFlash ? GPS12_PAGE.BOOT : GPS12_PAGE.XDATA;
    }

    private UInt16 UStoreGetAddress(bool bFlash)
    {
        return bFlash ? FSADDR_STORAGE : m_XMemory[2];
    }

    /// <summary>
    /// The full user store, USTORE_SIZE (786) bytes, for writers that patch it and save it whole.
    /// </summary>
    private byte[] UStoreRead(bool bFlash)
    {
        GPS12_PAGE page = UStoreGetPage(bFlash);
        UInt16 address = UStoreGetAddress(bFlash);
        byte[] buff = new byte[USTORE_SIZE];

        if (!Read(page, address, (ushort)buff.Length, buff))
            return null;

        return buff;
    }

    /// <summary>
    /// Reads only the 24 bytes after the alarm section (786 - 762), so the OSC, GNSS, user and
    /// power readers transfer 24 bytes instead of 786; offsets into this buffer are the store
    /// offsets minus 762.
    /// </summary>
    private byte[] UStoreReadBase(bool bFlash)
    {
        GPS12_PAGE page = UStoreGetPage(bFlash);

        UInt16 address = UStoreGetAddress(bFlash);
        address += USTORE_SIZE_ALA;

        byte[] buff = new byte[USTORE_SIZE - USTORE_SIZE_ALA];

        if (!Read(page, address, (ushort)buff.Length, buff))
            return null;

        return buff;
    }

    /// <summary>
    /// Writes the whole buffer from the start of the user store; callers pass a buffer from
    /// UStoreRead, so the alarm section goes back unchanged.
    /// </summary>
    private bool UStoreWrite(bool bFlash, byte[] buff)
    {
        GPS12_PAGE page = UStoreGetPage(bFlash);
        UInt16 address = UStoreGetAddress(bFlash);

        return StoreWrite(page, address, buff, (ushort)buff.Length);
    }

    /// <summary>
    /// In the base store the GNSS section starts at 0, with the antenna delay at 1-4 and the mode
    /// at 5. XDATA block 0 supplies locked-to at 1, state 2, uptime 3-6, date-time 8-14, latitude
    /// 15-20 and longitude 21-26, followed by the satellites. Latitude comes before longitude here,
    /// while ReadBaseInfo has them the other way round.
    /// </summary>
    private bool GNSSRead(bool bFlash, byte[] storeBase)
    {
        if (null == storeBase)
            return false;

        UInt16 index;

        index = (UInt16)(USTORE_OFFSET_GNS - USTORE_SIZE_ALA + 1);

        m_GNSS.AntennaDelay = (int)ArrayToUInt32(storeBase, index);
        
        m_GNSS.Mode = (GPS12_GNSSMODE)storeBase[index + 4];

        byte[] info = new byte[GNSS_XDATA_SIZE];

        UInt16 address = m_XMemory[0];
        if (!Read(GPS12_PAGE.XDATA, address, (ushort)info.Length, info))
            return false;

        m_GNSS.m_LockedTo = info[1];
        m_GNSS.m_State = (GPS12_GNSSSTATE)info[2];
        m_GNSS.m_UptimeSec = ArrayToUInt32(info, 3);

        ArrayToDateTime(info, 8, m_GNSS.m_DateTime);

        GNSSArrToCoord(info, 15, m_GNSS.m_Latitude, true);
        GNSSArrToCoord(info, 21, m_GNSS.m_Longitude, false);

        GNSSArrToSats(info);

        return true;
    }

    public override bool GNSSRead(bool bFlash)
    {
        return GNSSRead(bFlash, UStoreReadBase(bFlash));
    }

    /// <summary>
    /// Patches the antenna delay into 763-766 and the mode into 767. The 1 is written to the XDATA
    /// block first, and because of &amp;&amp; a failed write there skips the store write.
    /// </summary>
    public override bool GNSSWrite(bool bFlash)
    {
        byte[] store = UStoreRead(bFlash);
        if (null == store)
            return false;

        UInt32ToArray((uint)m_GNSS.AntennaDelay, store, USTORE_OFFSET_GNS + 1u);
        store[USTORE_OFFSET_GNS + 5] = (byte)m_GNSS.Mode;

        // Both for FLASH and for XDATA modes info about config should be saved to XDATA
        // so that it can be applied without board reboot
        UInt16 address = m_XMemory[0];
        byte[] buffer = new byte[1] { 1 };
        return Write(GPS12_PAGE.XDATA, address, 1, buffer) && UStoreWrite(bFlash, store);
    }

    #region utilities

    /// <summary>
    /// The 32-bit satellite mask sits at 27-30 and 8-byte records start at 31. For an UNKNOWN
    /// receiver model, satellites whose bit is clear, and any beyond index 31, get their signal
    /// forced to 0.
    /// </summary>
    private void GNSSArrToSats(byte[] buff)
    {
        m_GNSS.m_SvPrns = ArrayToUInt32(buff, 27);

        for (uint i = 0; i < m_GNSS.m_Satellites.Length; i++)
        {
            GNSSArrToSat(buff, 31 + i * 8, m_GNSS.m_Satellites[i]);
            if (GPS12_GNSSMODEL.UNKNOWN == m_GNSS.Model)
            {
                if (i > 31 || (0 == (m_GNSS.m_SvPrns & (1 << (Int32)i))))
                {
                    m_GNSS.m_Satellites[i].Signal = 0.0;
                }
            }
        }
    }

    /// <summary>
    /// Each value is an integer part plus a tenths byte: signal = byte 0 + byte 1 / 10, azimuth =
    /// bytes 2-3 + byte 6 / 10, elevation = bytes 4-5 + byte 7 / 10. Example: bytes 35 and 4 give a
    /// signal of 35.4.
    /// </summary>
    private void GNSSArrToSat(byte[] buff, uint index, GPS12_GNSSSATELLITE sat)
    {
        sat.Signal = buff[index + 1] * 0.1 + buff[index];
        sat.Azimuth = ArrayToUInt16(buff, index + 2) + buff[index + 6] * 0.1;
        sat.Elevation = ArrayToUInt16(buff, index + 4) + buff[index + 7] * 0.1;
    }

    /// <summary>
    /// Layout is degrees, then minutes with the hemisphere in bit 7, then a 4-byte float for
    /// seconds whose most significant byte is at index + 2; the bytes are reversed because
    /// BitConverter uses host byte order. Example: a minutes byte of 0x9E on a latitude gives S and
    /// 30 minutes.
    /// </summary>
    private void GNSSArrToCoord(byte[] buff, uint index, GPS12_COORDS coord, bool latitude)
    {
        coord.deg = buff[index];
        coord.min = buff[index + 1];
        // Original type is float and the buff[3] should be MSB and buff[0] should be LSB,
        // but the IEEE standard requires the order to be opposite
        coord.sec = BitConverter.ToSingle(new byte[4]{
            buff[index + 5],
            buff[index + 4],
            buff[index + 3],
            buff[index + 2]
        }, 0);
        // Get North, South, East or West from MSB bit of minutes
        if ((coord.min & 0x80) != 0)
            coord.type = latitude ? GPS12_COORDS.TYPE.S : GPS12_COORDS.TYPE.W;
        else
            coord.type = latitude ? GPS12_COORDS.TYPE.N : GPS12_COORDS.TYPE.E;
        // To fix minutes we need to set 0 as the MSB Bit from it
        coord.min &= 0x7F;
    }

    #endregion

    /// <summary>
    /// FSADDR_STORAGE is the flash offset of the user and system stores and equals the 0x8000 start
    /// used by the loader; FSADDR_VALIDF works out to 0xFFFE.
    /// </summary>
    private static readonly ushort FSADDR_STORAGE = 0x8000;
    private static readonly ushort FSADDR_VALIDF = (ushort)(FSADDR_STORAGE + 0x7FFE);

    /// <summary>
    /// The alarm section holds 50 log slots of 15 bytes (750), plus 10 setup bytes and the two
    /// chain indices, for 762 bytes.
    /// </summary>
    private static readonly ushort USTORE_SIZE_ALA_LOG = 15;
    private static readonly ushort USTORE_SIZE_ALA_LOGS = 750;
    private static readonly ushort USTORE_SIZE_ALA = 762;
    private static readonly ushort USTORE_SIZE_GNS = 6;
    private static readonly ushort USTORE_SIZE_LCD = 2;
    private static readonly ushort USTORE_SIZE_RUB = 5;
    private static readonly ushort USTORE_SIZE_GUI = 2;
    private static readonly ushort USTORE_SIZE_USO = 3;
    private static readonly ushort USTORE_SIZE_POW = 6;
    /// <summary>
    /// 762 + 6 + 2 + 5 + 2 + 3 + 6 = 786 bytes.
    /// </summary>
    private static readonly ushort USTORE_SIZE = (ushort)(USTORE_SIZE_ALA + USTORE_SIZE_GNS + USTORE_SIZE_LCD + USTORE_SIZE_RUB + USTORE_SIZE_GUI + USTORE_SIZE_USO + USTORE_SIZE_POW);

    private static readonly ushort USTORE_OFFSET_ALA = 0;
    /// <summary>
    /// Resulting offsets: GNS 762, LCD 768, OSC 770, GUI 775, USO 777, POW 780; OSC is followed by
    /// the RUB size of 5.
    /// </summary>
    private static readonly ushort USTORE_OFFSET_GNS = (ushort)(USTORE_OFFSET_ALA + USTORE_SIZE_ALA);
    private static readonly ushort USTORE_OFFSET_LCD = (ushort)(USTORE_OFFSET_GNS + USTORE_SIZE_GNS);
    private static readonly ushort USTORE_OFFSET_OSC = (ushort)(USTORE_OFFSET_LCD + USTORE_SIZE_LCD);
    private static readonly ushort USTORE_OFFSET_GUI = (ushort)(USTORE_OFFSET_OSC + USTORE_SIZE_RUB);
    private static readonly ushort USTORE_OFFSET_USO = (ushort)(USTORE_OFFSET_GUI + USTORE_SIZE_GUI);
    private static readonly ushort USTORE_OFFSET_POW = (ushort)(USTORE_OFFSET_USO + USTORE_SIZE_USO);

    /// <summary>
    /// Reports percent done (0-100) together with the caller's param object, passed through
    /// unchanged.
    /// </summary>
    private delegate void IOProgress(int progress, Object param);
}

}
