/*
 * Panic button device states; Error is -1 and None is 0.
 */
namespace Bradenix.UsbDevice
{
	public enum PanicButtonDeviceState
	{
		Error = -1,
		None = 0,
		LidDown = 21,
		ButtonDown = 22,
		LidUp = 23
	}
}
