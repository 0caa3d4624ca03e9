using Avalonia;
using Avalonia.Styling;

namespace TalroLin.Agent;

/// <summary>The theme names that the settings store, and the Avalonia theme variant of each.</summary>
public static class ThemeVariants
{
    public static string[] All { get; } = ["Light", "Dark"];

    public static ThemeVariant From(string? name) => name == "Dark" ? ThemeVariant.Dark : ThemeVariant.Light;

    /// <summary>Switches the running app to the named theme.</summary>
    public static void Apply(string name)
    {
        if (Application.Current is { } app) app.RequestedThemeVariant = From(name);
    }
}
