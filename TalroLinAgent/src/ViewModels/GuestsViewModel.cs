/*
 * Shows the guest list for one event. LoadAsync fills the shared event list if it is empty and
 * picks a default event. Every change of SelectedEvent, and the Refresh command, then reloads that
 * event's guests from the API into a fresh collection.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TalroLin.Agent.Services;
using TalroLin.Contracts;

namespace TalroLin.Agent.ViewModels;

public partial class GuestsViewModel : PageViewModel
{
    [ObservableProperty] private EventDto? selectedEvent;
    [ObservableProperty] private ObservableCollection<GuestDto> guests = new();

    public GuestsViewModel(AgentContext ctx) : base(ctx) { }

    public override async Task LoadAsync()
    {
        // Events are kept on the shared context, so this page reuses a list that is already loaded
        // instead of calling the API again.
        if (Ctx.Events.Count == 0)
            ReplaceEvents(Ctx.Events, await Ctx.Api.GetEventsAsync());

        if (SelectedEvent is null)
        {
            // Prefer the user's "current event" if it is set.
            SelectedEvent = Ctx.Events.FirstOrDefault(e => e.Id == Ctx.Settings.EventId) ?? Ctx.Events.FirstOrDefault();
            if (SelectedEvent is not null) return;   // OnSelectedEventChanged will fire LoadGuestsAsync.
        }
        await LoadGuestsAsync();
    }

    private async Task LoadGuestsAsync()
    {
        if (SelectedEvent is null) { Guests.Clear(); return; }
        IsBusy = true;
        // The selected event is captured before the await so the check below can compare it with
        // whatever is selected when the answer arrives.
        var ev = SelectedEvent;
        var list = await Ctx.Api.GetGuestsAsync(ev.Id);
        // Another event was picked while this answer was on its way; that event's own load fills the list.
        if (ev != SelectedEvent) { IsBusy = false; return; }
        // A new collection replaces the old one, so the generated Guests property raises a single
        // change notification for the whole list.
        Guests = new ObservableCollection<GuestDto>(list);
        SetMessage(Guests.Count == 0 ? "No guests have opened this event yet." : "");
        IsBusy = false;
    }

    [RelayCommand]
    private Task Refresh() => LoadGuestsAsync();

    partial void OnSelectedEventChanged(EventDto? value) => LoadGuestsAsync();
}
