/*
 * Avalonia user control whose constructor only loads its XAML-declared layout.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using TalroLin.Contracts;
using Avalonia.Data.Converters;

namespace TalroLin.Agent.Views;

public partial class EventsView : UserControl
{
    public EventsView()
    {
        // Named child controls exist only after this call.
        InitializeComponent();
    }
}
