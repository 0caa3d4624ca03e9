using System.Diagnostics.CodeAnalysis;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace TalroLin.Agent.Views;

public class SyncView : UserControl
{
    public SyncView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Passing false skips loading the markup, so the view stays empty.
    /// </summary>
    [ExcludeFromCodeCoverage]
    public void InitializeComponent(bool loadXaml = true)
    {
        if (loadXaml) AvaloniaXamlLoader.Load(this);
    }
}
