/*
 * Sends DMX frames through an FTDI USB interface, either a plain device or a DMXUSBPro, and lists
 * the FTDI devices attached. The constructor opens and configures the port. Callers then set
 * channel values in a shared 513-byte buffer under a lock, and RunOnePass copies that buffer and
 * writes it as one frame after a break. A storage buffer lets the live values be blanked and
 * restored, and DMXPort wraps one entry of the device list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using log4net;
using System.Runtime.InteropServices;
using System.Globalization;

namespace BraleLio
{
    class OpenDMX
    {
        private uint PortID;
        private const int MAX_CHANNEL = 512;
        /// <summary>
        /// The index is the channel number passed to setDmxValue, so valid channels are 0..512, and
        /// every frame writes all 513 bytes.
        /// </summary>
        private byte[] buffer = new byte[513];
        private byte[] storageBuffer = new byte[513];
        /// <summary>
        /// Guards buffer and storageBuffer across the value setter, the copies and the frame
        /// writer.
        /// </summary>
        private object bufferLock = new Object();

        private const byte BITS_8 = 8;
        private const byte STOP_BITS_2 = 2;
        private const byte PARITY_NONE = 0;

        private const ushort FLOW_NONE = 0;

        private const byte PURGE_RX = 1;
        private const byte PURGE_TX = 2;

        private log4net.ILog Log;
        private uint handle = 0;
        /// <summary>
        /// Starts as not opened and is overwritten by most driver calls, so it reflects only the
        /// latest one, and GetStatus returns it.
        /// </summary>
        private FT_STATUS status = FT_STATUS.FT_DEVICE_NOT_OPENED;
        private int bytesWritten = 0;
        private bool alreadyRunning = false;
        private FCTypes comType;

        public OpenDMX(uint port, log4net.ILog log, FCTypes ctrlType)
        {
            this.PortID = port;
            this.Log = log;
            this.comType = ctrlType;

            try
            {
                status = FtdiInterop.FT_Open(port, ref handle);
                // On a failed open the constructor stops before configuring the port, leaving the
                // failing status in place.
                if (status != FT_STATUS.FT_OK)
                {
                    Log.ErrorFormat("OpenDMX failed to Open port {0}, status={1}, type={2}", port, status, this.comType);
                    return;
                }

                // Get further details if DMXUSBPro
                if (this.comType == FCTypes.DMXUSBPro)
                {
                    uint lpdwDriverVersion = 0;
                    status = FtdiInterop.FT_GetDriverVersion(handle, ref lpdwDriverVersion);
                    // The driver version bytes come from bits 16-23, 8-15 and 0-7; for example,
                    // 0x00021208 logs 2 18 8.
                    byte maj = (byte)(lpdwDriverVersion >> 16);
                    byte min = (byte)(lpdwDriverVersion >> 8);
                    byte rev = (byte)(lpdwDriverVersion >> 0);
                    Log.InfoFormat("DMXUSBPro Device Version {0} {1} {2}", maj,min,rev);
                }

                InitOpenDMX();
            }
            catch (Exception ex)
            {
                Log.ErrorFormat("OpenDMX failed to Open port {0}, status={1}, type={2}", port, status, this.comType);
                Log.Error("OpenDMX Exception", ex);
            }
        }

        /// <summary>
        /// Resets the device, sets timeouts, divisor, 8 data bits with 2 stop bits and no parity,
        /// and turns off flow control. It then clears RTS and purges both buffers. Afterwards
        /// status holds only the final purge's result, and an exception marks the device not
        /// opened.
        /// </summary>
        private void InitOpenDMX()
        {
            try
            {
                Log.InfoFormat("OpenDMX InitOpenDMX Port={0} Begin...", this.PortID);
                /* Reset controller */
                status = FtdiInterop.FT_ResetDevice(handle);

                status = FtdiInterop.FT_SetTimeouts(handle, 120, 100);

                status = FtdiInterop.FT_SetDivisor(handle, (char)12);

                //// 8 data bits + 2 stop bits + no parity
                status = FtdiInterop.FT_SetDataCharacteristics(handle, BITS_8, STOP_BITS_2, PARITY_NONE);

                /* disable flow control (DMX512 is simplex) */
                status = FtdiInterop.FT_SetFlowControl(handle, (char)FLOW_NONE, 0, 0);

                /* finally ready to write and read */
                status = FtdiInterop.FT_ClrRts(handle);

                /* purge tx buffer */
                status = FtdiInterop.FT_Purge(handle, PURGE_TX);

                status = FtdiInterop.FT_Purge(handle, PURGE_RX);

                this.Log.Info("OpenDMX InitOpenDMX Complete");
            }
            catch (Exception ex)
            {
                Log.Error("OpenDMX InitOpenDMX() threw exception!", ex);
                status = FT_STATUS.FT_DEVICE_NOT_OPENED;
            }
        }
        /// <summary>
        /// Returns an empty array when no device is found; otherwise each DMXPort gets its position
        /// in the driver's list as its port number.
        /// </summary>
        public static DMXPort[] GetPorts()
        {
            Int32 ftdiDeviceCount = 0;
            FtdiInterop.CreateDeviceInfoList(out ftdiDeviceCount);
            if (ftdiDeviceCount == 0)
            {
                return new DMXPort[0];
            }

            // Allocate storage for device info list
            FtdiInterop.FtDeviceListInfoNode[] ftdiDeviceList = new FtdiInterop.FtDeviceListInfoNode[ftdiDeviceCount];

            // Populate our device list
            FtdiInterop.FT_GetDeviceInfoList(ftdiDeviceList, ref ftdiDeviceCount);

            var devices =
                ftdiDeviceList.Select((device, index) => new DMXPort(index, device));

            return devices.ToArray();
        }

        public FT_STATUS GetStatus()
        {
            return this.status;
        }

        public FT_STATUS RunOnePass()
        {
            return RunDMX();
        }
        /// <summary>
        /// Closes the handle and stores the close result as status.
        /// </summary>
        public void stop()
        {
            this.status = FtdiInterop.FT_Close(handle);
        }

        /// <summary>
        /// The channel indexes the buffer directly, so a value outside 0..512 throws
        /// IndexOutOfRangeException.
        /// </summary>
        public void setDmxValue(int channel, byte value)
        {
            if (buffer != null)
                lock (bufferLock)
                    buffer[channel] = value;
        }

        private void Populate(byte[] arr, byte value)
        {
            for (int i = 0; i < arr.Length; i++)
            {
                arr[i] = value;
            }
        }
        public byte[] GetBufferCopy()
        {
            byte[] ret_buf = new byte[513];

            lock (bufferLock)
                buffer.CopyTo(ret_buf, 0);

            return ret_buf;
        }
        /// <summary>
        /// Passing true saves the live values and zeroes them, and passing false copies the saved
        /// values back. Calling with true twice saves the zeros, so the first values are lost. For
        /// example, channel 1 at 200 becomes 0 live and 200 stored, and false brings back 200.
        /// </summary>
        public void toggleStorageBuffer(bool on)
        {
            lock (bufferLock)
            {
                if (on)
                {
                    buffer.CopyTo(storageBuffer, 0);
                    Populate(buffer, 0);
                }
                else
                    storageBuffer.CopyTo(buffer, 0);
            }
        }

        /// <summary>
        /// If a pass is already running, returns FT_OK without sending.
        /// </summary>
        private FT_STATUS RunDMX()
        {
            if (alreadyRunning)
            {
                return FT_STATUS.FT_OK;
            }

            alreadyRunning = true;

            byte[] localBuffer = new byte[513];
            try
            {
                // The frame is sent from a copy, so the lock is held only for the copy and setters
                // are not blocked during the USB write.
                lock (bufferLock)
                    buffer.CopyTo(localBuffer, 0);


                /* set break-on */
                status = FtdiInterop.FT_SetBreakOn(handle);

                /* set break-off idle */
                status = FtdiInterop.FT_SetBreakOff(handle);

                // A break on and then off comes before the data write. A zero byte count sets
                // status to FT_FAILED_TO_WRITE_DEVICE; otherwise status is that of the last driver
                // call.
                bytesWritten = write(handle, localBuffer, localBuffer.Length);

                if (bytesWritten == 0)
                {
                    status = FT_STATUS.FT_FAILED_TO_WRITE_DEVICE;
                }
            }
            catch (Exception ex)
            {
                Log.Error("OpenDMX RunDMX() threw exception!", ex);
                status = FT_STATUS.FT_IO_ERROR;
            }
            finally
            {
                // Cleared in finally so that a failed pass does not block later ones.
                alreadyRunning = false;
            }

            return status;
        }
        /// <summary>
        /// Copies the data into unmanaged memory for FT_Write and frees it in finally, and a
        /// DMXUSBPro gets a fixed four-byte header before the data and one byte after it. The
        /// returned count is whatever the last FT_Write stored, so with a DMXUSBPro it is the
        /// trailing byte's count. Any exception is logged and yields 0, which RunDMX treats as a
        /// failed write.
        /// </summary>
        private Int32 write(UInt32 handle, byte[] data, int length)
        {
            IntPtr ptr = IntPtr.Zero;
            try
            {
                ptr = Marshal.AllocHGlobal(length);
                Marshal.Copy(data, 0, ptr, length);

                UInt32 wbytes = 0;

                //Pre message headers
                if (comType == FCTypes.DMXUSBPro)
                {
                    IntPtr headerPtr = Marshal.AllocHGlobal(4);
                    Marshal.Copy(new byte[] { 0x7e, 0x06, 0x01, 0x02 }, 0, headerPtr, 4);
                    status = FtdiInterop.FT_Write(handle, headerPtr, 4, ref wbytes);
                    Marshal.FreeHGlobal(headerPtr);
                }

                status = FtdiInterop.FT_Write(handle, ptr, (uint)length, ref wbytes);

                //Post message headers
                if (comType == FCTypes.DMXUSBPro)
                {
                    IntPtr endPtr = Marshal.AllocHGlobal(1);
                    Marshal.Copy(new byte[] { 0xe7 }, 0, endPtr, 1);
                    status = FtdiInterop.FT_Write(handle, endPtr, 1, ref wbytes);
                    Marshal.FreeHGlobal(endPtr);
                }

                return (Int32)wbytes;
            }
            catch (Exception ex)
            {
                Log.Error("OpenDMX write() threw exception!", ex);
                return 0;
            }
            finally
            {
                if (ptr != IntPtr.Zero)
                    Marshal.FreeHGlobal(ptr);
            }
        }
    }

    public class DMXPort
    {
        private readonly int _portNo;
        private readonly FtdiInterop.FtDeviceListInfoNode _portInfo;

        /// <summary>
        /// Returns the driver location ID as uppercase hex with no prefix; for example, 4644
        /// becomes "1224".
        /// </summary>
        public string PhysicalPortId
        {
            get
            {
                uint locId = this._portInfo.LocId;
                return locId.ToString("X", CultureInfo.InvariantCulture);
            }
        }

        public DMXPort(int portNo, FtdiInterop.FtDeviceListInfoNode portInfo)
        {
            _portNo = portNo;
            _portInfo = portInfo;
        }
    }
}
