/*
 * Raises Changed when one watched file is changed, created, deleted or renamed, or when its
 * containing directory is renamed to or from its expected name while the file is present. Start
 * first calls Stop, then sets up two FileSystemWatcher instances rooted at the file's grandparent
 * directory and covering all subdirectories; Stop disables, disposes and drops them. The watcher
 * fields, and the file-event handler's check on them, are guarded by syncRoot, so Start and Stop
 * can be called repeatedly.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading;
using Finkit.ManicTime.Shared.Logging;
using Plugins.CustomTitle;

namespace Plugins.CustomTitle;

public class CustomTitleFileWatcher
{
    /// <summary>
    /// Lock taken by Start, Stop and the file-event handler, so that handler cannot run its watcher
    /// check while the watchers are being replaced or torn down.
    /// </summary>
    private readonly object syncRoot = new object();

    /// <summary>
    /// Starts as an empty delegate that is private and never removed, so OnChanged can invoke it
    /// without a null check.
    /// </summary>
    private EventHandler changed = delegate
    {
    };

    private System.IO.FileSystemWatcher fileWatcher;

    private System.IO.FileSystemWatcher directoryWatcher;

    private readonly string filePath;

    private readonly string fileName;

    private readonly string directoryPath;

    private readonly string parentDirectoryPath;

    public event EventHandler Changed
    {
        add
        {
            EventHandler eventHandler = this.changed;
            // Lock-free subscribe: the combined delegate is built from a snapshot and stored only
            // if the field still holds that snapshot; otherwise the loop retries with the value
            // another thread stored in the meantime.
            while (true)
            {
                EventHandler eventHandler2 = eventHandler;
                EventHandler value2 = (EventHandler)Delegate.Combine(eventHandler2, value);
                eventHandler = Interlocked.CompareExchange(ref this.changed, value2, eventHandler2);
                if ((object)eventHandler == eventHandler2)
                {
                    break;
                }
            }
        }
        remove
        {
            EventHandler eventHandler = this.changed;
            // Same compare-and-swap retry as add, using Delegate.Remove instead of
            // Delegate.Combine.
            while (true)
            {
                EventHandler eventHandler2 = eventHandler;
                EventHandler value2 = (EventHandler)Delegate.Remove(eventHandler2, value);
                eventHandler = Interlocked.CompareExchange(ref this.changed, value2, eventHandler2);
                if ((object)eventHandler == eventHandler2)
                {
                    break;
                }
            }
        }
    }

    public CustomTitleFileWatcher(string path)
    {
        filePath = path;
        // Example: for C:\Data\Titles\title.txt, directoryPath is C:\Data\Titles, fileName is
        // title.txt and parentDirectoryPath is C:\Data, the root that both watchers observe.
        directoryPath = System.IO.Path.GetDirectoryName(path);
        fileName = System.IO.Path.GetFileName(path);
        parentDirectoryPath = System.IO.Path.GetDirectoryName(directoryPath);
    }

    public void Start()
    {
        object obj = this.syncRoot;
        bool flag = false;
        try
        {
            // Works like a lock statement: flag records whether the lock was actually taken, and
            // the finally block releases it only in that case.
            Monitor.Enter(obj, ref flag);
            try
            {
                // Monitor is re-entrant, so Stop can be called while syncRoot is already held; it
                // disposes any previous watchers, so repeated Start calls do not stack them.
                Stop();
                this.fileWatcher = new System.IO.FileSystemWatcher(parentDirectoryPath, fileName);
                this.fileWatcher.Changed += CustomTitleFileWatcherSubDirectory;
                fileWatcher.Created += CustomTitleFileWatcherSubDirectory;
                fileWatcher.Deleted += CustomTitleFileWatcherSubDirectory;
                this.fileWatcher.Renamed += CustomTitleFileWatcherSubDirectory;
                // With subdirectories included, the name filter matches a file of that name
                // anywhere under the parent, so the handler also compares each event's full path
                // with filePath.
                this.fileWatcher.IncludeSubdirectories = true;
                this.fileWatcher.EnableRaisingEvents = true;
                // This second watcher has no name filter and only handles renames, so it notices a
                // directory being renamed onto or off directoryPath.
                this.directoryWatcher = new System.IO.FileSystemWatcher(parentDirectoryPath);
                directoryWatcher.Renamed += CustomTitleFileWatcherOneDirectory;
                directoryWatcher.IncludeSubdirectories = true;
                directoryWatcher.EnableRaisingEvents = true;
            }
            catch (Exception ex)
            {
                // Failures, such as a missing parent directory, are logged rather than thrown, and
                // any watcher created before the failure stays in place.
                ApplicationLog.WriteError(ex);
            }
        }
        finally
        {
            int obj2;
            if (!flag)
            {
                obj2 = 1;
            }
            else
            {
                obj2 = 0;
            }
            if (obj2 == 0)
            {
                Monitor.Exit(obj);
            }
        }
    }

    public void Stop()
    {
        object obj = this.syncRoot;
        bool flag = false;
        try
        {
            Monitor.Enter(obj, ref flag);
            int num;
            if (this.fileWatcher != null)
            {
                num = 0;
            }
            else
            {
                num = 1;
            }
            if (num == 0)
            {
                // The handler checks fileWatcher for null under the same lock, so once the field
                // is cleared, an event that arrives late is ignored.
                this.fileWatcher.EnableRaisingEvents = false;
                this.fileWatcher.Dispose();
                fileWatcher.Renamed -= CustomTitleFileWatcherSubDirectory;
                fileWatcher.Created -= CustomTitleFileWatcherSubDirectory;
                fileWatcher.Changed -= CustomTitleFileWatcherSubDirectory;
                this.fileWatcher.Deleted -= CustomTitleFileWatcherSubDirectory;
                this.fileWatcher = null;
            }
            int num4;
            if (directoryWatcher != null)
            {
                num4 = 0;
            }
            else
            {
                num4 = 1;
            }
            if (num4 == 0)
            {
                directoryWatcher.EnableRaisingEvents = false;
                directoryWatcher.Renamed -= CustomTitleFileWatcherOneDirectory;
                directoryWatcher.Dispose();
                directoryWatcher = null;
            }
        }
        finally
        {
            int obj2;
            if (!flag)
            {
                obj2 = 1;
            }
            else
            {
                obj2 = 0;
            }
            if (obj2 == 0)
            {
                Monitor.Exit(obj);
            }
        }
    }

    private void CustomTitleFileWatcherSubDirectory(object sender, System.IO.FileSystemEventArgs e)
    {
        object obj = this.syncRoot;
        bool flag = false;
        try
        {
            Monitor.Enter(obj, ref flag);
            int obj2;
            if (fileWatcher != null)
            {
                obj2 = 0;
            }
            else
            {
                obj2 = 1;
            }
            // Events are dropped after Stop has cleared fileWatcher; otherwise only the exact
            // watched path, compared with the mode supplied by ConstantLookup, triggers Changed.
            if (obj2 == 0 && string.Compare(e.FullPath, filePath, (StringComparison)ConstantLookup.fy(8)) == 0)
            {
                OnChanged();
            }
        }
        finally
        {
            int obj3;
            if (!flag)
            {
                obj3 = 1;
            }
            else
            {
                obj3 = 0;
            }
            if (obj3 == 0)
            {
                Monitor.Exit(obj);
            }
        }
    }

    private void CustomTitleFileWatcherOneDirectory(object sender, System.IO.RenamedEventArgs e)
    {
        // Fires in three cases: the watched directory is renamed away while the file exists at its
        // new location, another directory is renamed to directoryPath with the file inside it, or
        // the watched file itself is renamed to another name. This handler does not take syncRoot.
        if ((string.Compare(e.OldFullPath, directoryPath, (StringComparison)ConstantLookup.fy(8)) == 0 && System.IO.File.Exists(System.IO.Path.Combine(e.FullPath, fileName))) || (string.Compare(e.FullPath, directoryPath, (StringComparison)ConstantLookup.fy(8)) == 0 && System.IO.File.Exists(System.IO.Path.Combine(e.FullPath, fileName))) || string.Compare(e.OldFullPath, filePath, (StringComparison)ConstantLookup.fy(8)) == 0)
        {
            OnChanged();
        }
    }

    private void OnChanged()
    {
        // Subscribers run synchronously on the watcher's callback thread; when the call comes from
        // the file-event handler, syncRoot is still held.
        changed(this, EventArgs.Empty);
    }
}
