/*
 * Drives the sync page. The user picks an event and a folder; Start hands both to the context's
 * background sync, and Stop halts it. A one-second dispatcher timer reads the queue counters off
 * the UI thread and copies them into bindable properties. The timer starts in the constructor and
 * keeps polling until Deactivate detaches it.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Avalonia.Threading;
using TalroLin.Agent.Services;
using TalroLin.Contracts;

namespace TalroLin.Agent.ViewModels;

public partial class SyncViewModel : PageViewModel
{
    private readonly DispatcherTimer _timer;

    [ObservableProperty] private EventDto? selectedEvent;
    [ObservableProperty] private string watchFolder = "";
    [ObservableProperty] private bool isRunning;
    [ObservableProperty] private int pending;
    [ObservableProperty] private int uploaded;
    [ObservableProperty] private int skipped;
    /// <summary>
    /// Changing Failed also notifies HasFailed, which is derived from it.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasFailed))] private int failed;

    public bool HasFailed => Failed > 0;

    public SyncViewModel(AgentContext ctx) : base(ctx)
    {
        WatchFolder = ctx.Settings.WatchFolder ?? "";
        // Reflects a sync that is already running on the context when the page is created.
        IsRunning = ctx.IsSyncing;

        // Poll the queue's counters every second so the page feels live
        // even though the sync loop runs in the background.
        _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _timer.Tick += OnTick;
        _timer.Start();
    }

    public override void Deactivate()
    {
        _timer.Stop();
        // Removing the handler drops the timer's reference to this view model.
        _timer.Tick -= OnTick;
    }

    public override async Task LoadAsync()
    {
        if (Ctx.Events.Count == 0)
            ReplaceEvents(Ctx.Events, await Ctx.Api.GetEventsAsync());

        // ??= keeps an earlier choice. Only an empty selection falls back to the saved event, then
        // to the first event, and it stays null when there are no events.
        SelectedEvent ??= Ctx.Events.FirstOrDefault(e => e.Id == Ctx.Settings.EventId)
                          ?? Ctx.Events.FirstOrDefault();
    }

    [RelayCommand]
    private async Task ChooseFolderAsync()
    {
        // PickFolderAsync is optional; without it, the command does nothing. A blank or null
        // result leaves the folder unchanged.
        if (Ctx.PickFolderAsync is null) return;
        var path = await Ctx.PickFolderAsync();
        if (!string.IsNullOrWhiteSpace(path)) WatchFolder = path;
    }

    [RelayCommand]
    private void Start()
    {
        // Checks run in order: event, then folder text, then folder existence. Only the missing
        // folder is reported as an error.
        if (SelectedEvent is null) { SetMessage("Pick an event first."); return; }
        if (string.IsNullOrWhiteSpace(WatchFolder)) { SetMessage("Choose a folder to watch."); return; }
        if (!Directory.Exists(WatchFolder)) { SetMessage("That folder does not exist. Check the path or click Choose.", true); return; }

        Ctx.StartSync(SelectedEvent, WatchFolder);
        IsRunning = true;
        SetMessage($"Watching for photos into \"{SelectedEvent.Name}\".");
    }

    [RelayCommand]
    private void Stop()
    {
        Ctx.StopSync();
        IsRunning = false;
        SetMessage("Stopped.");
    }

    [RelayCommand]
    private void RetryFailed()
    {
        // RequeueFailed returns how many failed items were put back. Zero gives the
        // nothing-to-retry text, both on the page and through Ctx.Append.
        var n = Ctx.Queue.RequeueFailed();
        SetMessage(n > 0 ? $"Re-queued {n} failed photo(s)." : "Nothing to retry.");
        Ctx.Append(n > 0 ? $"Re-queued {n} failed photo(s)" : "Nothing to retry");
    }

    /// <summary>
    /// Stats runs on a thread-pool thread so a slow queue read does not block the UI. The property
    /// updates after the await resume on the dispatcher thread.
    /// </summary>
    private async void OnTick(object? sender, EventArgs e)
    {
        QueueStats s;
        try
        {
            s = await Task.Run(() => Ctx.Queue.Stats());
        }
        catch
        {
            // ignore a transient failure; the next tick tries again
            return;
        }
        Pending = s.Pending;
        // Queue names map to page names: Done shows as Uploaded, and Duplicate shows as Skipped.
        Uploaded = s.Done;
        Skipped = s.Duplicate;
        Failed = s.Failed;
    }
}
