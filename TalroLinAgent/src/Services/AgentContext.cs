using System;
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.IO;
using System.Net.Http;
using Avalonia.Threading;
using TalroLin.Contracts;

namespace TalroLin.Agent.Services;

/// <summary>
/// App-wide services the UI talks to: settings, the API client, the durable queue,
/// the folder watcher and the background upload worker.
///
/// The watcher and worker raise events from background threads, so every event is
/// marshalled back to the UI thread with <see cref="Dispatcher.UIThread"/> here, and
/// the rolling activity log is filled from background threads through a queue that a
/// timer drains, so views only ever see the collections change on the UI thread.
/// </summary>
public sealed class AgentContext : IDisposable
{
    /// <summary>
    /// Filled from any thread by Append and emptied only by DrainLog on the UI thread, so the
    /// observable Log never changes off the UI thread.
    /// </summary>
    private readonly ConcurrentQueue<string> _pendingLog = new();
    private readonly DispatcherTimer _logTimer;

    public AgentSettings Settings { get; }
    public TalroLinApi Api { get; }
    public UploadQueue Queue { get; }
    public FolderWatcher Watcher { get; }
    public UploadWorker Worker { get; }

    /// <summary>
    /// Shows the native OS folder picker and returns the chosen path, or "" when the user
    /// cancels. Avalonia's <c>Window.StorageProvider</c> only exists on the window itself,
    /// not on the app context, so the app window assigns this delegate once.
    /// </summary>
    public Func<System.Threading.Tasks.Task<string>>? PickFolderAsync { get; set; }

    public bool IsPaired => Settings.IsPaired;
    public bool IsSyncing { get; private set; }

    /// <summary>The event the watcher is currently filling; null when not syncing.</summary>
    public EventDto? SyncEvent { get; private set; }

    /// <summary>Newest-first rolling activity log. Only mutated on the UI thread.</summary>
    public ObservableCollection<string> Log { get; } = [];

    /// <summary>Events visible to this account. Cached from <see cref="TalroLinApi.GetEventsAsync"/>.</summary>
    public ObservableCollection<EventDto> Events { get; } = [];

    public event Action? PairingChanged;
    public event Action? SyncStateChanged;

    public AgentContext()
    {
        Settings = AgentSettings.Load();

        // One client serves uploads as well, so its own timeout is set long; short reads are
        // bounded per call inside TalroLinApi instead.
        var http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
        Api = new TalroLinApi(http)
        {
            BaseUrl = Settings.ServerUrl,
            Token = Settings.DeviceToken
        };

        Queue = new UploadQueue(AgentSettings.QueueDbPath)
        {
            CurrentEventId = Settings.EventId
        };
        // Runs before the watcher or worker exist, so leftover rows get their event before
        // anything can pick them up.
        if (Settings.EventId is { } savedEvent)
        {
            // Work queued before the queue knew which event it belonged to.
            Queue.AssignEventToUnscopedRows(savedEvent);
        }

        Watcher = new FolderWatcher(Queue, Append);
        Worker = new UploadWorker(Queue, Api, Append);

        // Both sources report a revoked device: the worker during uploads, the API during reads.
        // OnUnauthorized copes with being called more than once.
        Worker.Unauthorized += OnUnauthorized;
        Api.Unauthorized += OnUnauthorized;

        _logTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        _logTimer.Tick += (_, _) => DrainLog();
        _logTimer.Start();

        // Last step, so the watcher, worker and log timer are all wired up before syncing can
        // start.
        ResumeIfConfigured();
    }

