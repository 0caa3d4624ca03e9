/*
 * Exercises folder sync end to end against a local stub server, and the upload queue and worker on
 * their own. SyncingShellAsync pairs a shell, creates an event through the API, navigates to the
 * sync page, waits for that event to be selected and starts watching a folder. The journey tests
 * then put files in that folder and wait on the page's counters, the queue's stats or the context
 * log. The lower tests build an UploadQueue over a fresh database and an UploadWorker that shares
 * it. They feed ready rows through EnqueueMany and observe retries, failures and the Unauthorized
 * event.
 */
using System.Collections.Concurrent;
using Avalonia.Headless.XUnit;
using TalroLin.Agent.Services;
using TalroLin.Agent.ViewModels;
using TalroLin.Contracts;

namespace TalroLin.Tests;

public class SyncTests
{
    private static async Task<(MainViewModel Shell, EventDto Event, SyncViewModel Page)> SyncingShellAsync(Stub stub, string folder)
    {
        var shell = await Harness.PairedShellAsync(stub);
        var ev = (await shell.Ctx.Api.CreateEventAsync(new CreateEventRequest("Wedding", null, false, true)))!;
        shell.NavigateCommand.Execute("sync");
        var page = Assert.IsType<SyncViewModel>(shell.CurrentPage);
        // Events load asynchronously, so the selection is polled until it lands on the new event;
        // starting before that would find no event picked.
        await Harness.Until(() => page.SelectedEvent?.Id == ev.Id);
        page.WatchFolder = folder;
        page.StartCommand.Execute(null);
        // If Start refused, the page's message becomes the assertion's failure text.
        Assert.True(page.IsRunning, page.Message);
        return (shell, ev, page);
    }

    [AvaloniaFact]
    public async Task J7_sync_uploads_each_photo_in_the_folder_once_and_counts_a_copy_as_already_there()
    {
        Harness.FreshConfig();
        await using var stub = await Stub.StartAsync();
        var folder = Harness.TempFolder();
        // Two photos whose extensions differ only in case, plus a text file; waiting for exactly
        // two uploads expects both photos taken and the text file ignored.
        File.WriteAllBytes(Path.Combine(folder, "a.jpg"), Harness.Jpeg(1));
        File.WriteAllBytes(Path.Combine(folder, "b.JPG"), Harness.Jpeg(2));
        File.WriteAllText(Path.Combine(folder, "notes.txt"), "not a photo");

        var (shell, ev, page) = await SyncingShellAsync(stub, folder);
        await Harness.Until(() => page.Uploaded == 2);
        // c.jpg has new bytes, while "a copy.jpg" repeats a.jpg's bytes, so it counts as Skipped
        // and the server still ends with three photos.
        File.WriteAllBytes(Path.Combine(folder, "c.jpg"), Harness.Jpeg(3));
        File.Copy(Path.Combine(folder, "a.jpg"), Path.Combine(folder, "a copy.jpg"));
        await Harness.Until(() => page is { Uploaded: 3, Skipped: 1, Pending: 0 });

        Assert.Equal(3, stub.State.Photos(ev.Id)!.Count);
        Assert.Equal(0, page.Failed);
        await Harness.Until(() => shell.Ctx.Log.Any(l => l.EndsWith("Already there: a copy.jpg")));
        page.StopCommand.Execute(null);
        // Stopping from the page also clears the shared context's syncing flag.
        Assert.False(shell.Ctx.IsSyncing);
        shell.Ctx.Dispose();
    }

    [AvaloniaFact]
    public async Task J7_sync_prompts_for_an_event_a_folder_and_a_folder_that_exists()
    {
        Harness.FreshConfig();
        await using var stub = await Stub.StartAsync();
        var shell = await Harness.PairedShellAsync(stub);
        // Built directly rather than through navigation, so no event is preselected and each Start
        // call stops at the next prompt in turn.
        var page = new SyncViewModel(shell.Ctx);
        page.StartCommand.Execute(null);
        Assert.Equal("Pick an event first.", page.Message);
        page.SelectedEvent = stub.State.CreateEvent(new CreateEventRequest("Wedding", null, false, true));
        page.StartCommand.Execute(null);
        Assert.Equal("Choose a folder to watch.", page.Message);
        // A path that does not exist sets the error flag instead of starting sync.
        page.WatchFolder = "/no/such/folder";
        page.StartCommand.Execute(null);
        Assert.True(page.IsError);
        Assert.False(shell.Ctx.IsSyncing);
        page.Deactivate();
        shell.Ctx.Dispose();
    }

