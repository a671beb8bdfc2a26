/*
 * Watches a folder through several FileSystemWatcher instances, one for each single change kind
 * set in ChangesFilters, so a change raises the matching EventChanged event. Created, Deleted,
 * Renamed and Error are hooked on the first watcher only, so each is raised once rather than once
 * per watcher. No events flow until Start is called. The disposed flag stops Raise from forwarding
 * anything after Dispose.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace FileWatcher
{
    /// <summary>
    /// Watches WatchPath for FileFilter through one FileSystemWatcher for each change kind in
    /// ChangesFilters, so each change raises the event of its kind. Dispose may be called from
    /// inside one of its own events: no event is raised after it.
    /// </summary>
    public class Watcher : IDisposable
    {
        private readonly WatcherInfo info;
        private readonly List<FileSystemWatcher> watchers = new List<FileSystemWatcher>();
        private volatile bool disposed;

        public event WatcherEventHandler EventChangedAttribute, EventChangedCreationTime, EventChangedDirectoryName,
            EventChangedFileName, EventChangedLastAccess, EventChangedLastWrite, EventChangedSecurity, EventChangedSize,
            EventCreated, EventDeleted, EventDisposed, EventError, EventRenamed;

        public Watcher(WatcherInfo watcherInfo)
        {
            info = watcherInfo;
            // The callers' paths use backslashes, which only Windows reads as separators.
            string path = info.WatchPath.Replace('\\', Path.DirectorySeparatorChar);
            // Enum.GetValues yields each single-bit NotifyFilters value, so for example Attributes
            // | LastWrite gives two watchers, each limited to one kind.
            foreach (NotifyFilters kind in Enum.GetValues(typeof(NotifyFilters)))
            {
                if ((info.ChangesFilters & kind) == 0) continue;
                FileSystemWatcher fsw = new FileSystemWatcher(path, info.FileFilter);
                fsw.NotifyFilter = kind;
                // The buffer size is given in KB, so 8 becomes 8192 bytes.
                fsw.InternalBufferSize = info.BufferKBytes * 1024;
                // The handler is looked up when the change happens, not here, so handlers
                // subscribed after construction still receive the event.
                fsw.Changed += delegate { Raise(ChangedHandler(kind)); };
                watchers.Add(fsw);
            }
            FileSystemWatcher first = watchers[0];
            if ((info.WatchesFilters & WatcherChangeTypes.Created) != 0) first.Created += delegate { Raise(EventCreated); };
            if ((info.WatchesFilters & WatcherChangeTypes.Deleted) != 0) first.Deleted += delegate { Raise(EventDeleted); };
            if ((info.WatchesFilters & WatcherChangeTypes.Renamed) != 0) first.Renamed += delegate { Raise(EventRenamed); };
            if (info.WatchForError) first.Error += delegate { Raise(EventError); };
        }

        private WatcherEventHandler ChangedHandler(NotifyFilters kind)
        {
            switch (kind)
            {
                case NotifyFilters.Attributes: return EventChangedAttribute;
                case NotifyFilters.CreationTime: return EventChangedCreationTime;
                case NotifyFilters.DirectoryName: return EventChangedDirectoryName;
                case NotifyFilters.FileName: return EventChangedFileName;
                case NotifyFilters.LastAccess: return EventChangedLastAccess;
                case NotifyFilters.LastWrite: return EventChangedLastWrite;
                case NotifyFilters.Security: return EventChangedSecurity;
                // Size is the only kind left after the cases above, so it takes the default
                // branch.
                default: return EventChangedSize;
            }
        }

        private void Raise(WatcherEventHandler handler)
        {
            if (!disposed && handler != null) handler(this, new WatcherEventArgs());
        }

        public void Start()
        {
            foreach (FileSystemWatcher fsw in watchers) fsw.EnableRaisingEvents = true;
        }

        public void Dispose()
        {
            if (disposed) return;
            // The flag is set before the watchers are disposed, so Raise drops any event already
            // on its way, and a second call returns at once.
            disposed = true;
            foreach (FileSystemWatcher fsw in watchers) fsw.Dispose();
            if (info.WatchForDisposed && EventDisposed != null) EventDisposed(this, new WatcherEventArgs());
        }
    }
}
