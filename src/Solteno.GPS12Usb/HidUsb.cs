/*
 * Wraps the Windows HID library for the unit: it gets and sets feature reports on an open handle,
 * lists HID interface paths, and asks setup to re-check devices by VID and PID. Enumeration runs
 * through SetupApi helpers with callbacks that collect each item or act on it. Each device info
 * set is destroyed before the method returns.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

class HidUsb
{
	[DllImport("hid.dll", SetLastError = true)]
	public static extern void HidD_GetHidGuid(ref Guid HidGuid);

    [DllImport("hid.dll", SetLastError = true)]
    internal static extern Boolean HidD_GetFeature(
          SafeFileHandle HidDeviceObject, 
          Byte[] lpReportBuffer, 
          Int32 ReportBufferLength);

    [DllImport("hid.dll", SetLastError = true)]
    internal static extern Boolean HidD_SetFeature(
               SafeFileHandle HidDeviceObject, 
               Byte[] lpReportBuffer, 
               Int32 ReportBufferLength);

	[DllImport("hid.dll", SetLastError = true)]
	internal static extern Boolean HidD_FlushQueue(
			   SafeFileHandle HidDeviceObject
			   );

	[DllImport("hid.dll",SetLastError = true)]
	internal static extern Boolean HidD_FreePreparsedData(
		IntPtr PreparsedData
		);

	[DllImport("hid.dll",SetLastError = true)]
	internal static extern Boolean HidD_GetPreparsedData(
		SafeFileHandle HidDeviceObject,
		ref IntPtr PreparsedData
		);

	private static Boolean EnumHIDInterfacesCallback(IntPtr devInfoSet, String devPath, Object param)
	{
		// param carries the list passed in by GetDevsPaths, and each enumerated interface path is
		// appended to it.
		List<String> devsPaths = param as List<String>;
		devsPaths.Add(devPath);
		return true;
	}

	public static List<String> GetDevsPaths()
	{
		IntPtr devInfoSet = SetupApi.CreateDevicesInfoSet();
		List<String> devsPaths = new List<String>();

		Guid guidHid = Guid.Empty;
		// The HID interface class GUID limits enumeration to HID interfaces.
		HidD_GetHidGuid(ref guidHid);
		SetupApi.EnumInterfaces(devInfoSet, guidHid , new SetupApi.EnumInterfacesCallback(EnumHIDInterfacesCallback), devsPaths);
		SetupApi.SetupDiDestroyDeviceInfoList(devInfoSet);

		return devsPaths;
	}

    public static Boolean GetReport(SafeFileHandle handle, ref Byte[] rep, Int32 len)
    {
        // Exceptions from the native call become false; a false from HidD_GetFeature itself passes
        // through unchanged. As HID requires, rep[0] holds the report ID.
        try { return HidD_GetFeature(handle, rep, len); }
        catch (Exception) { return false; }
    }

    public static Boolean SetReport(SafeFileHandle handle, Byte[] rep, Int32 len)
    {
        // Same pattern as GetReport: exceptions turn into false.
        try { return HidD_SetFeature(handle, rep, len); }
        catch (Exception) { return false; }
    }

	private static bool EnumInvalidateDevices(IntPtr devInfoSet,String path, SetupApi.SP_DEVINFO_DATA dd, Object param)
	{
		String infoPath = param as String;
		// Matching is by substring, so every device instance whose path contains the VID/PID
		// string is invalidated.
		if (-1!=path.IndexOf(infoPath))
		{
			SetupApi.InvalidateDevice(devInfoSet,dd);
		}
		return true;
	}

	public static bool InvalidateDevices(String vid, String pid)
	{
		IntPtr devInfoSet = SetupApi.CreateDevicesInfoSet();
		// A vid of 1234 and a pid of 5678 give usb\vid_1234&pid_5678.
		String infoPath = "usb\\vid_" + vid + "&pid_" + pid;
		SetupApi.EnumDevices(devInfoSet,Guid.Empty,new SetupApi.EnumDevicesCallback(EnumInvalidateDevices),infoPath);
		SetupApi.SetupDiDestroyDeviceInfoList(devInfoSet);
		return true;
	}
}
