using System;
using System.IO.Ports;
using System.Threading;

namespace BraleLio
{
    /// <summary>
    /// Message ids of the packets a FireTEK master sends back.
    /// </summary>
    public enum FTEKRxMsg
    {
        Status = 0x20,
        Nack = 0x21,
        MatrixShortA = 0x22,
        MatrixShortB = 0x23,
        InterrogationMode = 0x24
    }

    /// <summary>
    /// One device's status reply, or how reading it failed (Timeout, ReadExcept, ErrorA/ErrorB).
    /// </summary>
    public class FTEKDeviceStatus
    {
        public byte ControllerAddr;
        public bool JoinEnabled;
        public bool IsProgrammed;
        public bool IsArmed;
        public bool IsSlave;
        public bool IsConnectorTerminated;
        public bool IsCANBuss;
        public byte SelfTest;
        public byte InternBattLevel;
        public byte ExternBattLevel;
        public byte Temp;
        public byte WirelessStr;
        public int SystemState;

        public bool Timeout;
        public Exception ReadExcept;
        public byte ErrorA;
        public byte ErrorB;

        /// <summary>
        /// reply holds the 4 header bytes and the 6 status bytes: address, flags, self test,
        /// battery levels (internal high nibble, external low nibble), temperature, wireless strength.
        /// </summary>
        public void DecodeStatusReply(byte[] reply)
        {
            ControllerAddr = reply[4];
            JoinEnabled = (reply[5] & 0x01) != 0;
            IsProgrammed = (reply[5] & 0x02) != 0;
            IsArmed = (reply[5] & 0x04) != 0;
            IsSlave = (reply[5] & 0x08) != 0;
            IsConnectorTerminated = (reply[5] & 0x10) != 0;
            IsCANBuss = (reply[5] & 0x20) != 0;
            SelfTest = reply[6];
            InternBattLevel = (byte)(reply[7] >> 4);
            ExternBattLevel = (byte)(reply[7] & 0x0F);
            Temp = reply[8];
            WirelessStr = reply[9];
        }
    }

    /// <summary>
    /// Serial link to a FireTEK master. Every message is SOH, message id, byte count, the fields
    /// and a checksum (low byte of the sum of all bytes before it). Every reply starts with a
    /// 4-byte header: confirm byte, SOH, byte count, message id.
    /// </summary>
    public class FTEKComms
    {
        public string cpPortName;
        public int cpBaudRate = 38400;
        public short cpDataBits = 8;
        public StopBits cpStopBits = StopBits.One;
        public Handshake cpHandshake;
        public Parity cpParity;
        public int cpReadTimeout = 3000;

        public readonly byte ConfirmFailed = 0x15;

        private const byte SOH = 0x01;

        private enum TxMsg : byte
        {
            Initialize = 0x01,
            Interrogation,
            Join,
            PowerEnable,
            ManualActivation,
            Programming,
            FinishProgramming,
            Start,
            Stop,
            Pause,
            Synchronize,
            LockPosition,
            LockPresets
        }

        private SerialPort _ComPort = new SerialPort();
        private bool _foundValidCommPort;

        public SerialPort ComPort
        {
            get { return _ComPort; }
        }

        public bool hasValidComPort
        {
            get { return _foundValidCommPort; }
        }

        public bool Open()
        {
            if (_ComPort.IsOpen)
                return false;

            _ComPort.PortName = cpPortName;
            _ComPort.BaudRate = cpBaudRate;
            _ComPort.DataBits = cpDataBits;
            _ComPort.StopBits = cpStopBits;
            _ComPort.Handshake = cpHandshake;
            _ComPort.Parity = cpParity;
            _ComPort.ReadTimeout = cpReadTimeout;
            _ComPort.WriteTimeout = 1000;
            try
            {
                _ComPort.Open();
            }
            catch (ThreadAbortException)
            {
                throw;
            }
            catch (Exception)
            {
                _foundValidCommPort = false;
                return false;
            }
            _foundValidCommPort = true;
            return true;
        }

        public void Close()
        {
            if (_ComPort.IsOpen)
                _ComPort.Close();
            _foundValidCommPort = false;
        }

        public void Send(byte[] data)
        {
            _ComPort.Write(data, 0, data.Length);
        }

        /// <summary>
        /// Reads count bytes into buffer at offset; SerialPort.Read may return fewer at a time.
        /// </summary>
        public void ReadFully(byte[] buffer, int offset, int count)
        {
            while (count > 0)
            {
                int n = _ComPort.Read(buffer, offset, count);
                offset += n;
                count -= n;
            }
        }

