using System;
using System.Runtime.InteropServices;
using System.Text;

class SetupApi
{
	[StructLayout(LayoutKind.Sequential)]
	public struct SP_DEVINFO_DATA
	{
		public UInt32 cbSize;
		public Guid ClassGuid;
		public UInt32 DevInst;
		public IntPtr Reserved;
	}

	[StructLayout(LayoutKind.Sequential)]
	private struct SP_DEVICE_INTERFACE_DATA
	{
		public UInt32 cbSize;
		public Guid InterfaceClassGuid;
		public UInt32 Flags;
		public IntPtr Reserved;
	}

	public delegate Boolean EnumInterfacesCallback(IntPtr devInfoSet, String devPath, Object param);
	public delegate Boolean EnumDevicesCallback(IntPtr devInfoSet, String devId, SP_DEVINFO_DATA dd, Object param);

	private const UInt32 DIGCF_PRESENT = 0x02;
	private const UInt32 DIGCF_ALLCLASSES = 0x04;
	private const UInt32 DIGCF_DEVICEINTERFACE = 0x10;
	private static readonly IntPtr INVALID_HANDLE_VALUE = new IntPtr(-1);

	[DllImport("setupapi.dll", SetLastError = true)]
	private static extern IntPtr SetupDiCreateDeviceInfoList(IntPtr ClassGuid, IntPtr hwndParent);

	[DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
	private static extern IntPtr SetupDiGetClassDevsEx(ref Guid ClassGuid, String Enumerator, IntPtr hwndParent,
		UInt32 Flags, IntPtr DeviceInfoSet, String MachineName, IntPtr Reserved);

	[DllImport("setupapi.dll", SetLastError = true)]
	private static extern Boolean SetupDiEnumDeviceInterfaces(IntPtr DeviceInfoSet, IntPtr DeviceInfoData,
		ref Guid InterfaceClassGuid, UInt32 MemberIndex, ref SP_DEVICE_INTERFACE_DATA DeviceInterfaceData);

	[DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
	private static extern Boolean SetupDiGetDeviceInterfaceDetail(IntPtr DeviceInfoSet, ref SP_DEVICE_INTERFACE_DATA DeviceInterfaceData,
		IntPtr DeviceInterfaceDetailData, UInt32 DeviceInterfaceDetailDataSize, out UInt32 RequiredSize, IntPtr DeviceInfoData);

	[DllImport("setupapi.dll", SetLastError = true)]
	private static extern Boolean SetupDiEnumDeviceInfo(IntPtr DeviceInfoSet, UInt32 MemberIndex, ref SP_DEVINFO_DATA DeviceInfoData);

	[DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
	private static extern Boolean SetupDiGetDeviceInstanceId(IntPtr DeviceInfoSet, ref SP_DEVINFO_DATA DeviceInfoData,
		StringBuilder DeviceInstanceId, UInt32 DeviceInstanceIdSize, out UInt32 RequiredSize);

	[DllImport("setupapi.dll")]
	private static extern UInt32 CM_Reenumerate_DevNode(UInt32 dnDevInst, UInt32 ulFlags);

	[DllImport("setupapi.dll", SetLastError = true)]
	public static extern Boolean SetupDiDestroyDeviceInfoList(IntPtr DeviceInfoSet);

	/// <summary>Creates an empty device information set</summary>
	public static IntPtr CreateDevicesInfoSet()
	{
		return SetupDiCreateDeviceInfoList(IntPtr.Zero, IntPtr.Zero);
	}

	/// <summary>Adds the present interfaces of the class to the set and hands each device path to the callback</summary>
	public static void EnumInterfaces(IntPtr devInfoSet, Guid guid, EnumInterfacesCallback callback, Object param)
	{
		if (INVALID_HANDLE_VALUE == SetupDiGetClassDevsEx(ref guid, null, IntPtr.Zero, DIGCF_PRESENT | DIGCF_DEVICEINTERFACE, devInfoSet, null, IntPtr.Zero))
			return;

		SP_DEVICE_INTERFACE_DATA ifData = new SP_DEVICE_INTERFACE_DATA();
		ifData.cbSize = (UInt32)Marshal.SizeOf(ifData);

		for (UInt32 i = 0; SetupDiEnumDeviceInterfaces(devInfoSet, IntPtr.Zero, ref guid, i, ref ifData); i++)
		{
			UInt32 size;
			SetupDiGetDeviceInterfaceDetail(devInfoSet, ref ifData, IntPtr.Zero, 0, out size, IntPtr.Zero);
			if (0 == size)
				continue;

			IntPtr detail = Marshal.AllocHGlobal((int)size);
			try
			{
				// SP_DEVICE_INTERFACE_DETAIL_DATA_W: cbSize, then the path
				Marshal.WriteInt32(detail, IntPtr.Size == 8 ? 8 : 6);
				if (SetupDiGetDeviceInterfaceDetail(devInfoSet, ref ifData, detail, size, out size, IntPtr.Zero) &&
					!callback(devInfoSet, Marshal.PtrToStringUni(new IntPtr(detail.ToInt64() + 4)), param))
					return;
			}
			finally { Marshal.FreeHGlobal(detail); }
		}
	}

	/// <summary>Adds the present devices of the class (all classes for Guid.Empty) to the set and hands each instance id, in lower case, to the callback</summary>
	public static void EnumDevices(IntPtr devInfoSet, Guid guid, EnumDevicesCallback callback, Object param)
	{
		UInt32 flags = DIGCF_PRESENT | (Guid.Empty == guid ? DIGCF_ALLCLASSES : 0);
		if (INVALID_HANDLE_VALUE == SetupDiGetClassDevsEx(ref guid, null, IntPtr.Zero, flags, devInfoSet, null, IntPtr.Zero))
			return;

		SP_DEVINFO_DATA dd = new SP_DEVINFO_DATA();
		dd.cbSize = (UInt32)Marshal.SizeOf(dd);
		StringBuilder id = new StringBuilder(1024);

		for (UInt32 i = 0; SetupDiEnumDeviceInfo(devInfoSet, i, ref dd); i++)
		{
			UInt32 size;
			if (SetupDiGetDeviceInstanceId(devInfoSet, ref dd, id, (UInt32)id.Capacity, out size) &&
				!callback(devInfoSet, id.ToString().ToLower(), dd, param))
				return;
		}
	}

	/// <summary>Makes the system enumerate the device again</summary>
	public static Boolean InvalidateDevice(IntPtr devInfoSet, SP_DEVINFO_DATA dd)
	{
		return 0 == CM_Reenumerate_DevNode(dd.DevInst, 0);
	}
}
