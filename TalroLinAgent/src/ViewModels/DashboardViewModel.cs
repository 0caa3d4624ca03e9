/*
 * Fills the dashboard page by fetching summary counts and the event list through the shared
 * context's API. The counts go into the stat properties, and the full event list is mirrored into
 * the context's shared collection. The first six events become the recent list, and Refresh reruns
 * the same load.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TalroLin.Agent.Services;
using TalroLin.Contracts;

namespace TalroLin.Agent.ViewModels;

public partial class DashboardViewModel : PageViewModel
{
    public DashboardViewModel(AgentContext ctx) : base(ctx) { }

    // Backing the stat cards. Zero until the first successful load, and
    // left unchanged if the dashboard call returns nothing.
    [ObservableProperty] private int _activeEvents;
    [ObservableProperty] private int _totalPhotos;
    [ObservableProperty] private int _matchedGuests;
    [ObservableProperty] private int _facesIndexed;

    [ObservableProperty] private ObservableCollection<EventDto> _recentEvents = new();

    public override async Task LoadAsync()
    {
        IsBusy = true;
        var dash = await Ctx.Api.GetDashboardAsync();
        if (dash is not null)
        {
            ActiveEvents = dash.ActiveEvents;
            TotalPhotos = dash.TotalPhotos;
            MatchedGuests = dash.MatchedGuests;
            FacesIndexed = dash.FacesIndexed;
        }

        var events = await Ctx.Api.GetEventsAsync();
        // ReplaceEvents leaves Ctx.Events untouched when the fetched list is sequence-equal, so
        // views bound to it are not reset on an unchanged reload.
        ReplaceEvents(Ctx.Events, events);
        RecentEvents = new ObservableCollection<EventDto>(events.Take(6));
        // An empty string clears the hint left by an earlier empty load.
        SetMessage(events.Count == 0 ? "No events yet. Create one from the Events page." : "");
        IsBusy = false;
    }

    [RelayCommand]
    private Task Refresh() => LoadAsync();
}
