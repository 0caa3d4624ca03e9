using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TalroLin.Agent.Services;

namespace TalroLin.Agent.ViewModels;

// One nav entry. The glyph is a Segoe MDL2 Assets code point, so it lands
// in the font's private-use area and reads as an icon on Windows.
public record NavItem(string Key, string Title, string Glyph);

public partial class MainViewModel : ViewModelBase
{
    public AgentContext Ctx { get; }

    [ObservableProperty] private ViewModelBase? _currentPage;
    [ObservableProperty] private NavItem? _selectedNav;
    [ObservableProperty] private bool _isPaired;
    [ObservableProperty] private string _accountName = "";
    [ObservableProperty] private string _syncBadge = "Idle";
    [ObservableProperty] private bool _isSyncingBadge;

    public ObservableCollection<NavItem> NavItems { get; } = new()
    {
        new NavItem("dashboard", "Dashboard", "\uE80F"),
        new NavItem("events",    "Events",    "\uE787"),
        new NavItem("photos",    "Photos",    "\uEB9F"),
        new NavItem("guests",    "Guests",    "\uE716"),
        new NavItem("sync",      "Sync",      "\uE8AB"),
        new NavItem("settings",  "Settings",  "\uE713"),
    };

    // Set while we move the selection ourselves, so navigating to a page
    // does not then fire our own navigate.
    private bool _navigating;

    public MainViewModel()
    {
        Ctx = new AgentContext();
        Ctx.PairingChanged += OnPairingChanged;
        // Badge text and flag are set together from the same IsSyncing value so the two never
        // disagree.
        Ctx.SyncStateChanged += () =>
        {
            SyncBadge = Ctx.IsSyncing ? "Syncing" : "Idle";
            IsSyncingBadge = Ctx.IsSyncing;
        };

        IsPaired = Ctx.IsPaired;
        SyncBadge = Ctx.IsSyncing ? "Syncing" : "Idle";
        IsSyncingBadge = Ctx.IsSyncing;
        AccountName = Ctx.Settings.AccountName ?? "";

        // Navigate already sends an unpaired agent to pairing, but going straight there here
        // leaves no nav item selected.
        if (IsPaired) Navigate("dashboard");
        else CurrentPage = new PairingViewModel(Ctx);
    }

    private void OnPairingChanged()
    {
        IsPaired = Ctx.IsPaired;
        AccountName = Ctx.Settings.AccountName ?? "";

        if (IsPaired)
        {
            Navigate("dashboard");
        }
        else
        {
            (CurrentPage as PageViewModel)?.Deactivate();
            // Clearing the selection here triggers no navigation, because OnSelectedNavChanged
            // skips null values.
            SelectedNav = null;
            CurrentPage = new PairingViewModel(Ctx);
        }
    }

    [RelayCommand]
    private void Navigate(string key)
    {
        (CurrentPage as PageViewModel)?.Deactivate();

        // Never send an unpaired agent anywhere but the pairing screen.
        if (!Ctx.IsPaired)
        {
            CurrentPage = new PairingViewModel(Ctx);
            return;
        }

        // Unknown or empty keys fall back to the dashboard.
        PageViewModel page = key switch
        {
            "events" => new EventsViewModel(Ctx),
            "photos" => new PhotosViewModel(Ctx),
            "guests" => new GuestsViewModel(Ctx),
            "sync" => new SyncViewModel(Ctx),
            "settings" => new SettingsViewModel(Ctx),
            _ => new DashboardViewModel(Ctx),
        };

        CurrentPage = page;

        // Raised while the selection is synced to the page just built, so OnSelectedNavChanged
        // does not call Navigate again and rebuild the page it already shows.
        _navigating = true;
        try
        {
            foreach (var item in NavItems)
            {
                // Only assigns when the item differs, so a click on the entry already selected
                // raises no change notification.
                if (item.Key == key && SelectedNav != item)
                {
                    SelectedNav = item;
                    break;
                }
            }
        }
        finally
        {
            // Cleared in finally so a throwing change handler cannot leave clicks on the nav list
            // ignored for good.
            _navigating = false;
        }

        // Fire and forget; SafeLoadAsync turns any load failure into the page's error message
        // instead of an unobserved exception.
        _ = SafeLoadAsync(page);
    }

    private static async Task SafeLoadAsync(PageViewModel page)
    {
        try { await page.LoadAsync(); }
        catch (Exception ex)
        {
            page.IsError = true;
            page.Message = ex.Message;
        }
    }

    partial void OnSelectedNavChanged(NavItem? value)
    {
        // A null selection means nothing is chosen, as while unpaired, and must not navigate.
        if (!_navigating && value is not null)
        {
            Navigate(value.Key);
        }
    }
}

internal static class DeviceName
{
    // Macs report something like "Office-MBP.local", and the bare host
    // name is what the person wants to see in the device list.
    public static string Get()
    {
        var name = Environment.MachineName;
        // The suffix is matched ignoring case; "Office-MBP.local" loses its last six characters
        // and becomes "Office-MBP".
        return name.EndsWith(".local", StringComparison.OrdinalIgnoreCase)
            ? name[..^6]
            : name;
    }
}
