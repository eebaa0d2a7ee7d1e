using System;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace Bradenix.UsbDevice
{
	/// <summary>
	/// Retrieves functions exported from the Kernel32.dll dynamic link library (DLL).
	/// </summary>
	public static class Kernel32
	{
		#region API functions

		/// <summary>
		/// Opens a device for reading and writing. An invalid handle is returned on failure.
		/// </summary>
		/// <param name="fileName">The device path.</param>
		/// <param name="desiredAccess">The requested access, e.g. GENERIC_READ | GENERIC_WRITE.</param>
		/// <param name="shareMode">The requested sharing mode, e.g. FILE_SHARE_READ | FILE_SHARE_WRITE.</param>
		/// <param name="securityAttributes">[in, optional] A pointer to a SECURITY_ATTRIBUTES structure.</param>
		/// <param name="creationDisposition">The action to take, e.g. OPEN_EXISTING.</param>
		/// <param name="flagsAndAttributes">The file attributes and flags.</param>
		/// <param name="templateFile">[in, optional] A handle to a template file.</param>
		[DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
		public static extern SafeFileHandle CreateFile(string fileName, uint desiredAccess, int shareMode, IntPtr securityAttributes, int creationDisposition, int flagsAndAttributes, IntPtr templateFile);

		/// <summary>
		/// Writes data to the device synchronously.
		/// </summary>
		/// <param name="file">A handle to the device.</param>
		/// <param name="buffer">The data to write.</param>
		/// <param name="numberOfBytesToWrite">The number of bytes to write.</param>
		/// <param name="numberOfBytesWritten">[out] The number of bytes written.</param>
		/// <param name="overlapped">Must be IntPtr.Zero for a handle opened without FILE_FLAG_OVERLAPPED.</param>
		[DllImport("kernel32.dll", SetLastError = true)]
		public static extern bool WriteFile(SafeFileHandle file, byte[] buffer, int numberOfBytesToWrite, out int numberOfBytesWritten, IntPtr overlapped);

		/// <summary>
		/// Reads data from the device synchronously.
		/// </summary>
		/// <param name="file">A handle to the device.</param>
		/// <param name="buffer">[out] The buffer that receives the data.</param>
		/// <param name="numberOfBytesToRead">The maximum number of bytes to read.</param>
		/// <param name="numberOfBytesRead">[out] The number of bytes read.</param>
		/// <param name="overlapped">Must be IntPtr.Zero for a handle opened without FILE_FLAG_OVERLAPPED.</param>
		[DllImport("kernel32.dll", SetLastError = true)]
		public static extern bool ReadFile(SafeFileHandle file, byte[] buffer, int numberOfBytesToRead, out int numberOfBytesRead, IntPtr overlapped);

		#endregion
	}
}
