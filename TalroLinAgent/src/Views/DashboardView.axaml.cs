/*
 * Code-behind for a dashboard control, plus a converter mapping an event status to a brush: Ready
 * gets one resource brush and any other value, including null, gets another.
 */
namespace TalroLin.Agent.Views;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Media;
using Avalonia.Styling;
using TalroLin.Contracts;
using System.Globalization;

public partial class DashboardView : UserControl
{
    public DashboardView()
    {
        InitializeComponent();
    }
}

internal sealed class StatusToBrushConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is EventStatus s && s == EventStatus.Ready)
        {
            // If Application.Current is null or the key is missing or not an IBrush, this is false
            // and a new brush of a fixed colour is returned.
            if (Application.Current?.TryGetResource("DuGoldBold", null, out var found) == true && found is IBrush brush)
                return brush;
            return new SolidColorBrush(Color.Parse("#E2A9BE"));
        }
        if (Application.Current?.TryGetResource("DuEmerald", null, out var f) == true && f is IBrush b)
            return b;
        return new SolidColorBrush(Color.Parse("#5CB58F"));
    }
    /// <summary>
    /// One-way only; binding back throws.
    /// </summary>
    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
