/*
 * Event arguments carrying one flag telling handlers whether a watched path is currently
 * available.
 */
using System;

namespace FileWatcher
{
    public class PathAvailabilityEventArgs : EventArgs
    {
        private bool _available;

        public bool PathIsAvailable { get { return _available; } set { _available = value; } }
        public PathAvailabilityEventArgs(bool available): base() 
        {
            PathIsAvailable = available;
        }

    }
}
