using Wpf.Ui.Controls;

namespace MaintenanceMachine.App.Services;

/// <summary>
/// A small seam so Wpf.Ui.Controls.MessageBox stays out of ViewModels — they test without a Window.
/// </summary>
public interface IConfirmService
{
    /// <summary>
    /// The other two members have bodies, so a test double need only implement this one. Its
    /// four-argument call then ignores the "no" label, and InformAsync does nothing.
    /// </summary>
    Task<bool> ConfirmAsync(string title, string text, string yes);

    /// <summary>For a choice with two real options, where "Cancel" would read as refusing both.</summary>
    Task<bool> ConfirmAsync(string title, string text, string yes, string no) => ConfirmAsync(title, text, yes);

    /// <summary>
    /// Something the user should be told that isn't a yes/no question — a wrong settings value, nothing to
    /// delete. One button closes it.
    /// </summary>
    Task InformAsync(string title, string text) => Task.CompletedTask;
}

public sealed class ConfirmService : IConfirmService
{
    /// <summary>
    /// The answer is No unless Yes is clicked — closing the box with its close control says No rather
    /// than leaving the question hanging.
    /// </summary>
    public Task<bool> ConfirmAsync(string title, string text, string yes)
        => ConfirmAsync(title, text, yes, "Cancel");

    public async Task<bool> ConfirmAsync(string title, string text, string yes, string no)
    {
        // The longer label sets the width, so the dialog doesn't change size with its button labels.
        var longest = Math.Max(yes.Length, no.Length);
        // Worked width: "Restart now" against "Cancel" gives 200 + 11 × 18 = 398, raised to 420. A
        // 40-character label gives 920, cut to 760.
        var box = new MessageBox
        {
            Title = title,
            Content = text,
            PrimaryButtonText = yes,
            CloseButtonText = no,

            // Nine DIPs a character, twice over, on top of 200, kept between 420 and 760.
            MinWidth = Math.Clamp(200 + longest * 2 * 9, 420, 760)
        };
        return await box.ShowDialogAsync() == MessageBoxResult.Primary;
    }

    /// <summary>
    /// A message with one button and no answer: nobody asked the user anything.
    /// </summary>
    public async Task InformAsync(string title, string text)
    {
        var box = new MessageBox { Title = title, Content = text, CloseButtonText = "OK" };
        // The result is discarded: however the box is closed, the call simply returns.
        await box.ShowDialogAsync();
    }
}
