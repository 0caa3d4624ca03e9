using Avalonia.Headless.XUnit;
using TalroLin.Agent.ViewModels;
using TalroLin.Contracts;

namespace TalroLin.Tests;

public class PhotosTests
{
    /// <summary>
    /// Pairs, adds one event with the given number of photos, opens Photos and waits until the
    /// first page has finished loading.
    /// </summary>
    private static async Task<(MainViewModel Shell, PhotosViewModel Page, EventDto Event)> PhotosPageAsync(Stub stub, int photos)
    {
        var shell = await Harness.PairedShellAsync(stub);
        var ev = stub.State.CreateEvent(new CreateEventRequest("Wedding", null, false, true));
        for (var i = 0; i < photos; i++) stub.State.AddPhoto(ev.Id, $"hash{i}", Harness.Jpeg(i), "image/jpeg");
        shell.NavigateCommand.Execute("photos");
        var page = Assert.IsType<PhotosViewModel>(shell.CurrentPage);
        await Harness.Until(() => page.Photos.Count > 0 && !page.IsBusy);
        return (shell, page, ev);
    }

    [AvaloniaFact]
    public async Task J5_photos_come_200_a_page_and_deleting_two_removes_them_from_the_grid_and_the_server()
    {
        Harness.FreshConfig();
        await using var stub = await Stub.StartAsync();
        // 205 photos make one full page of 200 plus a remainder of 5.
        var (shell, page, ev) = await PhotosPageAsync(stub, 205);
        Assert.Equal(200, page.Photos.Count);
        Assert.True(page.HasMore);
        page.LoadMoreCommand.Execute(null);
        Assert.Equal(205, page.Photos.Count);
        Assert.False(page.HasMore);

        var doomed = page.Photos.Take(2).Select(p => p.Id).ToList();
        page.Photos[0].IsSelected = page.Photos[1].IsSelected = true;
        page.AskDeleteCommand.Execute(null);
        Assert.Equal("Delete these 2 photos? This cannot be undone.", page.ConfirmLabel);
        await page.ConfirmDeleteCommand.ExecuteAsync(null);

        Assert.Equal(203, page.Photos.Count);
        Assert.DoesNotContain(page.Photos, p => doomed.Contains(p.Id));
        Assert.Equal(203, stub.State.Photos(ev.Id)!.Count);
        Assert.Equal("Deleted 2 photos.", page.SelectionLabel);
        shell.Ctx.Dispose();
    }

    [AvaloniaFact]
    public async Task Escape_backs_out_step_by_step_a_partial_delete_reloads_and_a_failed_one_keeps_the_selection()
    {
        Harness.FreshConfig();
        // Not "await using", because the stub is shut down partway through the test.
        var stub = await Stub.StartAsync();
        var (shell, page, ev) = await PhotosPageAsync(stub, 3);

        page.SelectAllCommand.Execute(null);
        page.AskDeleteCommand.Execute(null);
        // The first Escape only closes the confirmation and keeps the selection; the second clears
        // the selection.
        page.EscapeCommand.Execute(null);
        Assert.False(page.IsConfirmingDelete);
        Assert.Equal(3, page.SelectedCount);
        page.EscapeCommand.Execute(null);
        Assert.Equal(0, page.SelectedCount);

        page.Photos[0].IsSelected = page.Photos[1].IsSelected = true;
        // One of the two selected photos is deleted behind the page's back, so the server deletes
        // only 1 of 2 and the page must reload down to 1 photo.
        stub.State.DeletePhotos([page.Photos[0].Id]);
        await page.ConfirmDeleteCommand.ExecuteAsync(null);
        Assert.Equal("Deleted 1 of 2 photos.", page.SelectionLabel);
        Assert.Single(page.Photos);
        Assert.Single(stub.State.Photos(ev.Id)!);

        page.Photos[0].IsSelected = true;
        // With the server gone the delete fails outright, and the selection must survive.
        await stub.DisposeAsync();
        await page.ConfirmDeleteCommand.ExecuteAsync(null);
        Assert.Equal("Could not delete those photos.", page.SelectionLabel);
        Assert.True(page.Photos[0].IsSelected);
        shell.Ctx.Dispose();
    }

    [AvaloniaFact]
    public async Task Switching_back_keeps_the_selected_events_photos_when_the_earlier_answer_comes_last()
    {
        Harness.FreshConfig();
        string? heldPath = null;
        var release = new TaskCompletionSource();
        var served = new TaskCompletionSource();
        // Only the other event's photo request is held until released, so its answer arrives after
        // the first event's.
        await using var stub = await Stub.StartAsync(use: async (http, next) =>
        {
            if (http.Request.Path != heldPath) { await next(http); return; }
            await release.Task;
            await next(http);
            served.SetResult();
        });
        var (shell, page, _) = await PhotosPageAsync(stub, 1);
        var first = page.SelectedEvent!;
        var firstPhotos = page.Photos.Select(p => p.Id).ToList();
        var other = stub.State.CreateEvent(new CreateEventRequest("Party", null, false, true));
        stub.State.AddPhoto(other.Id, "other", Harness.Jpeg(99), "image/jpeg");
        heldPath = $"/api/agent/events/{other.Id}/photos";

        // Switching away and straight back; the late answer for Party must be dropped, not shown.
        page.SelectedEvent = other;
        page.SelectedEvent = first;
        await Harness.Until(() => !page.IsBusy);
        release.SetResult();
        await served.Task;
        // Gives the late answer time to reach the page if it were wrongly applied.
        await Task.Delay(500);

        Assert.Equal(first, page.SelectedEvent);
        Assert.Equal(firstPhotos, page.Photos.Select(p => p.Id));
        shell.Ctx.Dispose();
    }
}
