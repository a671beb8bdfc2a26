using System;

namespace FileWatcher
{
    /// <summary>
    /// Event data of an extended watcher event (WatcherExEventHandler).
    /// </summary>
    public class WatcherExEventArgs : EventArgs
    {
    }
}
