using Avalonia;
using Avalonia.Headless.XUnit;
using Avalonia.Styling;
using TalroLin.Agent.Services;
using TalroLin.Agent.ViewModels;
using TalroLin.Contracts;
using TalroLin.Stub;

namespace TalroLin.Tests;

public class PageTests
{
    [AvaloniaFact]
    public async Task J2_pairing_asks_for_a_code_shows_the_refusal_then_pairs_and_opens_the_dashboard()
    {
        Harness.FreshConfig();
        await using var stub = await Stub.StartAsync();
        var shell = new MainViewModel();
        var page = Assert.IsType<PairingViewModel>(shell.CurrentPage);
        var code = stub.State.PairingCode;

        await page.PairCommand.ExecuteAsync(null);
        Assert.Equal("Enter the code shown on the website.", page.Message);

        page.Code = "WRONG-CODE";
        await page.PairCommand.ExecuteAsync(null);
        Assert.True(page.IsError);
        Assert.Contains("rejected that code", page.Message);
        // A refused code must leave the stub's pairing code unchanged, so the right code still
        // works on the next try.
        Assert.Equal(code, stub.State.PairingCode);

        // The surrounding spaces check that the entered code is trimmed before it is sent.
        page.Code = $" {code} ";
        await page.PairCommand.ExecuteAsync(null);
        Assert.True(shell.IsPaired);
        Assert.Equal("Demo Studio", shell.AccountName);
        Assert.IsType<DashboardViewModel>(shell.CurrentPage);
        // A fresh Load reads the file back, so this proves pairing saved the device token.
        Assert.False(string.IsNullOrEmpty(AgentSettings.Load().DeviceToken));
        shell.Ctx.Dispose();
    }

    [AvaloniaFact]
    public async Task J3_dashboard_shows_the_servers_counts_and_six_recent_events()
    {
        Harness.FreshConfig();
        await using var stub = await Stub.StartAsync();
        var shell = await Harness.PairedShellAsync(stub);
        // Seven events push past the six-item recent list. Events() lists newest first, so Last()
        // is the earliest, "Event 1".
        for (var i = 1; i <= 7; i++) stub.State.CreateEvent(new CreateEventRequest($"Event {i}", null, false, true));
        var first = stub.State.Events().Last();
        stub.State.AddPhoto(first.Id, "h1", Harness.Jpeg(1), "image/jpeg");
        stub.State.SetStatus(first.Id, "Archived");
        stub.State.Join(first.Id, new GuestJoin("Ravi", null, true, true));

        var page = Assert.IsType<DashboardViewModel>(shell.CurrentPage);
        await page.RefreshCommand.ExecuteAsync(null);
        // 7 events minus the 1 archived leaves 6 active; the photo and guest all belong to the
        // archived one and still count.
        Assert.Equal((6, 1, 1, 1), (page.ActiveEvents, page.TotalPhotos, page.MatchedGuests, page.FacesIndexed));
        Assert.Equal(6, page.RecentEvents.Count);
        Assert.Equal("Event 7", page.RecentEvents[0].Name);
        shell.Ctx.Dispose();
    }

    [AvaloniaFact]
    public async Task J4_events_refuses_an_empty_name_creates_one_and_switches_it_between_live_and_archived()
    {
        Harness.FreshConfig();
        await using var stub = await Stub.StartAsync();
        var shell = await Harness.PairedShellAsync(stub);
        shell.NavigateCommand.Execute("events");
        var page = Assert.IsType<EventsViewModel>(shell.CurrentPage);

        await page.CreateCommand.ExecuteAsync(null);
        Assert.Equal("Give the event a name.", page.Message);
        Assert.Empty(stub.State.Events());

        page.NewName = "Gala";
        await page.CreateCommand.ExecuteAsync(null);
        page.Selected = Assert.Single(page.Events);
        Assert.Equal("Archive this event", page.StatusActionLabel);

        // The same command toggles: from Live it archives, from Archived it goes live again.
        await page.GoLiveCommand.ExecuteAsync(null);
        Assert.Equal("Archived", stub.State.Events()[0].Status);
        Assert.Equal("Archived", page.Selected?.Status);
        await page.GoLiveCommand.ExecuteAsync(null);
        Assert.Equal("Live", stub.State.Events()[0].Status);
        shell.Ctx.Dispose();
    }

