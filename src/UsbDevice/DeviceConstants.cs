/*
 * Win32 values for the SetupApi and file-handle calls: DIGCF enumeration flags, access and share
 * rights, open disposition, overlapped I/O, and wait results.
 */
namespace Bradenix.UsbDevice
{
	public static class DeviceConstants
	{
		public const int DigcfPresent = 0x00000002;
		public const int DigcfDeviceinterface = 0x00000010;
		public const uint GenericRead = 0x80000000;
		public const uint GenericWrite = 0x40000000;
		public const int FileShareRead = 0x00000001;
		public const int FileShareWrite = 0x00000002;
		public const int OpenExisting = 3;
		public const int FileFlagOverlapped = 0x40000000;
		public const int WaitTimeout = 0x00000102;
		public const short WaitObject0 = 0x00;
	}
}
