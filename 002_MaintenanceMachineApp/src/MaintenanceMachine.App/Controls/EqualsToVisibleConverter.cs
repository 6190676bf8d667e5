using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace MaintenanceMachine.App.Controls;

/// <summary>
/// Visible only when the bound value equals <see cref="Value"/>, collapsed otherwise.
/// Set <see cref="Value"/> in XAML:
/// <code>
/// &lt;controls:EqualsToVisibleConverter x:Key="Converter" Value="true" /&gt;
/// </code>
/// </summary>
public sealed class EqualsToVisibleConverter : IValueConverter
{
    public object? Value { get; set; }

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        object.Equals(value, Value) ? Visibility.Visible : Visibility.Collapsed;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