        public void ReadFTEKHeader(byte[] buffer)
        {
            ReadFully(buffer, 0, 4);
        }

        /// <summary>
        /// Reads one reply: a Status packet is decoded; a Nack gives its two error bytes.
        /// </summary>
        public FTEKDeviceStatus ReceiveStatusMsg()
        {
            FTEKDeviceStatus device = new FTEKDeviceStatus();
            byte[] reply = new byte[10];
            try
            {
                ReadFTEKHeader(reply);
                if (reply[3] == (byte)FTEKRxMsg.Status)
                {
                    ReadFully(reply, 4, 6);
                    device.DecodeStatusReply(reply);
                }
                else
                {
                    ReadFully(reply, 4, 3);
                    device.ErrorA = reply[4];
                    device.ErrorB = reply[5];
                }
            }
            catch (TimeoutException)
            {
                device.Timeout = true;
            }
            catch (Exception ex)
            {
                device.ReadExcept = ex;
            }
            return device;
        }

        private static byte[] Frame(TxMsg id, params byte[] fields)
        {
            byte[] data = new byte[fields.Length + 4];
            data[0] = SOH;
            data[1] = (byte)id;
            data[2] = (byte)fields.Length;
            fields.CopyTo(data, 3);
            int sum = 0;
            for (int i = 0; i < data.Length - 1; i++)
                sum += data[i];
            data[data.Length - 1] = (byte)sum;
            return data;
        }

        /// <summary>
        /// Start, stop, pause and synchronize: all controllers (0), the system state, the show
        /// time in ms (4 bytes, high first) and the light gates (none).
        /// </summary>
        private static byte[] SystemMsg(TxMsg id, FTEKSystemStates state, long ms)
        {
            return Frame(id, 0x00, (byte)state, (byte)(ms >> 24), (byte)(ms >> 16), (byte)(ms >> 8), (byte)ms, 0x00);
        }

        public byte[] CreateInitializeMsg()
        {
            return Frame(TxMsg.Initialize);
        }

        public byte[] CreateInterrogationMsg(int systemState)
        {
            return Frame(TxMsg.Interrogation, (byte)systemState);
        }

        public byte[] CreateJoinMsg(bool enable)
        {
            return Frame(TxMsg.Join, (byte)(enable ? 1 : 0));
        }

        public byte[] CreatePowerEnableMsg(bool enable)
        {
            return Frame(TxMsg.PowerEnable, (byte)(enable ? 1 : 0));
        }

        public byte[] CreateManualActivationMsg(byte controller, byte rail, byte pin)
        {
            return Frame(TxMsg.ManualActivation, controller, rail, pin);
        }

        /// <summary>
        /// Controller, rail, pin, match (0x80 and the input number when the line waits for an
        /// input), time in ms (4 bytes, high first), light gates.
        /// </summary>
        public byte[] CreateProgrammingMsg(byte controller, byte rail, byte pin, bool match, long ms, byte matchInput, byte lightgates)
        {
            byte matchByte = (byte)(match ? (0x80 | matchInput) : 0x00);
            return Frame(TxMsg.Programming, controller, rail, pin, matchByte, (byte)(ms >> 24), (byte)(ms >> 16), (byte)(ms >> 8), (byte)ms, lightgates);
        }

        /// <summary>
        /// Controller, final line number, time of the final line (HH is always 0), final line.
        /// </summary>
        public byte[] CreateFinishProgrammingMsg(byte controller, byte finalLine, byte finalLineNumber, byte timeHL, byte timeLH, byte timeLL)
        {
            return Frame(TxMsg.FinishProgramming, controller, finalLineNumber, 0x00, timeHL, timeLH, timeLL, finalLine);
        }

        public byte[] CreateStartMsg(long ms)
        {
            return SystemMsg(TxMsg.Start, FTEKSystemStates.Play, ms);
        }

        public byte[] CreateStopMsg()
        {
            return SystemMsg(TxMsg.Stop, FTEKSystemStates.Stop, 0);
        }

        public byte[] CreatePauseMsg()
        {
            return SystemMsg(TxMsg.Pause, FTEKSystemStates.Pause, 0);
        }

        public byte[] CreateSynchronizeMsg(long ms)
        {
            return SystemMsg(TxMsg.Synchronize, FTEKSystemStates.Play, ms);
        }

        public byte[] CreateLockPosition(byte position, bool enable)
        {
            return Frame(TxMsg.LockPosition, position, (byte)(enable ? 1 : 0));
        }

        public byte[] CreateLockPresets(byte mask)
        {
            return Frame(TxMsg.LockPresets, mask);
        }
    }
}
