using System;
using System.Runtime.InteropServices;

namespace Bradenix.UsbDevice
{
	/// <summary>
	/// Retrieves functions exported from the Hid.dll dynamic link library (DLL).
	/// </summary>
	public static class Hid
	{
		#region Hid API functions

		/// <summary>
		/// Returns a GUID class for the HID drivers.
		/// This function implementation is OS-independent.
		/// </summary>
		/// <param name="hidGuid">
		/// A pointer to a caller-allocated GUID buffer that the routine uses to return the device interface GUID for HID.
		/// </param>
		[DllImport("hid.dll", SetLastError = true)]
		public static extern void HidD_GetHidGuid(ref System.Guid hidGuid);

		#endregion
	}
}
