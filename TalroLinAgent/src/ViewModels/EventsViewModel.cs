/*
 * Fetches events from the API, creates new ones and switches the selected event between Live and
 * Archived. LoadAsync refreshes both this page's list and the shared Ctx.Events, and the create
 * and status commands call it after they succeed.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TalroLin.Agent.Services;
using TalroLin.Contracts;

namespace TalroLin.Agent.ViewModels;

public partial class EventsViewModel : PageViewModel
{
    /// <summary>
    /// Each selection change also raises a change for StatusActionLabel, so the button text follows
    /// the selected event.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(StatusActionLabel))] private EventDto? _selected;
    [ObservableProperty] private ObservableCollection<EventDto> _events = new();

    [ObservableProperty] private string _newName = "";
    [ObservableProperty] private bool _newFullGallery;
    [ObservableProperty] private bool _newAllowGuestUploads = true;

    public EventsViewModel(AgentContext ctx) : base(ctx) { }

    public string StatusActionLabel => Selected?.Status switch
    {
        "Live" => "Archive this event",
        "Draft" or "Archived" => "Go live",
        _ => "Go live / Archive"
    };

    public override async Task LoadAsync()
    {
        IsBusy = true;
        // The Id is kept because the reloaded list holds new objects; if that event is gone,
        // Selected becomes null.
        var keep = Selected?.Id;
        var list = await Ctx.Api.GetEventsAsync();
        Events = new ObservableCollection<EventDto>(list);
        ReplaceEvents(Ctx.Events, list);
        Selected = keep is null ? null : list.FirstOrDefault(e => e.Id == keep);
        IsBusy = false;
    }

    [RelayCommand] private Task Refresh() => LoadAsync();

    [RelayCommand]
    private async Task CreateAsync()
    {
        if (string.IsNullOrWhiteSpace(NewName)) { SetMessage("Give the event a name.", isError: false); return; }
        IsBusy = true;
        var ev = await Ctx.Api.CreateEventAsync(new CreateEventRequest(NewName.Trim(), null, NewFullGallery, NewAllowGuestUploads));
        IsBusy = false;
        if (ev is null) { SetMessage("Could not create the event.", isError: true); return; }
        SetMessage($"Created \"{ev.Name}\".", isError: false);
        NewName = "";
        await LoadAsync();
    }

    [RelayCommand]
    private async Task GoLiveAsync()
    {
        if (Selected is null) { SetMessage("Pick an event first.", isError: false); return; }
        // Any status other than Live, Draft included, moves to Live.
        var next = Selected.Status == "Live" ? "Archived" : "Live";
        // The name is read before LoadAsync can replace Selected.
        var name = Selected.Name;
        var ok = await Ctx.Api.SetStatusAsync(Selected.Id, next);
        if (ok) { await LoadAsync(); SetMessage($"\"{name}\" is now {next}.", isError: false); }
        else SetMessage("Could not change the status.", isError: true);
    }
}
