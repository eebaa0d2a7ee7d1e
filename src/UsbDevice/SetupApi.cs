using System;
using System.Runtime.InteropServices;

namespace Bradenix.UsbDevice
{
	/// <summary>
	/// Retrieves functions exported from the SetupApi.dll dynamic link library (DLL).
	/// </summary>
	public static class SetupApi
	{
		#region API functions

		/// <summary>
		/// Deletes a device information set (GUID) and frees all associated memory.
		/// </summary>
		/// <param name="deviceInfoSet">
		/// A handle to the device information set to delete.
		/// </param>
		[DllImport("setupapi.dll", SetLastError = true)]
		public static extern int SetupDiDestroyDeviceInfoList(IntPtr deviceInfoSet);

		/// <summary>
		/// Returns a handle to a device information set for a device setup class or device interface class.
		/// </summary>
		/// <param name="lpHidGuid">[in, optional] A pointer to the GUID for the device setup class or device interface class.</param>
		/// <param name="enumerator">[in, optional] A pointer to a NULL-terminated string that specifies a Plug & Play enumerator name</param>
		/// <param name="hwndParent">[in, optional] A handle of the top-level window to be used for a user interface that is associated with installing a device instance in the device information set.</param>
		/// <param name="flags">A variable of type DWORD that specifies control options that filter the device information elements that are added to the device information set.</param>
		/// <returns>
		/// If the operation succeeds, SetupDiGetClassDevs returns a handle to a device information set that contains all installed devices that matched the supplied parameters.
		/// </returns>
		[DllImport("setupapi.dll", SetLastError = true)]
		public static extern IntPtr SetupDiGetClassDevs(ref System.Guid lpHidGuid, IntPtr enumerator, IntPtr hwndParent, int flags);

		/// <summary>
		/// Retrieves the device instance ID that is associated with a device information element.
		/// </summary>
		/// <param name="deviceInfoSet">Devices information set.</param>
		/// <param name="deviceInfoData">A pointer to a structure that specifies the device information element in the device information set.</param>
		/// <param name="deviceInstanceId">[out] A buffer that receives the device instance ID.</param>
		/// <param name="deviceInstanceIdSize">The size of the DeviceInstanceId buffer.</param>
		/// <param name="requiredSize">[out] A pointer to a variable that receives the size required to store the device instance ID. This parameter is optional and can be NULL.</param>
		[DllImport("setupapi.dll", SetLastError = true)]
		internal static extern bool SetupDiGetDeviceInstanceId(IntPtr deviceInfoSet, ref SpDeviceInterfaceData deviceInfoData, IntPtr deviceInstanceId, int deviceInstanceIdSize, ref int requiredSize);

		/// <summary>
		/// Returns a context structure for a device information element of a device information set.
		/// </summary>
		/// <param name="deviceInfoSet">Device information set handle.</param>
		/// <param name="memberIndex">The index of the device information element to retrieve. Device index starts at 0 and is increased after each call to this function. If the incremented value does not exist, GetLastError returns ERROR_NO_MORE_ITEMS.</param>
		/// <param name="deviceInterfaceData"></param>
		[DllImport("setupapi.dll", SetLastError = true)]
		internal static extern bool SetupDiEnumDeviceInfo(IntPtr deviceInfoSet, int memberIndex, ref SpDeviceInterfaceData deviceInterfaceData);

		#endregion
	}
}
