using System.IO;

namespace FileWatcher
{
    /// <summary>
    /// What a Watcher watches and which events it raises.
    /// </summary>
    public class WatcherInfo
    {
        public string WatchPath;
        public string FileFilter;
        public NotifyFilters ChangesFilters;
        public WatcherChangeTypes WatchesFilters;
        public bool WatchForDisposed;
        public bool WatchForError;
        public int BufferKBytes;
    }
}
