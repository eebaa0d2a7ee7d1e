using System.Runtime.InteropServices;

namespace Bradenix.UsbDevice
{
	/// <summary>
	/// Contains vendor information about a device
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct HiddAttributes
	{
		/// <summary>
		/// Set Size to the structure's byte size before a native call fills it.
		/// </summary>
		public int Size;
		public ushort VendorID;
		public ushort ProductID;
		public ushort VersionNumber;
	}
}
