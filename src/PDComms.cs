/*
 * Keeps serial settings in public fields and applies them to a single SerialPort, created by the
 * parameterless constructor, each time Open is called. Open returns false if the port is already
 * open, or if applying a setting or opening throws; a ThreadAbortException is rethrown instead.
 * The hasValidComPort flag records whether the last Open succeeded. Close clears that flag only
 * when it actually closes an open port.
 */
using System;
using System.IO.Ports;
using System.Text;
using System.Threading;

namespace BraleLio
{
    public class PDComms
    {
        public string cpPortName;
        public int cpBaudRate = 2400;
        public short cpDataBits = 8;
        public StopBits cpStopBits = StopBits.One;
        public Handshake cpHandshake;
        public Parity cpParity;
        public int cpReadTimeout = 30000;

        private SerialPort _ComPort;
        private bool _foundValidCommPort;

        /// <summary>
        /// This constructor stores settings as well as creating the SerialPort.
        /// </summary>
        public PDComms (string name, int baud, short bits, int stopbits, int handshake, int parity, int readtimeout) : this()
        {
            // The integer arguments are cast straight to the enums. A value outside an enum only
            // shows up when Open assigns it to the port, where the exception makes Open return
            // false.
            cpPortName = name;
            cpBaudRate = baud;
            cpDataBits = bits;
            cpStopBits = (StopBits)stopbits;
            cpHandshake = (Handshake)handshake;
            cpParity = (Parity)parity;
            cpReadTimeout = readtimeout;
        }

        public PDComms()
        {
            _ComPort = new SerialPort();
        }

        ~PDComms()
        {
            if (_ComPort != null)
            {
                Close();
                _ComPort = null;
            }
        }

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
            if (_ComPort != null)
            {
                // An already open port returns false without touching the flag, so a repeated Open
                // keeps hasValidComPort as it was.
                if (_ComPort.IsOpen == true)
                    return false;
            }

            try
            {
                ComPort.PortName = this.cpPortName;
                ComPort.BaudRate = this.cpBaudRate;
                ComPort.DataBits = this.cpDataBits;
                ComPort.StopBits = this.cpStopBits;
                ComPort.Handshake = this.cpHandshake;
                ComPort.Parity = this.cpParity;
                ComPort.Encoding = Encoding.UTF8;
                ComPort.ReadTimeout = this.cpReadTimeout;
                // The write timeout is fixed at 1000 ms; only the read timeout comes from the
                // settings.
                ComPort.WriteTimeout = 1000;
                ComPort.Open();
            }
            catch (ThreadAbortException)
            {
                throw;
            }
            catch (Exception)
            {
                // Any failure while applying settings or opening counts as having no valid port.
                _foundValidCommPort = false;
                return false;
            }

            _foundValidCommPort = true;
            return true;
        }

        public void Close()
        {
            if (_ComPort != null)
            {
                // The flag is cleared only when an open port is closed; after a failed Open it is
                // already false.
                if (_ComPort.IsOpen == true)
                {
                    _ComPort.Close();
                    _foundValidCommPort = false;
                }
            }
        }
    }
}
