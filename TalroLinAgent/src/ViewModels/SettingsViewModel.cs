/*
 * Backs the settings page. Read-only properties show account, server, machine, version and
 * data-folder details. A theme choice is applied and saved as soon as it changes. Unpairing goes
 * through a two-step confirm flag, and two commands hand a URL or a folder to the operating system
 * shell.
 */
using System.Diagnostics;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TalroLin.Agent.Services;

namespace TalroLin.Agent.ViewModels;

public partial class SettingsViewModel : PageViewModel
{
    [ObservableProperty] private string selectedTheme;
    [ObservableProperty] private bool isConfirmingUnpair;

    /// <summary>
    /// Shows a dash when no account name is stored.
    /// </summary>
    public string AccountName => Ctx.Settings.AccountName ?? "-";
    public string ServerUrl => Ctx.Settings.ServerUrl;
    public string MachineName => DeviceName.Get();
    /// <summary>
    /// ToString(3) keeps major.minor.build; with no version, the page shows 0.0.0.
    /// </summary>
    public string AppVersion => typeof(App).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";
    public string DataFolder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TalroLin");
    public string[] Themes => ThemeVariants.All;

    public SettingsViewModel(AgentContext ctx) : base(ctx)
    {
        // Assigning the field rather than the property skips OnSelectedThemeChanged, so building
        // the page does not re-apply or re-save the stored theme.
        selectedTheme = ctx.Settings.Theme;
    }

    partial void OnSelectedThemeChanged(string value)
    {
        // Switching is instant and persisted; no restart required.
        ThemeVariants.Apply(value);
        Ctx.Settings.Theme = value;
        Ctx.Settings.Save();
    }

    [RelayCommand]
    private void AskUnpair() => IsConfirmingUnpair = true;

    [RelayCommand]
    private void CancelUnpair() => IsConfirmingUnpair = false;

    [RelayCommand]
    private void ConfirmUnpair()
    {
        // The flag is cleared first so the confirmation prompt closes before the context unpairs.
        IsConfirmingUnpair = false;
        Ctx.Unpair();
        SetMessage("This computer has been unpaired.");
    }

    [RelayCommand]
    private void OpenWebApp()
    {
        try
        {
            // UseShellExecute lets the shell open the URL with its default handler. A failure to
            // start is turned into an error message instead of escaping the command.
            Process.Start(new ProcessStartInfo(Ctx.Settings.ServerUrl) { UseShellExecute = true });
        }
        catch (Exception ex) { SetMessage(ex.Message, true); }
    }

    [RelayCommand]
    private void OpenDataFolder()
    {
        try
        {
            // The shell opens the folder itself rather than trying to run it as a program.
            Process.Start(new ProcessStartInfo { FileName = DataFolder, UseShellExecute = true });
        }
        catch (Exception ex) { SetMessage(ex.Message, true); }
    }
}
