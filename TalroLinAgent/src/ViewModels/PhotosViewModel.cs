using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TalroLin.Contracts;
using TalroLin.Agent.Services;

namespace TalroLin.Agent.ViewModels;

/// <summary>Photos for one event, grid-browsed in pages: 200 thumbnails at a time, pulled through the website API.</summary>
public partial class PhotosViewModel : PageViewModel
{
    private const int PageSize = 200;        // thumbnails fetched and rendered per page
    private const int ThumbDecodeWidth = 264; // thumbnail px width; 2x the 132px tile, decoded off-thread

    private List<PhotoItem> _all = new();    // every photo of the event
    private Guid? _shownEventId;             // which event the grid is showing, to tell a refresh from a new event
    private CancellationTokenSource? _thumbCts;
    [ObservableProperty] private EventDto? _selectedEvent;
    [ObservableProperty] private ObservableCollection<PhotoItem> _photos = new();
    [ObservableProperty] private bool _hasMore;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasSelection)), NotifyPropertyChangedFor(nameof(SelectionLabel))] private int _selectedCount;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(SelectionLabel))] private string _notice = "";
    /// <summary>True while the second, confirming click on Delete selected is pending.</summary>
    [ObservableProperty] private bool _isConfirmingDelete;

    public bool HasSelection => SelectedCount > 0;
    public string SelectionLabel => Notice.Length > 0 ? Notice
        : SelectedCount switch { 0 => "Click photos to select them.", 1 => "1 photo selected.", _ => $"{SelectedCount} photos selected." };
    public string ConfirmLabel => SelectedCount == 1
        ? "Delete this photo? This cannot be undone."
        : $"Delete these {SelectedCount} photos? This cannot be undone.";
    /// <summary>
    /// Any change in selection replaces a stale message with the live count.
    /// </summary>
    partial void OnSelectedCountChanged(int value) { Notice = ""; }

    public PhotosViewModel(AgentContext ctx) : base(ctx) { }

    public override async Task LoadAsync()
    {
        if (Ctx.Events.Count == 0)
            ReplaceEvents(Ctx.Events, await Ctx.Api.GetEventsAsync());
        if (SelectedEvent is null)
        {
            SelectedEvent = Ctx.Events.FirstOrDefault(e => e.Id == Ctx.Settings.EventId) ?? Ctx.Events.FirstOrDefault();
            // Setting SelectedEvent already starts LoadPhotosAsync through OnSelectedEventChanged;
            // loading again here would fetch the photos twice.
            if (SelectedEvent is not null) return;   // the selection change already loads the photos
        }
        await LoadPhotosAsync();
    }

    public override void Deactivate() => _thumbCts?.Cancel();   // let the backfill stop at the next photo

    partial void OnSelectedEventChanged(EventDto? value) => _ = LoadPhotosAsync();

    /// <summary>Loads the selected event, keeping the scroll position and every still-held thumbnail when it is the same event, re-synced from site: photos added or removed,
    /// counts changed. A different event, or no event, starts fresh.</summary>
    private async Task LoadPhotosAsync()
    {
        // Stops the previous event's thumbnail backfill before the list is replaced.
        _thumbCts?.Cancel();
        if (SelectedEvent is null)
        {
            // Unsubscribing keeps dropped items from calling back into this view model.
            foreach (var old in _all) old.PropertyChanged -= OnPhotoPropertyChanged;
            _all = new List<PhotoItem>();
            Photos = new();
            HasMore = false;
            RecountSelection();
            return;
        }

        IsBusy = true;
        IsConfirmingDelete = false;
        var ev = SelectedEvent;
        var dtos = await Ctx.Api.GetPhotosAsync(ev.Id);
        // Another event was picked while this answer was on its way; that event's own load fills the grid.
        if (ev != SelectedEvent) { IsBusy = false; return; }
        var refreshing = _shownEventId == ev.Id;
        // On a refresh of the same event, keep at least as many photos as are shown now, so the
        // grid does not shrink back to one page and lose the scroll position. Example: 600 shown
        // gives a page of 600; a new event gets 200.
        var pageSize = refreshing ? Math.Max(PageSize, Photos.Count) : PageSize;
        _shownEventId = ev.Id;

        // rebuild the full ordered list, reusing the PhotoItem and its decoded thumbnail for every photo still present
        var oldById = new Dictionary<Guid, PhotoItem>();
        foreach (var p in _all) { p.PropertyChanged -= OnPhotoPropertyChanged; oldById[p.Id] = p; }
        var fresh = new List<PhotoItem>(dtos.Count);
        foreach (var d in dtos)
        {
            var item = new PhotoItem(d);
            // A kept photo carries over its decoded thumbnail and its tick, so a refresh neither
            // refetches images nor loses the selection. The new item is subscribed below only
            // after this copy, so copying IsSelected does not trigger a recount per photo.
            if (oldById.Remove(d.Id, out var prev)) { item.Image = prev.Image; item.IsSelected = prev.IsSelected; }
            item.PropertyChanged += OnPhotoPropertyChanged;
            fresh.Add(item);
        }
        // Whatever is left in the map was not in the site's list, so nothing references these
        // items any more and their bitmaps can be freed.
        foreach (var gone in oldById.Values) gone.Image?.Dispose();   // removed photos free their decoded memory
        _all = fresh;
        Photos = new ObservableCollection<PhotoItem>(_all.Take(pageSize));
        HasMore = _all.Count > Photos.Count;
        RecountSelection();
        SetMessage(_all.Count == 0 ? "No photos yet. Use Sync to upload from a folder." : "", false);
        IsBusy = false;
        _ = FetchThumbsAsync();
    }

    /// <summary>Fetches the still-missing thumbnails for the loaded photos, four at a time. Cancels any fetch already
    /// running first, so a new page or view gets the freed bandwidth instead of queueing behind old requests.</summary>
    private async Task FetchThumbsAsync()
    {
        _thumbCts?.Cancel();
        var cts = new CancellationTokenSource();
        _thumbCts = cts;
        // Only shown photos without an image are fetched, so items reused from a refresh are not
        // downloaded again.
        var missing = Photos.Where(p => p.Image is null).ToList();
        if (missing.Count == 0) return;
        try
        {
            await Parallel.ForEachAsync(missing, new ParallelOptions { MaxDegreeOfParallelism = 4, CancellationToken = cts.Token }, async (item, ct) =>
            {
                var bytes = await Ctx.Api.GetThumbAsync(item.Id, ct);   // nullable on 4G; an honest gap is fine
                if (bytes is null) return;
                try
                {
                    // decode on this worker thread at thumb size, so the UI thread never decodes full-size
                    // while scrolling
                    var bmp = Avalonia.Media.Imaging.Bitmap.DecodeToWidth(new MemoryStream(bytes),
                        ThumbDecodeWidth, Avalonia.Media.Imaging.BitmapInterpolationMode.HighQuality);
                    // A cancelled fetch may still finish decoding; its bitmap is dropped here so a
                    // stale image is never posted to an item of a view that has moved on.
                    if (ct.IsCancellationRequested) { bmp.Dispose(); return; }
                    // Image is bound to the grid, so it is set on the UI thread; the decode itself
                    // stays on this worker.
                    Avalonia.Threading.Dispatcher.UIThread.Post(() => item.Image = bmp);
                }
                catch { /* unreadable bytes: keep the placeholder */ }
            });
        }
        catch (OperationCanceledException) { }   // new page or event, or leaving the tab: stop
    }

    [RelayCommand]
    private void LoadMore()
    {
        // Appends the next page from the already-loaded list; no request to the site is made
        // except for thumbnails.
        foreach (var item in _all.Skip(Photos.Count).Take(PageSize)) Photos.Add(item);
        HasMore = _all.Count > Photos.Count;
        _ = FetchThumbsAsync();
    }

    /// <summary>A ticked or unticked photo updates the selection count.</summary>
    private void OnPhotoPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    { if (e.PropertyName == nameof(PhotoItem.IsSelected)) RecountSelection(); }

    private void RecountSelection()
    {
        // Only shown photos count, so the number matches what the user can see and what
        // ConfirmDeleteAsync will delete, even if hidden photos in _all kept a tick from a
        // refresh.
        SelectedCount = Photos.Count(p => p.IsSelected);
        // With nothing selected there is nothing to confirm, so a pending confirmation is
        // withdrawn.
        if (SelectedCount == 0) IsConfirmingDelete = false;
        // ConfirmLabel has no backing field of its own, so it is raised by hand whenever the count
        // may have changed.
        OnPropertyChanged(nameof(ConfirmLabel));
    }
    [RelayCommand] private Task Refresh() => LoadPhotosAsync();
    [RelayCommand] private void SelectAll() { foreach (var p in Photos) p.IsSelected = true; }
    [RelayCommand] private void ClearSelection() { foreach (var p in Photos) p.IsSelected = false; }

    /// <summary>Escape backs out one step: the confirmation step first, then the selection.</summary>
    [RelayCommand]
    private void Escape()
    {
        if (IsConfirmingDelete) { IsConfirmingDelete = false; return; }
        ClearSelection();
    }

    /// <summary>First click on Delete selected: nothing has happened yet, so ask.</summary>
    [RelayCommand]
    private void AskDelete()
    {
        if (SelectedCount == 0) { Notice = "Click the photos you want to delete first."; return; }
        IsConfirmingDelete = true;
    }
    [RelayCommand] private void CancelDelete() => IsConfirmingDelete = false;

    /// <summary>
    /// Deletes the selected photos through the website. When the site reports a different count than
    /// asked for, the list is reloaded from the site instead of trimmed locally.
    /// </summary>
    [RelayCommand]
    private async Task ConfirmDeleteAsync()
    {
        var doomed = Photos.Where(p => p.IsSelected).ToList();
        if (doomed.Count == 0) { IsConfirmingDelete = false; return; }
        IsBusy = true;
        var deleted = await Ctx.Api.DeletePhotosAsync(doomed.Select(p => p.Id).ToList());
        IsBusy = false;
        IsConfirmingDelete = false;
        // A negative count means the request failed; the selection and the grid stay as they were.
        if (deleted < 0) { Notice = "Could not delete those photos."; return; }
        if (deleted != doomed.Count)
        {
            // A differing count means the local selection no longer matches the site, so the list
            // is rebuilt from the site instead of removing items locally.
            await LoadPhotosAsync();                              // some were already gone; take the site's word for it
            // Notice is set after the reload because the reload recounts the selection, and a
            // count change clears Notice.
            Notice = $"Deleted {deleted} of {doomed.Count} photos.";
            Ctx.Append($"Deleted {deleted} of {doomed.Count} photo(s) from \"{SelectedEvent?.Name}\"");
            return;
        }
        foreach (var p in doomed)
        {
            p.PropertyChanged -= OnPhotoPropertyChanged;
            Photos.Remove(p);
            _all.Remove(p);
            p.Image?.Dispose();
        }
        HasMore = _all.Count > Photos.Count;
        RecountSelection();
        if (_all.Count == 0) SetMessage("No photos yet. Use Sync to upload from a folder.", false);
        // Set last for the same reason: RecountSelection above clears Notice when the count
        // changes.
        Notice = $"Deleted {deleted} photo{(deleted == 1 ? "" : "s")}.";
        Ctx.Append($"Deleted {deleted} photo(s) from \"{SelectedEvent?.Name}\"");
    }
}
