/*
 * Avalonia user control with no logic beyond building its component tree.
 */
using Avalonia.Controls;

namespace TalroLin.Agent.Views;

public partial class SettingsView : UserControl
{
    public SettingsView()
    {
        // Must run in the constructor before any child control is used.
        InitializeComponent();
    }
}
