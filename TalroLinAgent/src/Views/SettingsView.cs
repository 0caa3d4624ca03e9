namespace TalroLin.Agent.Views;


public partial class SettingsView : global::Avalonia.Controls.UserControl
{
    /// <summary>
    /// Loads SettingsView.axaml; bindings are compiled against SettingsViewModel.
    /// </summary>
    public SettingsView()
    {
        InitializeComponent();
    }
}
