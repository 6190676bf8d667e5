// Part of the stand-in for the WPF-UI package (see AssemblyInfo.cs): the MessageBox behind ConfirmService.
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace Wpf.Ui.Controls;

/// <summary>Which button closed a <see cref="MessageBox"/>; None when it was closed any other way.</summary>
public enum MessageBoxResult
{
    None,
    Primary,
    Secondary,
}

/// <summary>
/// A small window with the <see cref="System.Windows.Controls.ContentControl.Content"/> text, a primary
/// button (left out when it has no text) and a close button. Escape, the close button and the window's
/// own close control all answer <see cref="MessageBoxResult.None"/>.
/// </summary>
public sealed class MessageBox : Window
{
    public static readonly DependencyProperty PrimaryButtonTextProperty = DependencyProperty.Register(
        nameof(PrimaryButtonText), typeof(string), typeof(MessageBox), new PropertyMetadata(""));

    public static readonly DependencyProperty CloseButtonTextProperty = DependencyProperty.Register(
        nameof(CloseButtonText), typeof(string), typeof(MessageBox), new PropertyMetadata("Close"));

    private MessageBoxResult _result;

    static MessageBox()
        => DefaultStyleKeyProperty.OverrideMetadata(typeof(MessageBox), new FrameworkPropertyMetadata(typeof(MessageBox)));

    public MessageBox() => WindowStartupLocation = WindowStartupLocation.CenterOwner;

    public string PrimaryButtonText
    {
        get => (string)GetValue(PrimaryButtonTextProperty);
        set => SetValue(PrimaryButtonTextProperty, value);
    }

    public string CloseButtonText
    {
        get => (string)GetValue(CloseButtonTextProperty);
        set => SetValue(CloseButtonTextProperty, value);
    }

    /// <summary>
    /// Shows the box over the main window, modal unless <paramref name="showAsDialog"/> is false, and ends
    /// with the button that closed it. Cancelling <paramref name="cancellationToken"/> closes the box.
    /// </summary>
    public async Task<MessageBoxResult> ShowDialogAsync(bool showAsDialog = true, CancellationToken cancellationToken = default)
    {
        var closed = new TaskCompletionSource<MessageBoxResult>();
        Closed += (_, _) => closed.TrySetResult(_result);
        using var stop = cancellationToken.Register(() => Dispatcher.InvokeAsync(Close));
        if (Owner is null && Application.Current?.MainWindow is { IsVisible: true } main && main != this) Owner = main;
        if (showAsDialog) ShowDialog();
        else Show();
        return await closed.Task;
    }

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        if (GetTemplateChild("PART_PrimaryButton") is ButtonBase primary)
            primary.Click += (_, _) => { _result = MessageBoxResult.Primary; Close(); };
        if (GetTemplateChild("PART_CloseButton") is ButtonBase close)
            close.Click += (_, _) => Close();
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (e.Key == Key.Escape) Close();
        base.OnKeyDown(e);
    }
}
