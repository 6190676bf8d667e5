/*
 * Maps one bound value to an element's visibility, in one direction only, since converting back
 * throws.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace MaintenanceMachine.App.Controls;

/// <summary>Visible when the bound value is non-null and non-empty, collapsed otherwise. <see cref="Instance"/>.</summary>
public sealed class NullToCollapsedConverter : IValueConverter
{
    public static NullToCollapsedConverter Instance { get; } = new();

        /// <summary>
        /// Only null and a zero-length string collapse: " " has length 1 and stays Visible, and so
        /// do false, 0 and an empty collection, since none of them is null.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        value is null || value is string s && s.Length == 0
            ? Visibility.Collapsed
            : Visibility.Visible;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