    /// <summary>
    /// Resumes syncing automatically whenever the agent starts with a saved, still-valid
    /// event + folder. The upload queue is file-backed and survives restarts, so a
    /// photographer's work picks up exactly where it left off without them having to
    /// notice the app had closed. No-op when the user pairs fresh (no event yet) or
    /// turned auto-start off.
    /// </summary>
    private void ResumeIfConfigured()
    {
        if (!Settings.IsConfigured || !Settings.AutoStart)
        {
            return;
        }
        if (!Directory.Exists(Settings.WatchFolder))
        {
            Append($"Auto-resume skipped, folder not found: {Settings.WatchFolder}");
            return;
        }
        // Only the Id drives uploads; the other fields are fillers because the server is not
        // asked. EventId is non-null here because IsConfigured checked it.
        var saved = new EventDto(Settings.EventId!.Value, Settings.EventName ?? "Saved event", "", null, "Live", 0, 0);
        StartSync(saved, Settings.WatchFolder!);
        Append($"Resumed syncing into \"{saved.Name}\"");
    }

    private void OnUnauthorized(string reason)
    {
        // Marshalled because the event may come from a worker thread, while Unpair touches
        // UI-bound collections.
        Dispatcher.UIThread.Post(() =>
        {
            // Several failing requests can report at once; after the first unpairs, the rest land
            // here and do nothing, so the message is logged once.
            if (!IsPaired)
            {
                return;
            }
            Append("This computer is no longer paired with TalroLin. Your queued photos are safe: pair again and syncing picks up where it left off.");
            Unpair();
        });
    }

    public void MarkPaired(PairResponse response, string serverUrl)
    {
        // The API client is updated before the settings are saved, so requests made from
        // PairingChanged handlers already carry the new token.
        Api.Token = response.DeviceToken;
        Api.BaseUrl = serverUrl;
        Settings.ServerUrl = serverUrl;
        Settings.DeviceToken = response.DeviceToken;
        Settings.AccountName = response.AccountName;
        Settings.Save();
        // Pairing again after an unpair picks syncing up where it left off.
        ResumeIfConfigured();
        PairingChanged?.Invoke();
    }

    public void Unpair()
    {
        // Sync stops before the token is cleared so the worker does not keep sending requests
        // without credentials.
        StopSync();
        Settings.DeviceToken = null;
        Settings.AccountName = null;
        Settings.Save();
        Api.Token = null;
        Events.Clear();
        PairingChanged?.Invoke();
    }

    public void StartSync(EventDto target, string folder)
    {
        // Quiesce both background loops before switching the destination so nothing is
        // uploaded for the old event into the new one.
        Watcher.Stop();
        Worker.Stop();
        // Saved before restarting the loops so a crash right after still resumes into the new
        // event.
        Settings.EventId = target.Id;
        Settings.EventName = target.Name;
        Settings.WatchFolder = folder;
        Settings.Save();
        Queue.CurrentEventId = target.Id;
        Worker.EventId = target.Id;
        Worker.Start();
        // The worker starts before the watcher, so the first files the watcher queues already have
        // a running consumer set to the new event.
        Watcher.Start(folder);
        SyncEvent = target;
        IsSyncing = true;
        SyncStateChanged?.Invoke();
    }

    public void StopSync()
    {
        Watcher.Stop();
        Worker.Stop();
        // SyncEvent stays set after stopping; readers should check IsSyncing.
        IsSyncing = false;
        SyncStateChanged?.Invoke();
    }

    /// <summary>Appends a line to the activity log. Safe from any thread.</summary>
    public void Append(string message) => _pendingLog.Enqueue($"{DateTime.Now:HH:mm:ss}  {message}");

    private void DrainLog()
    {
        // Each line goes to the front, so a batch ends up newest-first in the log.
        while (_pendingLog.TryDequeue(out var line))
        {
            Log.Insert(0, line);
        }
        // The log keeps at most 300 lines; the oldest are dropped from the end.
        while (Log.Count > 300)
        {
            Log.RemoveAt(Log.Count - 1);
        }
    }

    public void Dispose()
    {
        _logTimer.Stop();
        // The worker is stopped before the queue it reads from is disposed.
        Worker.Stop();
        Watcher.Dispose();
        Queue.Dispose();
    }
}
