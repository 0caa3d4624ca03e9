/*
 * Avalonia user control whose only code loads its XAML-defined layout when constructed.
 */
using System.Diagnostics.CodeAnalysis;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace TalroLin.Agent.Views;

public partial class SyncView : UserControl
{
    public SyncView()
    {
        InitializeComponent();
    }
}
