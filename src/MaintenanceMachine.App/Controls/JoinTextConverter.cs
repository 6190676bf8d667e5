using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace MaintenanceMachine.App.Controls;

/// <summary>
/// Joins any number of non-empty values into one line with a separator. Empty, null, and
/// unset bindings are skipped.
/// </summary>
public sealed class JoinTextConverter : IMultiValueConverter
{
    public static JoinTextConverter Instance { get; } = new();

    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        // A missing or non-string parameter falls back to ", ".
        var separator = parameter as string ?? ", ";

        return string.Join(
            separator,
            values
                .Where(v => v != DependencyProperty.UnsetValue)
                .Select(v => v?.ToString()?.Trim())
                .Where(s => !string.IsNullOrEmpty(s)));
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
