/*
 * Checks which page the agent opens at start: Start builds a shell and its window, collects the
 * visual types whose names end in View, then closes both. The test starts once over fresh config,
 * then again after a paired shell was made and disposed, so the second start must find its pairing
 * in saved config.
 */
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using TalroLin.Agent.ViewModels;
using TalroLin.Agent.Views;

namespace TalroLin.Tests;

public class StartTests
{
    /// <summary>Opens the main window over a new shell, as App does at start, and lists the page views it shows.</summary>
    private static (MainViewModel Shell, List<Type> Views) Start()
    {
        var shell = new MainViewModel();
        var window = new MainWindow { DataContext = shell };
        window.Show();
        // Runs the queued UI jobs so the bound page view exists before the visual tree is read.
        Dispatcher.UIThread.RunJobs();
        var views = window.GetVisualDescendants().Select(v => v.GetType()).Where(t => t.Name.EndsWith("View")).ToList();
        window.Close();
        shell.Ctx.Dispose();
        return (shell, views);
    }

    [AvaloniaFact]
    public async Task J1_start_shows_pairing_when_unpaired_and_the_dashboard_when_paired()
    {
        Harness.FreshConfig();
        await using var stub = await Stub.StartAsync();

        Assert.Contains(typeof(PairingView), Start().Views);

        (await Harness.PairedShellAsync(stub)).Ctx.Dispose();
        var (shell, views) = Start();
        Assert.Contains(typeof(DashboardView), views);
        Assert.Equal("dashboard", shell.SelectedNav?.Key);
    }
}