    [AvaloniaFact]
    public async Task J6_guests_lists_the_guests_of_the_chosen_event()
    {
        Harness.FreshConfig();
        await using var stub = await Stub.StartAsync();
        var shell = await Harness.PairedShellAsync(stub);
        var party = stub.State.CreateEvent(new CreateEventRequest("Party", null, false, true));
        var wedding = stub.State.CreateEvent(new CreateEventRequest("Wedding", null, false, true));
        stub.State.Join(wedding.Id, new GuestJoin("Meera", "+91 1", true, true));
        stub.State.Join(party.Id, new GuestJoin("Ravi", null, false, false));

        shell.NavigateCommand.Execute("guests");
        var page = Assert.IsType<GuestsViewModel>(shell.CurrentPage);
        // No event is picked yet, so the page must choose one itself; the assertion expects
        // Wedding, the later-created event.
        await Harness.Until(() => page.Guests.Count == 1);
        Assert.Equal("Meera", page.Guests[0].DisplayName);

        // Setting SelectedEvent alone must reload the guests, so the list is polled rather than a
        // command awaited.
        page.SelectedEvent = page.Ctx.Events.Single(e => e.Id == party.Id);
        await Harness.Until(() => page.Guests.SingleOrDefault()?.DisplayName == "Ravi");
        shell.Ctx.Dispose();
    }

    [AvaloniaFact]
    public async Task J10_settings_applies_and_keeps_the_theme_and_unpairs_only_when_confirmed()
    {
        Harness.FreshConfig();
        await using var stub = await Stub.StartAsync();
        var shell = await Harness.PairedShellAsync(stub);
        shell.NavigateCommand.Execute("settings");
        var page = Assert.IsType<SettingsViewModel>(shell.CurrentPage);

        // Choosing a theme applies it and saves it at once, with no separate save step.
        page.SelectedTheme = "Dark";
        Assert.Equal(ThemeVariant.Dark, Application.Current!.ActualThemeVariant);
        Assert.Equal("Dark", AgentSettings.Load().Theme);

        page.AskUnpairCommand.Execute(null);
        Assert.True(page.IsConfirmingUnpair);
        // Cancelling must leave the device paired.
        page.CancelUnpairCommand.Execute(null);
        Assert.True(shell.IsPaired);

        page.AskUnpairCommand.Execute(null);
        // Unpairing needs Ask then Confirm; it clears the stored token and returns to the pairing
        // page.
        page.ConfirmUnpairCommand.Execute(null);
        Assert.False(shell.IsPaired);
        Assert.Null(AgentSettings.Load().DeviceToken);
        Assert.IsType<PairingViewModel>(shell.CurrentPage);
        shell.Ctx.Dispose();
    }

    [Fact]
    public void Settings_fall_back_to_the_backup_when_corrupt_and_to_unpaired_defaults_when_both_are_missing()
    {
        var dir = Path.Combine(Harness.FreshConfig(), "TalroLin");
        // With no settings file at all, Load gives unpaired defaults rather than throwing.
        Assert.False(AgentSettings.Load().IsPaired);

        new AgentSettings { DeviceToken = "first", AccountName = "Studio" }.Save();
        // The second save leaves the first in the backup, so corrupting agent.json must fall back
        // to "first".
        new AgentSettings { DeviceToken = "second" }.Save();
        File.WriteAllText(Path.Combine(dir, "agent.json"), "{ not json");
        Assert.Equal("first", AgentSettings.Load().DeviceToken);
    }
}
