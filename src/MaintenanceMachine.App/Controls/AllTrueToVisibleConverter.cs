/*
 * Maps a multi-binding's values to one element's visibility, in one direction only, since
 * converting back throws.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace MaintenanceMachine.App.Controls;

/// <summary>Visible only when all bindings evaluate to <c>true</c>, collapsed otherwise.</summary>
public sealed class AllTrueToVisibleConverter : IMultiValueConverter
{
    public static AllTrueToVisibleConverter Instance { get; } = new();

    /// <summary>
    /// Each value must be a boxed true: the string "true", a null or an unset binding collapses the
    /// element, while an empty array gives Visible because All holds for no values.
    /// </summary>
    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture) =>
        values.All(v => v is bool b && b) ? Visibility.Visible : Visibility.Collapsed;

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
