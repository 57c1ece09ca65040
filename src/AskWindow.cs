using System.Windows;
using System.Windows.Controls;

namespace SomedayDesk;

/// <summary>
/// A small modal window in the panel's look that tells something, or asks a yes or no question.
/// Escape or closing it is no.
/// </summary>
internal sealed class AskWindow : Window
{
    /// <summary>Whether the yes button was the one pressed.</summary>
    private bool yes;

    private AskWindow(Window? owner, string title, string words, string yesWords, string? noWords)
    {
        Width = 400;
        SizeToContent = SizeToContent.Height;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        Topmost = true;
        // A window can only be owned by one that has been shown.
        if (owner is { IsVisible: true })
        {
            Owner = owner;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }
        else
            WindowStartupLocation = WindowStartupLocation.CenterScreen;

        StackPanel layout = new() { Margin = new Thickness(22, 16, 22, 20) };
        // The words take the window's ink, which Theme.Frame sets.
        TextBlock said = new() { Text = words, FontSize = 14, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 16) };
        layout.Children.Add(said);
        StackPanel buttons = new() { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        Button yesButton = new() { Content = yesWords, IsDefault = true, MinWidth = 96, Style = Theme.Primary };
        yesButton.Click += (_, _) => { yes = true; Close(); };
        buttons.Children.Add(yesButton);
        if (noWords is not null)
        {
            // IsCancel closes the dialog, as Escape does.
            Button noButton = new() { Content = noWords, IsCancel = true, Margin = new Thickness(8, 0, 0, 0), Style = Theme.Quiet };
            buttons.Children.Add(noButton);
        }
        layout.Children.Add(buttons);
        Theme.Frame(this, title, layout);
    }

    /// <summary>Tells something, with one button to close it.</summary>
    public static void Tell(Window? owner, string title, string words) =>
        new AskWindow(owner, title, words, "OK", null).ShowDialog();

    /// <summary>Asks a question; true only when the yes button is pressed.</summary>
    public static bool Ask(Window? owner, string title, string words, string yes, string no)
    {
        AskWindow window = new(owner, title, words, yes, no);
        window.ShowDialog();
        return window.yes;
    }
}
