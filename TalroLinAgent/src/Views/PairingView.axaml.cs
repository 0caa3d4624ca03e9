/*
 * A user control that puts keyboard focus on CodeBox once the view has loaded.
 */
using System.Diagnostics.CodeAnalysis;
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace TalroLin.Agent.Views;

public partial class PairingView : UserControl
{
    public PairingView() { InitializeComponent(); }

    protected override void OnLoaded(RoutedEventArgs e)
    {
        base.OnLoaded(e);
        // Focus is set here, not in the constructor, because a control cannot take focus before it
        // is attached.
        CodeBox.Focus();
    }
}
