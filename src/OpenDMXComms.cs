using System;
using System.Threading;

namespace BraleLio
{
    /// <summary>
    /// Wraps one OpenDMX device: opens it by its location id, refreshes it from a timer every
    /// DMX_CYCLE_MS, and caps channel values at one byte.
    /// </summary>
    public class OpenDMXComms
    {
        public String cpPortName;
        private log4net.ILog Log;
        FCTypes comType;
        private OpenDMX _ComPort;
        private System.Timers.Timer runDMXTimer;
        private bool holdFire = false;

        /// <summary>
        /// 513 bytes covers the DMX start code at index 0 plus 512 channels.
        /// </summary>
        private static byte[] buffer = new byte[513];
        /// <summary>
        /// Read only when Open() creates the timer, so a change after a successful Open() has no
        /// effect until the next Open().
        /// </summary>
        public int DMX_CYCLE_MS = 100;
        private bool _foundValidCommPort = false;

        // Declare the delegate (if using non-generic pattern).
        public delegate void ProgressChangedHandler(object sender, System.ComponentModel.ProgressChangedEventArgs e);

        // Declare the event.
        public event System.ComponentModel.ProgressChangedEventHandler ProgressChanged;

        public OpenDMXComms(log4net.ILog log, FCTypes ctrlType)
        {
            this.Log = log;
            comType = ctrlType;
            _ComPort = null;
            cpPortName = "";
        }

        /// <summary>
        /// The finalizer runs on the finalizer thread, so Close() can race with a timer tick still
        /// in DoWorkDMX.
        /// </summary>
        ~OpenDMXComms()
        {
            if (_ComPort != null)
            {
                Close();
                _ComPort = null;
            }
        }

        public Boolean hasValidComPort
        {
            get
            {
                return _foundValidCommPort;
            }
        }

        public bool Open()
        {
            // cpPortName holds the device's location id as the port list shows it
            // (DMXPort.PhysicalPortId); the device is opened at its current position in the
            // device list. An unknown id fails here and Open() returns false.
            int port = Array.FindIndex(OpenDMX.GetPorts(), p => p.PhysicalPortId == cpPortName);
            if (port >= 0)
            {
                _ComPort = new OpenDMX((uint)port, Log, comType);
                if (_ComPort.GetStatus() == FT_STATUS.FT_OK)
                {
                    _foundValidCommPort = true;

                    // Each successful Open() creates a new timer without stopping an earlier one,
                    // so call Close() before opening again.
                    runDMXTimer = new System.Timers.Timer();
                    runDMXTimer.Elapsed += new System.Timers.ElapsedEventHandler(DoWorkDMX);
                    runDMXTimer.Interval = DMX_CYCLE_MS;
                    runDMXTimer.Enabled = true;             // Enable it
                    runDMXTimer.Start();                    // Start the timer

                    return true;
                }
                else
                {
                    Log.ErrorFormat("OpenDMXComms Open() for port {0} failed! ({1})", port, _ComPort.GetStatus());
                    _foundValidCommPort = false;
                }
            }
            else
            {
                Log.ErrorFormat("OpenDMXComms Open() provided bad port name {0}", cpPortName);
                _foundValidCommPort = false;
            }
            return false;
        }

        /// <summary>
        /// Runs on a thread-pool thread per tick; a pass slower than the interval can overlap the
        /// next one.
        /// </summary>
        public void DoWorkDMX(Object sender, System.Timers.ElapsedEventArgs e)
        {
            OpenDMX port = _ComPort;    // read once, as Close() may clear it from another thread
            if (port != null && _foundValidCommPort)
                port.RunOnePass();
        }

        // Wrap event invocations inside a protected method
        protected void RaiseProgressChangedEvent(System.ComponentModel.ProgressChangedEventArgs e)
        {
            // Make a temporary copy of the event to avoid possibility of
            // a race condition if the last subscriber unsubscribes
            // immediately after the null check and before the event is raised.
            System.ComponentModel.ProgressChangedEventHandler handler = ProgressChanged;

            // Event will be null if there are no subscribers
            if (handler == null)
                return;

            // Use the () operator to raise the event.
            handler(this, e);
        }

        // An event receiver that forwards progress to this object's subscribers.
        public void OpenDMX_ProgressChanged(object sender, System.ComponentModel.ProgressChangedEventArgs e)
        {
            RaiseProgressChangedEvent(e);
        }

        public void Close()
        {
            try
            {
                // The timer stops before the port, so no further tick starts a pass on a port
                // being stopped.
                if (runDMXTimer != null)
                {
                    runDMXTimer.Stop();
                    runDMXTimer = null;
                }

                if (_ComPort != null)
                {
                    _ComPort.stop();
                    _ComPort = null;
                }
            }
            catch(Exception ex)
            {
                Log.Error("OpenDMXComms Close() Exception", ex);
            }
            // Cleared even when stopping throws, so DoWorkDMX never resumes on a half-closed port.
            _foundValidCommPort = false;
        }

        public void Send(ushort channel, ushort data)
        {
            if (_ComPort == null)
                return;

            // While holding fire, Send drops values instead of queuing them.
            if(holdFire)
            {
                return;
            }

            // Values above 255 are clamped, for example 300 is sent as 255, rather than wrapping
            // to 44 in the byte cast.
            if(data > 0xff)
            {
                data = 0xff;
            }
            _ComPort.setDmxValue(channel, (byte)data);
        }

        public void HoldFire(Boolean on)
        {
            holdFire = on;
            if(_ComPort != null)
                _ComPort.toggleStorageBuffer(on);
        }

        /// <summary>
        /// Throws NullReferenceException if Open() never succeeded or Close() has run.
        /// </summary>
        public byte[] GetComValues()
        {
            return _ComPort.GetBufferCopy();
        }
    }
}
