using System;
using System.Runtime.InteropServices;
using NLog;
using static Bradenix.UsbDevice.Hid;
using static Bradenix.UsbDevice.SetupApi;

namespace Bradenix.UsbDevice
{
    public static class DeviceDiscovery
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Searches for specified USB device by scanning all HID devices in the system.
        /// If the device is found, returns the device path used to identify it; otherwise returns null.
        /// </summary>
        /// <param name="deviceSearchPattern">A string that should be part of deviceId</param>
        /// <returns>name of the device on Windows</returns>
        public static string FindDevicePath(string deviceSearchPattern )
        {
            IntPtr deviceInfoSet = IntPtr.Zero;
            SpDeviceInterfaceData spDeviceInterfaceData = new SpDeviceInterfaceData();

            try
            {
                // Get the system device identification number associated with the specified GUID.
                Guid hidGuid = new Guid(); // System-assigned device interface class GUID
                
                HidD_GetHidGuid(ref hidGuid);

                // Find devices of sent type then return sent devices, the present devices.
                deviceInfoSet = SetupDiGetClassDevs(ref hidGuid, IntPtr.Zero, IntPtr.Zero, DeviceConstants.DigcfDeviceinterface | DeviceConstants.DigcfPresent);

                spDeviceInterfaceData.cbSize = Marshal.SizeOf(spDeviceInterfaceData);

                // Device indexes start at 0. Enumeration ends when SetupDiEnumDeviceInfo returns
                // false for an index past the last device.
                int i = 0;
                while (SetupDiEnumDeviceInfo(deviceInfoSet, i, ref spDeviceInterfaceData))
                {
                    int sizeRequired = 0;
                    // The 259-character placeholder string only sets the size of the unmanaged
                    // buffer passed to the call.
                    string deviceInstanceId = new string('0', 259);
                    IntPtr pDeviceInstanceId = Marshal.StringToHGlobalAuto(deviceInstanceId);

                    if (!SetupDiGetDeviceInstanceId(deviceInfoSet, ref spDeviceInterfaceData, pDeviceInstanceId, deviceInstanceId.Length, ref sizeRequired))
                    {
                        Logger.Warn($"Failed to get device instance id. Device index: {i}");
                        Marshal.FreeHGlobal(pDeviceInstanceId);
                    }
                    else
                    {
                        deviceInstanceId = Marshal.PtrToStringAnsi(pDeviceInstanceId);
                        Marshal.FreeHGlobal(pDeviceInstanceId);
                        // Contains is a case-sensitive ordinal match, and the first matching
                        // device wins.
                        if (deviceInstanceId != null && deviceInstanceId.Contains(deviceSearchPattern))
                        {
                            // Build a file path that can be used to open the device for communications.
                            return "\\\\?\\" + deviceInstanceId.Replace('\\', '#') + "#" + "{" +
                                hidGuid + "}";

                        }
                    }

                    i++;
                }
            }
            catch (Exception ex)
            {
                Logger.Warn($"Error while getting device path. Reason: {ex.Message}");
                Logger.Debug(ex, "Device path discovery exception.");
                return null;
            }
            finally
            {
                // Runs on every exit, including the early return from inside the loop, so the
                // device info list is always released.
                if (deviceInfoSet != IntPtr.Zero)
                {
                    SetupDiDestroyDeviceInfoList(deviceInfoSet);
                }
            }

            return null;

        }
    }
}