    [AvaloniaFact]
    public async Task J8_a_restart_resumes_into_the_saved_event_and_folder_and_uploads_what_came_meanwhile()
    {
        Harness.FreshConfig();
        await using var stub = await Stub.StartAsync();
        var folder = Harness.TempFolder();
        File.WriteAllBytes(Path.Combine(folder, "a.jpg"), Harness.Jpeg(1));
        var (shell, ev, page) = await SyncingShellAsync(stub, folder);
        await Harness.Until(() => page.Uploaded == 1);
        // Ends the first session; the event and folder stay saved in config for the next shell.
        page.Deactivate();
        shell.Ctx.Dispose();

        // Written while nothing runs, so only the resumed session can pick it up.
        File.WriteAllBytes(Path.Combine(folder, "b.jpg"), Harness.Jpeg(2));
        shell = new MainViewModel();
        // A new shell resumes syncing from config with no user action.
        Assert.True(shell.Ctx.IsSyncing);
        Assert.Equal(ev.Id, shell.Ctx.SyncEvent?.Id);
        // The queue records Done only once the server's answer is back, so it is waited on, not the server.
        await Harness.Until(() => shell.Ctx.Queue.Stats() == new QueueStats(0, 2, 0, 0));
        Assert.Equal(2, stub.State.Photos(ev.Id)!.Count);
        shell.Ctx.Dispose();
    }

    [AvaloniaFact]
    public async Task J9_a_revoked_device_unpairs_once_keeps_its_queue_and_uploads_it_after_pairing_again()
    {
        Harness.FreshConfig();
        var stub = await Stub.StartAsync();
        var folder = Harness.TempFolder();
        var (shell, ev, page) = await SyncingShellAsync(stub, folder);
        // With the server down, the upload fails as a network error, so a.jpg is retried rather
        // than failed.
        await stub.DisposeAsync();
        File.WriteAllBytes(Path.Combine(folder, "a.jpg"), Harness.Jpeg(1));
        await Harness.Until(() => shell.Ctx.Log.Any(l => l.Contains("Retrying a.jpg")));
        await using var restarted = await Stub.StartAsync(stub.Url);

        // Two concurrent calls that are both refused; after the pause, a single "no longer paired"
        // log line shows the refusals unpaired the shell only once.
        await Task.WhenAll(shell.Ctx.Api.GetEventsAsync(), shell.Ctx.Api.GetDashboardAsync());
        await Harness.Until(() => !shell.IsPaired);
        await Task.Delay(300);
        Assert.Single(shell.Ctx.Log, l => l.Contains("no longer paired"));
        Assert.IsType<PairingViewModel>(shell.CurrentPage);
        // The photo queued before unpairing is still pending.
        Assert.Equal(1, shell.Ctx.Queue.Stats().Pending);

        restarted.State.CreateEvent(new CreateEventRequest(ev.Name, ev.Date, false, true));
        var pairing = (PairingViewModel)shell.CurrentPage!;
        pairing.Code = restarted.State.PairingCode;
        await pairing.PairCommand.ExecuteAsync(null);
        // The photo kept in the queue reaches the new server once the device is paired again.
        await Harness.Until(() => restarted.State.Photos(ev.Id)!.Count == 1);
        page.Deactivate();
        shell.Ctx.Dispose();
    }

    /// <summary>A queue and worker on their own, as AgentContext joins them, with the worker's log kept.</summary>
    private static (UploadQueue Queue, UploadWorker Worker, ConcurrentQueue<string> Log) Worker(TalroLinApi api, Guid eventId)
    {
        var log = new ConcurrentQueue<string>();
        // Each call gets a fresh config folder and so an empty database; the queue and the worker
        // are given the same event id.
        var queue = new UploadQueue(Path.Combine(Harness.FreshConfig(), "queue.db")) { CurrentEventId = eventId };
        return (queue, new UploadWorker(queue, api, log.Enqueue) { EventId = eventId }, log);
    }

    private static string Photo(string folder, string name, byte[] bytes)
    {
        var path = Path.Combine(folder, name);
        File.WriteAllBytes(path, bytes);
        return path;
    }

    /// <summary>
    /// Builds the (path, size, write-time ticks) tuple that EnqueueMany takes, read from the file
    /// as it now is on disk.
    /// </summary>
    private static (string, long, long) Ready(string path) => (path, new FileInfo(path).Length, File.GetLastWriteTimeUtc(path).Ticks);

