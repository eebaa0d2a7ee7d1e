using System;
using System.Runtime.InteropServices;

namespace Bradenix.UsbDevice
{
	/// <summary>
	/// Identifies an instance of a device interface.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct SpDeviceInterfaceData
	{
		/// <summary>
		/// The size, in bytes, of the SP_DEVICE_INTERFACE_DATA structure.
		/// </summary>
		public int cbSize;

		/// <summary>
		/// The GUID for the class to which the device interface belongs.
		/// </summary>
		public Guid InterfaceClassGuid;

		/// <summary>
		/// SPINT_ACTIVE  =  The device is present in the system. This flag is always set.
		/// SPINT_DEFAULT  =  The device interface is the default interface for the device class.
		/// SPINT_REMOVED  =  The device interface is not present in the system.
		/// </summary>
		public int Flags;

		/// <summary>
		/// Reserved for the system, a ULONG_PTR. The field stays so the sequential layout matches the
		/// native structure in a 32-bit and a 64-bit process; set cbSize to the marshaled size before
		/// any SetupApi call.
		/// </summary>
		public IntPtr Reserved;
	}
}
