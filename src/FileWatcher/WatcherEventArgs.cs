using System;

namespace FileWatcher
{
    /// <summary>
    /// Event data of a Watcher event.
    /// </summary>
    public class WatcherEventArgs : EventArgs
    {
    }
}
