using System;
using System.Collections.Concurrent;

namespace BraleLio
{
    /// <summary>
    /// One timed DMX channel: from startTime it fades from data to endValue (when endValue is
    /// above 0); at expireTime the work loop sets it to endValue and drops it.
    /// </summary>
    public class DeviceData
    {
        public DateTime startTime;
        public DateTime expireTime;
        public UInt16 data;
        public UInt16 endValue;
    }

    /// <summary>
    /// Timed DMX channels by channel number. The UI thread adds and clears entries while the
    /// controller's work loop reads a copy and ends them, so every call is thread-safe.
    /// </summary>
    public class DeviceDurations
    {
        private ConcurrentDictionary<UInt16, DeviceData> devices = new ConcurrentDictionary<UInt16, DeviceData>();

        public void Add(UInt16 channel, DateTime expireTime)
        {
            Add(channel, expireTime, DateTime.Now, 0);
        }

        public void Add(UInt16 channel, DateTime expireTime, DateTime startTime, UInt16 endValue)
        {
            devices[channel] = new DeviceData { startTime = startTime, expireTime = expireTime, endValue = endValue };
        }

        public void AddFade(UInt16 channel, DateTime expireTime, UInt16 data, UInt16 endValue)
        {
            devices[channel] = new DeviceData { startTime = DateTime.Now, expireTime = expireTime, data = data, endValue = endValue };
        }

        public void Clear(UInt16 channel)
        {
            DeviceData dd;
            devices.TryRemove(channel, out dd);
        }

        /// <summary>
        /// Ends every entry now: the work loop sets each channel to 0 on its next pass.
        /// </summary>
        public void StopAll()
        {
            foreach (UInt16 channel in devices.Keys)
                devices[channel] = new DeviceData { startTime = DateTime.MinValue, expireTime = DateTime.MinValue };
        }

        public bool HasDevices()
        {
            return !devices.IsEmpty;
        }

        public ConcurrentDictionary<UInt16, DeviceData> GetCopyDevices()
        {
            return new ConcurrentDictionary<UInt16, DeviceData>(devices);
        }
    }
}
