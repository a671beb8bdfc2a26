// Stand-in for the FTDI D2XX driver (ftd2xx) and the USB-DMX interface behind it: one virtual
// device that opens, takes line settings and breaks, and keeps the last DMX frame written to it
// (the bytes written between two breaks), for a test or a try to read through LastFrame.
using System;
using System.Runtime.InteropServices;

namespace BraleLio
{
    public class FtdiInterop
    {
        public struct FtDeviceListInfoNode
        {
            public uint LocId;
        }

        /// <summary>The virtual device's USB location id (listed as hex "2111").</summary>
        public const uint DeviceLocId = 0x2111;
        private const uint DeviceHandle = 1;

        private static readonly object sync = new object();
        private static bool isOpen = false;
        private static byte[] pending = new byte[0];
        private static byte[] lastFrame = new byte[0];

        public static byte[] LastFrame
        {
            get { lock (sync) return (byte[])lastFrame.Clone(); }
        }

        public static FT_STATUS CreateDeviceInfoList(out int count)
        {
            // Always reports one device, whatever is attached; the D2XX driver counts the devices
            // actually present.
            count = 1;
            return FT_STATUS.FT_OK;
        }

        public static FT_STATUS FT_GetDeviceInfoList(FtDeviceListInfoNode[] list, ref int count)
        {
            if (list == null || list.Length < 1)
                return FT_STATUS.FT_INVALID_PARAMETER;
            list[0].LocId = DeviceLocId;
            count = 1;
            return FT_STATUS.FT_OK;
        }

        public static FT_STATUS FT_Open(uint index, ref uint handle)
        {
            lock (sync)
            {
                if (index != 0)
                    return FT_STATUS.FT_DEVICE_NOT_FOUND;
                if (isOpen)
                    return FT_STATUS.FT_DEVICE_NOT_OPENED;
                isOpen = true;
                pending = new byte[0];
                handle = DeviceHandle;
                return FT_STATUS.FT_OK;
            }
        }

        public static FT_STATUS FT_Close(uint handle)
        {
            lock (sync)
            {
                FT_STATUS status = Check(handle);
                isOpen = false;
                return status;
            }
        }

        private static FT_STATUS Check(uint handle)
        {
            return (isOpen && handle == DeviceHandle) ? FT_STATUS.FT_OK : FT_STATUS.FT_INVALID_HANDLE;
        }

        private static FT_STATUS Setting(uint handle)
        {
            lock (sync) return Check(handle);
        }

        public static FT_STATUS FT_GetDriverVersion(uint handle, ref uint version)
        {
            // A fixed value, set even when the handle is not valid; the D2XX driver reports the
            // installed driver's version.
            version = 0x00020C10;
            return Setting(handle);
        }

        /// <summary>
        /// These only check the handle and ignore their other arguments; the D2XX driver resets,
        /// purges or changes the device's line settings.
        /// </summary>
        public static FT_STATUS FT_ResetDevice(uint handle) { return Setting(handle); }
        public static FT_STATUS FT_SetTimeouts(uint handle, uint readTimeout, uint writeTimeout) { return Setting(handle); }
        public static FT_STATUS FT_SetDivisor(uint handle, char divisor) { return Setting(handle); }
        public static FT_STATUS FT_SetDataCharacteristics(uint handle, byte wordLength, byte stopBits, byte parity) { return Setting(handle); }
        public static FT_STATUS FT_SetFlowControl(uint handle, char flowControl, byte xon, byte xoff) { return Setting(handle); }
        public static FT_STATUS FT_ClrRts(uint handle) { return Setting(handle); }
        public static FT_STATUS FT_Purge(uint handle, uint mask) { return Setting(handle); }
        public static FT_STATUS FT_SetBreakOff(uint handle) { return Setting(handle); }

        /// <summary>A break ends the frame being written; it becomes LastFrame.</summary>
        public static FT_STATUS FT_SetBreakOn(uint handle)
        {
            lock (sync)
            {
                FT_STATUS status = Check(handle);
                if (status == FT_STATUS.FT_OK && pending.Length > 0)
                {
                    lastFrame = pending;
                    pending = new byte[0];
                }
                return status;
            }
        }

        public static FT_STATUS FT_Write(uint handle, IntPtr buffer, uint length, ref uint written)
        {
            lock (sync)
            {
                written = 0;
                FT_STATUS status = Check(handle);
                if (status != FT_STATUS.FT_OK)
                    return status;
                // The bytes are only gathered here, not sent anywhere.
                byte[] next = new byte[pending.Length + length];
                pending.CopyTo(next, 0);
                Marshal.Copy(buffer, next, pending.Length, (int)length);
                pending = next;
                written = length;
                return FT_STATUS.FT_OK;
            }
        }
    }
}
