using System.IO;
using System.Security.Cryptography;

namespace TalroLin.Agent.Services;

/// <summary>
/// The background consumer of the queue: takes the pending files of its event oldest first,
/// hashes and uploads each, and records what the server answered.
/// </summary>
public sealed class UploadWorker
{
    // A transient failure is tried again after a growing pause, and is marked Failed after this
    // many attempts, so Retry failed has work.
    private const int MaxAttempts = 3;
    private static readonly TimeSpan IdlePoll = TimeSpan.FromSeconds(1);

    private readonly UploadQueue _queue;
    private readonly TalroLinApi _api;
    private readonly Action<string> _log;
    private CancellationTokenSource? _cts;
    private Task? _loop;

    public UploadWorker(UploadQueue queue, TalroLinApi api, Action<string> log)
    {
        _queue = queue;
        _api = api;
        _log = log;
    }

    public Guid? EventId { get; set; }

    /// <summary>Raised with the reason when the server no longer accepts this device; the worker has parked by then.</summary>
    public event Action<string>? Unauthorized;

    public void Start()
    {
        Stop();
        if (EventId is not { } eventId) return;
        _cts = new CancellationTokenSource();
        var ct = _cts.Token;
        _loop = Task.Run(() => RunAsync(eventId, ct));
    }

    /// <summary>Returns once the loop has ended; the file in flight stays pending.</summary>
    public void Stop()
    {
        _cts?.Cancel();
        try { _loop?.Wait(); }
        catch (AggregateException) { }
        _cts?.Dispose();
        _cts = null;
        _loop = null;
    }

    private async Task RunAsync(Guid eventId, CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                var item = _queue.NextPending(eventId);
                if (item is null)
                {
                    await Task.Delay(IdlePoll, ct);
                    continue;
                }
                if (!await UploadOneAsync(item, eventId, ct)) return;
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
        catch (Exception ex)
        {
            _log($"Upload worker stopped: {ex.Message}");
        }
    }

    /// <summary>Uploads one file and records the result; false when the worker must park.</summary>
    private async Task<bool> UploadOneAsync(QueueItem item, Guid eventId, CancellationToken ct)
    {
        var name = Path.GetFileName(item.Path);
        string? hash = null;
        try
        {
            hash = await HashAsync(item.Path, ct);
            var result = await _api.UploadAsync(eventId, item.Path, hash, ct);
            _queue.Record(item with { Hash = hash, State = result.Duplicate ? UploadState.Duplicate : UploadState.Done, Error = null });
            _log(result.Duplicate ? $"Already there: {name}" : $"Uploaded {name}");
        }
        catch (UnauthorizedUploadException ex)
        {
            // The file stays pending for when the device is paired again.
            _log($"Upload paused: {ex.Message}");
            Unauthorized?.Invoke(ex.Message);
            return false;
        }
        catch (PermanentUploadException ex)
        {
            _queue.Record(item with { Hash = hash, State = UploadState.Failed, Attempts = item.Attempts + 1, Error = ex.Message });
            _log($"Failed {name}: {ex.Message}");
        }
        catch (Exception ex) when (ex is TransientUploadException or IOException or UnauthorizedAccessException)
        {
            var attempts = item.Attempts + 1;
            var failed = attempts >= MaxAttempts;
            _queue.Record(item with { Hash = hash, State = failed ? UploadState.Failed : UploadState.Pending, Attempts = attempts, Error = ex.Message });
            if (failed)
            {
                _log($"Failed {name} after {attempts} attempts: {ex.Message}");
                return true;
            }
            var pause = TimeSpan.FromSeconds(1 << (attempts - 1));
            _log($"Retrying {name} in {pause.TotalSeconds:0}s: {ex.Message}");
            await Task.Delay(pause, ct);
        }
        return true;
    }

    private static async Task<string> HashAsync(string path, CancellationToken ct)
    {
        await using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
        return Convert.ToHexStringLower(await SHA256.HashDataAsync(fs, ct));
    }
}
