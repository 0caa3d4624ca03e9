using Microsoft.Data.Sqlite;

namespace TalroLin.Agent.Services;

public enum UploadState { Pending, Done, Duplicate, Failed }

/// <summary>
/// MTime holds the same UTC tick count that FolderWatcher compares against.
/// </summary>
public record QueueItem(
    string Path, long Size, long MTime, string? Hash,
    UploadState State, int Attempts, string? Error, Guid? EventId);

public record QueueStats(int Pending, int Done, int Duplicate, int Failed);

/// <summary>
/// The durable upload queue: one SQLite row per file and event, so closing the agent loses no
/// work. Every call takes the same lock, because the watcher, the worker and the Sync page use
/// the queue from different threads.
/// </summary>
public sealed class UploadQueue : IDisposable
{
    private readonly SqliteConnection _db;
    private readonly object _gate = new();
    private SqliteTransaction? _tx;

    public UploadQueue(string path)
    {
        _db = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path, Pooling = false }.ToString());
        _db.Open();
        Execute("""
            CREATE TABLE IF NOT EXISTS queue (
                path TEXT NOT NULL COLLATE NOCASE, event_id TEXT, size INTEGER NOT NULL, mtime INTEGER NOT NULL,
                hash TEXT, state INTEGER NOT NULL, attempts INTEGER NOT NULL DEFAULT 0, error TEXT);
            CREATE INDEX IF NOT EXISTS queue_event_state ON queue (event_id, state);
            """);
    }

    /// <summary>The event that newly queued files belong to.</summary>
    public Guid? CurrentEventId { get; set; }

    public void AssignEventToUnscopedRows(Guid eventId) =>
        Execute("UPDATE queue SET event_id = $event WHERE event_id IS NULL", ("$event", eventId.ToString()));

    /// <summary>Path, size and write time of every file queued for the current event.</summary>
    public Dictionary<string, (long Size, long MTime)> KnownFiles()
    {
        var known = new Dictionary<string, (long Size, long MTime)>(StringComparer.OrdinalIgnoreCase);
        Query("SELECT path, size, mtime FROM queue WHERE event_id IS $event", r => known[r.GetString(0)] = (r.GetInt64(1), r.GetInt64(2)),
            ("$event", CurrentEventId?.ToString()));
        return known;
    }

    /// <summary>Queues new files and files whose size or write time changed; returns how many it queued.</summary>
    public int EnqueueMany(IEnumerable<(string Path, long Size, long MTime)> ready)
    {
        lock (_gate)
        {
            using var tx = _tx = _db.BeginTransaction();
            try
            {
                var queued = 0;
                foreach (var (path, size, mtime) in ready)
                {
                    var args = new (string, object?)[] { ("$path", path), ("$event", CurrentEventId?.ToString()), ("$size", size), ("$mtime", mtime), ("$pending", (int)UploadState.Pending) };
                    queued += Execute("""
                        UPDATE queue SET size = $size, mtime = $mtime, hash = NULL, state = $pending, attempts = 0, error = NULL
                        WHERE path = $path AND event_id IS $event AND (size <> $size OR mtime <> $mtime)
                        """, args);
                    queued += Execute("""
                        INSERT INTO queue (path, event_id, size, mtime, state)
                        SELECT $path, $event, $size, $mtime, $pending
                        WHERE NOT EXISTS (SELECT 1 FROM queue WHERE path = $path AND event_id IS $event)
                        """, args);
                }
                tx.Commit();
                return queued;
            }
            finally
            {
                _tx = null;
            }
        }
    }

    /// <summary>The oldest pending file of an event, or null when none is waiting.</summary>
    public QueueItem? NextPending(Guid eventId)
    {
        QueueItem? next = null;
        Query("SELECT path, size, mtime, hash, state, attempts, error, event_id FROM queue WHERE event_id IS $event AND state = $pending ORDER BY rowid LIMIT 1",
            r => next = new QueueItem(r.GetString(0), r.GetInt64(1), r.GetInt64(2), r.IsDBNull(3) ? null : r.GetString(3),
                (UploadState)r.GetInt32(4), r.GetInt32(5), r.IsDBNull(6) ? null : r.GetString(6), Guid.Parse(r.GetString(7))),
            ("$event", eventId.ToString()), ("$pending", (int)UploadState.Pending));
        return next;
    }

    /// <summary>Records a result on the row, unless the file was queued again with other bytes meanwhile.</summary>
    public void Record(QueueItem item) =>
        Execute("""
            UPDATE queue SET hash = $hash, state = $state, attempts = $attempts, error = $error
            WHERE path = $path AND event_id IS $event AND size = $size AND mtime = $mtime
            """,
            ("$hash", item.Hash), ("$state", (int)item.State), ("$attempts", item.Attempts), ("$error", item.Error),
            ("$path", item.Path), ("$event", item.EventId?.ToString()), ("$size", item.Size), ("$mtime", item.MTime));

    /// <summary>The counts of the current event's files in each state.</summary>
    public QueueStats Stats()
    {
        var counts = new int[4];
        Query("SELECT state, COUNT(*) FROM queue WHERE event_id IS $event GROUP BY state", r => counts[r.GetInt32(0)] = r.GetInt32(1),
            ("$event", CurrentEventId?.ToString()));
        return new QueueStats(counts[(int)UploadState.Pending], counts[(int)UploadState.Done],
            counts[(int)UploadState.Duplicate], counts[(int)UploadState.Failed]);
    }

    /// <summary>Puts the current event's failed files back to pending; returns how many.</summary>
    public int RequeueFailed() =>
        Execute("UPDATE queue SET state = $pending, attempts = 0, error = NULL WHERE event_id IS $event AND state = $failed",
            ("$pending", (int)UploadState.Pending), ("$failed", (int)UploadState.Failed), ("$event", CurrentEventId?.ToString()));

    private int Execute(string sql, params (string Name, object? Value)[] args)
    {
        lock (_gate)
        {
            using var cmd = Command(sql, args);
            return cmd.ExecuteNonQuery();
        }
    }

    private void Query(string sql, Action<SqliteDataReader> row, params (string Name, object? Value)[] args)
    {
        lock (_gate)
        {
            using var cmd = Command(sql, args);
            using var reader = cmd.ExecuteReader();
            while (reader.Read()) row(reader);
        }
    }

    private SqliteCommand Command(string sql, (string Name, object? Value)[] args)
    {
        var cmd = _db.CreateCommand();
        cmd.CommandText = sql;
        cmd.Transaction = _tx;
        foreach (var (name, value) in args) cmd.Parameters.AddWithValue(name, value ?? DBNull.Value);
        return cmd;
    }

    public void Dispose()
    {
        lock (_gate) _db.Dispose();
    }
}
