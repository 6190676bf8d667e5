using System.Globalization;
using System.Windows.Data;

namespace MaintenanceMachine.App.Controls;

/// <summary>Inverts a bool: true <-> false. <see cref="Instance"/> for the one-off binding case.</summary>
public sealed class InverseBooleanConverter : IValueConverter
{
    public static InverseBooleanConverter Instance { get; } = new();

    /// <summary>
    /// Null or any non-bool reads as false, so it comes back true.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        !(value is bool b && b);

    /// <summary>
    /// ConvertBack is the same inversion, so a two-way binding round-trips.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        !(value is bool b && b);
}
