/*
 * Turns file system events and periodic full scans of a folder tree into batches of settled image
 * paths for the upload queue. Watcher events and the rescan both feed Touch, which records each
 * path with its size, write time and first-seen time in _candidates. A one-second timer runs
 * PromoteSettled, which re-stats each candidate and enqueues those that have stayed still and can
 * be opened. Enqueued entries go into _known so later events for the same bytes are ignored.
 * Shared state sits behind _gate, and Start and Stop both bump _generation so callbacks from an
 * earlier run drop out.
 */
using System.IO;

namespace TalroLin.Agent.Services;

/// <summary>Watches a folder and enqueues new photo files for upload.</summary>
/// <remarks>
/// A file qualifies only after its size and write time stay unchanged for SettleFor and
/// it can be opened for reading - copies and card transfers keep growing files until
/// then. Files the queue already knows with the same size and write time are skipped,
/// so a restart does not queue them again.
/// </remarks>
public sealed class FolderWatcher : IDisposable
{
    /// <summary>
    /// Matching ignores case, so "IMG_1.JPG" counts as ".jpg".
    /// </summary>
    private static readonly HashSet<string> ImageExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".jpg", ".jpeg", ".png", ".webp", ".heic", ".heif", ".tif", ".tiff"
    };

    private static readonly TimeSpan SettleFor = TimeSpan.FromSeconds(2);
    private static readonly TimeSpan RescanEvery = TimeSpan.FromSeconds(30);

    private readonly UploadQueue _queue;
    private readonly Action<string> _log;
    /// <summary>
    /// Seen is the UTC time the current size and write-time pair was first recorded; it restarts
    /// whenever either value changes.
    /// </summary>
    private readonly Dictionary<string, (long Size, long MTime, DateTime Seen)> _candidates =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Start replaces this map with a fresh snapshot from the queue; after that it grows only after
    /// a successful enqueue.
    /// </summary>
    private Dictionary<string, (long Size, long MTime)> _known =
        new(StringComparer.OrdinalIgnoreCase);
    private readonly object _gate = new();

    private FileSystemWatcher? _watcher;
    private Timer? _settleTimer;
    private Timer? _rescanTimer;
    private string? _folder;
    /// <summary>
    /// Every callback captures the value from its own Start, and any mismatch means the callback
    /// does nothing more.
    /// </summary>
    private int _generation;

    public FolderWatcher(UploadQueue queue, Action<string> log)
    {
        _queue = queue;
        _log = log;
    }

    public void Start(string folder)
    {
        // The old watcher and timers go first, so nothing from a previous folder keeps running
        // beside the new ones.
        Stop();
        if (!Directory.Exists(folder))
        {
            _log($"Folder not found: {folder}");
            return;
        }

        // Snapshot the queue's knowledge before taking the lock.
        var known = _queue.KnownFiles();

        int gen;
        lock (_gate)
        {
            // If Stop left the counter at 3, this run gets 4, and all the lambdas below capture 4.
            gen = ++_generation;
            _folder = folder;
            _known = known;
        }

        _watcher = new FileSystemWatcher(folder)
        {
            IncludeSubdirectories = true,
            NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite,
            EnableRaisingEvents = true
        };
        _watcher.Created += (_, e) => Touch(e.FullPath, gen);
        _watcher.Changed += (_, e) => Touch(e.FullPath, gen);
        _watcher.Renamed += (_, e) => Touch(e.FullPath, gen);
        // A rescan touches every file again, but paths already known or already waiting with
        // unchanged values return early in Touch.
        _watcher.Error += (_, _) =>
        {
            _log("Watcher buffer overflowed - falling back to a full rescan");
            Rescan(gen);
        };

        // The first tick comes after one second, then one each second. With SettleFor at two
        // seconds, an unchanged, readable file is queued two to three seconds after its last
        // change.
        _settleTimer = new Timer(_ => PromoteSettled(gen), null,
            TimeSpan.FromSeconds(1),
            TimeSpan.FromSeconds(1));
        // A due time of zero picks up files already in the folder at start.
        _rescanTimer = new Timer(_ => Rescan(gen), null, TimeSpan.Zero, RescanEvery);

        _log($"Watching {folder}");
    }

    public void Stop()
    {
        Timer? settle, rescan;
        lock (_gate)
        {
            _generation++;          // orphan all callbacks already in flight
            _folder = null;
            _candidates.Clear();
            settle = _settleTimer;
            _settleTimer = null;
            rescan = _rescanTimer;
            _rescanTimer = null;
        }
        // The watcher is disposed outside the lock; its handlers also take _gate in Touch.
        _watcher?.Dispose();
        _watcher = null;

        // Then wait out any callback already running - generation no longer matches, so
        // it can't enqueue or log.
        DisposeAndWait(settle);
        DisposeAndWait(rescan);
    }

    private static void DisposeAndWait(Timer? timer)
    {
        if (timer is null) return;
        using var done = new ManualResetEvent(false);
        // Dispose(WaitHandle) signals once running callbacks finish. The wait is capped at five
        // seconds, so the generation check stops any callback that outlasts it.
        if (timer.Dispose(done)) done.WaitOne(TimeSpan.FromSeconds(5));
    }

    private void Rescan(int gen)
    {
        string? folder;
        // A null folder means this run was stopped or replaced.
        lock (_gate) folder = _generation == gen ? _folder : null;
        if (folder is null || !Directory.Exists(folder)) return;
        try
        {
            foreach (var path in Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories))
            {
                // A lock-free read lets a long enumeration stop soon after Stop without locking
                // for every file.
                if (Volatile.Read(ref _generation) != gen) return;
                Touch(path, gen);
            }
        }
        catch (Exception ex)
        {
            _log($"Rescan error: {ex.Message}");
        }
    }

    private static bool IsCandidate(string path)
    {
        var name = Path.GetFileName(path);
        // Names such as "~photo.jpg" or ".photo.jpg" are rejected.
        if (string.IsNullOrEmpty(name) || name.StartsWith('.') || name.StartsWith('~')) return false;
        if (name.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase)) return false;
        return ImageExtensions.Contains(Path.GetExtension(path));
    }

    private void Touch(string path, int gen)
    {
        if (!IsCandidate(path)) return;
        long size, mtime;
        try
        {
            var info = new FileInfo(path);
            if (!info.Exists || info.Attributes.HasFlag(FileAttributes.Hidden)) return;
            size = info.Length;
            mtime = info.LastWriteTimeUtc.Ticks;
        }
        catch
        {
            return;                 // vanished or locked mid-stat; a later event will retry
        }
        lock (_gate)
        {
            if (_generation != gen) return;
            // If the size or write time differs from the queued row, the file goes through
            // settling again.
            if (_known.TryGetValue(path, out var k) && k.Size == size && k.MTime == mtime) return;
            // Seen is not refreshed for an unchanged pair, so repeated Changed events for a still
            // file do not delay its promotion.
            if (_candidates.TryGetValue(path, out var c) && c.Size == size && c.MTime == mtime) return;
            _candidates[path] = (size, mtime, DateTime.UtcNow);
        }
    }

    /// <summary>Enqueue candidates whose size + mtime stayed still for SettleFor.</summary>
    private void PromoteSettled(int gen)
    {
        List<KeyValuePair<string, (long Size, long MTime, DateTime Seen)>> snapshot;
        lock (_gate)
        {
            if (_generation != gen || _candidates.Count == 0) return;
            // Stat and open calls then run on the copy, outside the lock.
            snapshot = _candidates.ToList();
        }

        var now = DateTime.UtcNow;
        var ready = new List<(string Path, long Size, long MTime)>();
        var changed = new List<(string Path, long Size, long MTime, DateTime PrevSeen)>();
        var remove = new List<string>();
        foreach (var (path, (size, mtime, seen)) in snapshot)
        {
            long curSize, curMtime;
            try
            {
                var info = new FileInfo(path);
                if (!info.Exists) { remove.Add(path); continue; }
                curSize = info.Length;
                curMtime = info.LastWriteTimeUtc.Ticks;
            }
            catch
            {
                continue;
            }
            // For example, a snapshot of 1000 bytes that now reads 1500 is stored with the new
            // values, and its clock restarts below.
            if (curSize != size || curMtime != mtime)
            {
                changed.Add((path, curSize, curMtime, seen));
                continue;
            }
            // Seen at 10.0 s: the 11.0 s tick waits, and the 12.0 s tick goes on, since two
            // seconds is not less than SettleFor.
            if (now - seen < SettleFor) continue;
            if (!CanRead(path)) continue;   // still being written; try again next tick
            ready.Add((path, curSize, curMtime));
        }

        lock (_gate)
        {
            if (_generation != gen) return;
            foreach (var p in remove) _candidates.Remove(p);
            foreach (var (path, size, mtime, prevSeen) in changed)
            {
                // Only restart the clock if nothing re-touched it since we read.
                if (_candidates.TryGetValue(path, out var cur) && cur.Seen == prevSeen)
                    _candidates[path] = (size, mtime, DateTime.UtcNow);
            }
            // Ready paths leave _candidates before enqueueing. If EnqueueMany throws, they are in
            // neither map until a later event or rescan adds them back.
            foreach (var (path, _, _) in ready) _candidates.Remove(path);
        }

        if (ready.Count == 0) return;

        int enqueued;
        try
        {
            enqueued = _queue.EnqueueMany(ready);   // kept outside _gate
        }
        catch (Exception ex)
        {
            _log($"Queue error: {ex.Message}");
            return;
        }

        lock (_gate)
        {
            // If a newer Start has run, it has already loaded its own snapshot from the queue.
            if (_generation == gen)
                foreach (var (path, size, mtime) in ready)
                    _known[path] = (size, mtime);
        }

        // The count can be below ready.Count when the queue already holds a path with the same
        // size and write time; zero logs nothing.
        if (enqueued == 1 && ready.Count == 1) _log($"Queued {Path.GetFileName(ready[0].Path)}");
        else if (enqueued > 0) _log($"Queued {enqueued} photos");
    }

    private static bool CanRead(string path)
    {
        try
        {
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            // With FileShare.Read, the open fails while another handle has the file open for
            // writing; the Length check only touches the stream.
            return fs.Length >= 0;
        }
        catch
        {
            return false;
        }
    }

    public void Dispose() => Stop();
}