    [Fact]
    public void The_queue_takes_a_file_again_only_when_its_size_or_write_time_changed_and_survives_reopening()
    {
        var db = Path.Combine(Harness.FreshConfig(), "queue.db");
        var eventId = Guid.NewGuid();
        using (var queue = new UploadQueue(db))
        {
            Assert.Equal(2, queue.EnqueueMany([("/p/A.jpg", 10, 1), ("/p/b.jpg", 20, 2)]));
            // Rows enqueued before any event is set get this event here, so the calls below
            // compare against them.
            queue.AssignEventToUnscopedRows(eventId);
            queue.CurrentEventId = eventId;
            // Same path in another case, with the same size and time, is already known, so nothing
            // is added.
            Assert.Equal(0, queue.EnqueueMany([("/p/a.JPG", 10, 1)]));
            // a.jpg with write time 5 instead of 1 is taken again, while b.jpg is unchanged, so
            // the count is 1.
            Assert.Equal(1, queue.EnqueueMany([("/p/a.jpg", 10, 5), ("/p/b.jpg", 20, 2)]));
        }
        using var reopened = new UploadQueue(db) { CurrentEventId = eventId };
        // Keys come back upper-cased, and the latest size and time (10, 5) survive reopening.
        Assert.Equal((10L, 5L), reopened.KnownFiles()["/P/A.JPG"]);
        // Still two rows in all: the changed a.jpg was taken again in place rather than added as a
        // third.
        Assert.Equal(new QueueStats(2, 0, 0, 0), reopened.Stats());
    }

    [Fact]
    public async Task A_transient_failure_is_retried_with_a_pause_then_marked_failed()
    {
        // Nothing listens on port 9 of this machine, so each upload fails as a network error does.
        var api = new TalroLinApi(new HttpClient()) { BaseUrl = "http://127.0.0.1:9", Token = "t" };
        var (queue, worker, log) = Worker(api, Guid.NewGuid());
        queue.EnqueueMany([Ready(Photo(Harness.TempFolder(), "a.jpg", Harness.Jpeg(1)))]);
        worker.Start();
        await Harness.Until(() => queue.Stats().Failed == 1);
        worker.Stop();
        // Three attempts in all: two are logged as retries, then the file is marked failed.
        Assert.Equal(2, log.Count(l => l.StartsWith("Retrying a.jpg")));
        Assert.Contains(log, l => l.StartsWith("Failed a.jpg after 3 attempts"));
        queue.Dispose();
    }

    [Fact]
    public async Task A_rejected_file_fails_at_once_the_next_one_still_goes_up_and_retry_failed_requeues_it()
    {
        await using var stub = await Stub.StartAsync();
        var api = new TalroLinApi(new HttpClient()) { BaseUrl = stub.Url };
        api.Token = (await api.PairAsync(stub.State.PairingCode, "test")).Response!.DeviceToken;
        var ev = stub.State.CreateEvent(new CreateEventRequest("Wedding", null, false, true));
        var (queue, worker, log) = Worker(api, ev.Id);
        var folder = Harness.TempFolder();
        // bad.jpg holds text, so the server rejects it; it fails at once and good.jpg still
        // uploads, giving stats (0, 1, 0, 1).
        queue.EnqueueMany([Ready(Photo(folder, "bad.jpg", "text"u8.ToArray())), Ready(Photo(folder, "good.jpg", Harness.Jpeg(1)))]);
        worker.Start();
        await Harness.Until(() => queue.Stats() == new QueueStats(0, 1, 0, 1));
        worker.Stop();
        Assert.Single(log, l => l.StartsWith("Failed bad.jpg"));

        // Moves the one failed row back to pending, so the stats become (1, 1, 0, 0).
        Assert.Equal(1, queue.RequeueFailed());
        Assert.Equal(new QueueStats(1, 1, 0, 0), queue.Stats());
        queue.Dispose();
    }

    [Fact]
    public async Task A_refused_device_parks_the_worker_raises_unauthorized_and_keeps_the_file_pending()
    {
        await using var stub = await Stub.StartAsync();
        // The stub does not know this token, so it answers 401.
        var api = new TalroLinApi(new HttpClient()) { BaseUrl = stub.Url, Token = "revoked" };
        var (queue, worker, _) = Worker(api, Guid.NewGuid());
        var reasons = new ConcurrentQueue<string>();
        worker.Unauthorized += reasons.Enqueue;
        var folder = Harness.TempFolder();
        queue.EnqueueMany([Ready(Photo(folder, "a.jpg", Harness.Jpeg(1))), Ready(Photo(folder, "b.jpg", Harness.Jpeg(2)))]);
        worker.Start();
        await Harness.Until(() => !reasons.IsEmpty);
        // Waits past the point where further attempts would come, then checks the worker raised
        // Unauthorized once and left both files pending.
        await Task.Delay(1500);
        Assert.Contains("(401)", Assert.Single(reasons));
        Assert.Equal(new QueueStats(2, 0, 0, 0), queue.Stats());
        worker.Stop();
        queue.Dispose();
    }
}
