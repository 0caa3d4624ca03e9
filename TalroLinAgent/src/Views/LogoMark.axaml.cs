/*
 * Avalonia user control whose constructor loads its XAML-defined content through
 * InitializeComponent.
 */
using Avalonia.Markup.Xaml;
using Avalonia.Controls;

namespace TalroLin.Agent.Views;

public partial class LogoMark : UserControl
{
    public LogoMark()
    {
        InitializeComponent();
    }
}
