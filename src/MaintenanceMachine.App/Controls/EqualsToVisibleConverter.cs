using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace MaintenanceMachine.App.Controls;

/// <summary>
/// Visible only when the bound value equals <see cref="Value"/>, collapsed otherwise. XAML sets an attribute's
/// text as a string, so a string <see cref="Value"/> is compared with the bound value's text, in any case.
/// Set <see cref="Value"/> in XAML:
/// <code>
/// &lt;controls:EqualsToVisibleConverter x:Key="Converter" Value="true" /&gt;
/// </code>
/// </summary>
public sealed class EqualsToVisibleConverter : IValueConverter
{
    public object? Value { get; set; }

    /// <summary>
    /// Example: with Value="true" and a bound bool true, object.Equals fails (a string against a
    /// bool), but "True" matches "true" ignoring case, so the result is Visible. A null bound value
    /// matches only a null Value.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        object.Equals(value, Value)
        || (Value is string text && value is not null && string.Equals(value.ToString(), text, StringComparison.OrdinalIgnoreCase))
            ? Visibility.Visible
            : Visibility.Collapsed;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
