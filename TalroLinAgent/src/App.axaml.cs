/*
 * Builds the view model and main window for the desktop lifetime and applies the saved theme. On
 * macOS it keeps the process alive when the window is closed, and shows the window again when the
 * Dock icon is clicked. The about handler opens the configured server address with the system
 * shell.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Themes.Fluent;
using TalroLin.Agent.ViewModels;
using TalroLin.Agent.Views;

namespace TalroLin.Agent;

public class App : Avalonia.Application
{
    /// <summary>
    /// Set only under the classic desktop lifetime, so it can stay null and the about handler falls
    /// back to a local address.
    /// </summary>
    private MainViewModel? _vm;

    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            _vm = new MainViewModel();
            // The theme is applied before the window is built.
            RequestedThemeVariant = ThemeVariants.From(_vm.Ctx.Settings.Theme);
            var window = new MainWindow { DataContext = _vm };
            desktop.MainWindow = window;

            if (OperatingSystem.IsMacOS())
            {
                ConfigureMacLifetime(desktop, window);
            }
        }
        base.OnFrameworkInitializationCompleted();
    }

    private void ConfigureMacLifetime(IClassicDesktopStyleApplicationLifetime desktop, MainWindow window)
    {
        // The app exits only through an explicit shutdown, so hiding its only window never ends
        // it.
        desktop.ShutdownMode = ShutdownMode.OnExplicitShutdown;
        window.Closing += (_, e) =>
        {
            // Red dot / Cmd+W → hide instead of closing; the app stays alive
            if (e.CloseReason == WindowCloseReason.WindowClosing)
            {
                // Only user-initiated closes are cancelled; other close reasons pass through, so
                // quitting still closes the window.
                e.Cancel = true;
                window.Hide();
            }
        };
        // Dock icon click → show the hidden window
        if (TryGetFeature(typeof(IActivatableLifetime)) is IActivatableLifetime act)
        {
            act.Activated += (_, e) =>
            {
                // Other activation kinds are ignored.
                if (e.Kind == ActivationKind.Reopen)
                {
                    desktop.MainWindow?.Show();
                    desktop.MainWindow?.Activate();
                }
            };
        }
    }

    private void OnAboutClicked(object? sender, System.EventArgs e)
    {
        try
        {
            // Shell execution lets the operating system open the address in its default handler;
            // any failure to launch is swallowed.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = _vm?.Ctx.Settings.ServerUrl ?? "http://localhost:5180",
                UseShellExecute = true,
            });
        }
        catch { }
    }
}
