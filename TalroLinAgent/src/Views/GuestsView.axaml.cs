using Avalonia.Controls;

namespace TalroLin.Agent.Views;

public partial class GuestsView : UserControl
{
    /// <summary>
    /// Loads the compiled AXAML; this view expects a GuestsViewModel as DataContext.
    /// </summary>
    public GuestsView() => InitializeComponent();
}
