// Part of the stand-in for the WPF-UI package (see AssemblyInfo.cs): the icon base and the sidebar's SymbolIcon.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Wpf.Ui.Controls;

/// <summary>
/// The base of every icon: its one visual child is a panel holding the glyph's TextBlock, the shape the
/// app's DecorativeIcons looks for when it hides glyphs from screen readers.
/// </summary>
public abstract class IconElement : FrameworkElement
{
    private Grid? _panel;

    /// <summary>The TextBlock that draws the glyph; asked for once, when the icon is first laid out.</summary>
    protected abstract TextBlock CreateGlyph();

    private Grid Panel
    {
        get
        {
            if (_panel is not null) return _panel;
            _panel = new Grid();
            _panel.Children.Add(CreateGlyph());
            AddVisualChild(_panel);
            return _panel;
        }
    }

    protected override int VisualChildrenCount => 1;

    protected override Visual GetVisualChild(int index)
        => index == 0 ? Panel : throw new ArgumentOutOfRangeException(nameof(index));

    protected override Size MeasureOverride(Size availableSize)
    {
        Panel.Measure(availableSize);
        return Panel.DesiredSize;
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        Panel.Arrange(new Rect(finalSize));
        return finalSize;
    }
}

/// <summary>
/// An icon drawn from the Windows icon font: <see cref="Symbol"/> is the glyph's character, such as
/// "&amp;#xE80F;" (Home) in XAML. Segoe Fluent Icons is on Windows 11; Segoe MDL2 Assets, with the same code points
/// for the common glyphs, is the fallback on Windows 10.
/// </summary>
public sealed class SymbolIcon : IconElement
{
    public static readonly DependencyProperty SymbolProperty = DependencyProperty.Register(
        nameof(Symbol), typeof(string), typeof(SymbolIcon),
        new PropertyMetadata("", (d, e) => ((SymbolIcon)d)._glyph.Text = (string)e.NewValue));

    private readonly TextBlock _glyph = new()
    {
        FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
        FontSize = 16,
        VerticalAlignment = VerticalAlignment.Center,
    };

    public string Symbol
    {
        get => (string)GetValue(SymbolProperty);
        set => SetValue(SymbolProperty, value);
    }

    protected override TextBlock CreateGlyph() => _glyph;
}
