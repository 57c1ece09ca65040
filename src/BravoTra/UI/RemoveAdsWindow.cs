using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using BravoTra.Diagnostics;
using SomedayDesk.Licensing;

namespace BravoTra.UI;

/// <summary>
/// The "Remove ads" window: on a Store install the add-on's price and Buy; otherwise a licence key
/// box with Activate and the shop's links. Everything goes through <see cref="AdFree" />.
/// </summary>
internal sealed class RemoveAdsWindow : Window
{
    static RemoveAdsWindow? open;

    readonly AdFree adFree;
    readonly TextBlock message = Line("", 12);

    RemoveAdsWindow(AdFree adFree)
    {
        this.adFree = adFree;
        Title = "Remove ads";
        SizeToContent = SizeToContent.WidthAndHeight;
        ResizeMode = ResizeMode.NoResize;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        var stack = new StackPanel { Margin = new Thickness(20), Width = 340 };
        stack.Children.Add(Line("Take the ads away for good", 16, FontWeights.SemiBold));
        if (adFree.Notice is { } notice) stack.Children.Add(Line(notice, 12, color: "#FFB3261E"));
        if (adFree.FromStore) StoreParts(stack);
        else if (adFree.CanBuy) KeyParts(stack);
        else stack.Children.Add(Line("The ads can't be removed in this copy.", 12));
        stack.Children.Add(message);
        var close = new Button { Content = "Close", Padding = new Thickness(14, 3, 14, 3), Margin = new Thickness(0, 14, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Right, IsCancel = true };
        close.Click += (_, _) => Close();
        stack.Children.Add(close);
        Content = stack;
        Closed += (_, _) => open = null;
    }

    /// <summary>Shows the window, or brings the open one forward.</summary>
    public static void Open(AdFree adFree)
    {
        AppLog.Info("Remove ads opened");
        if (open is not null) { open.Activate(); return; }
        open = new RemoveAdsWindow(adFree);
        open.Show();
    }

    /// <summary>The add-on's price, Buy, and a way to ask the Store again.</summary>
    void StoreParts(StackPanel stack)
    {
        var price = Line("Asking the Microsoft Store…", 12);
        var buy = new Button { Content = "Buy", Padding = new Thickness(14, 3, 14, 3), Margin = new Thickness(0, 8, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Left, IsEnabled = false };
        var again = Link("Ask again", () => { });
        async void Ask()
        {
            price.Text = "Asking the Microsoft Store…";
            again.Visibility = Visibility.Collapsed;
            var text = await adFree.PriceAsync();
            price.Text = text is null ? "The Microsoft Store didn't answer." : "No more ads, for " + text + ".";
            buy.IsEnabled = text is not null;
            again.Visibility = text is null ? Visibility.Visible : Visibility.Collapsed;
        }
        again.MouseLeftButtonUp += (_, _) => Ask();
        buy.Click += async (_, _) =>
        {
            buy.IsEnabled = false;
            AppLog.Info("Remove ads: buying from the Store");
            message.Text = await adFree.BuyFromStoreAsync(this) ?? "";
            if (adFree.NoAds) message.Text = message.Text.Length > 0 ? message.Text : "The ads are gone. Thank you!";
            else buy.IsEnabled = true;
        };
        stack.Children.Add(price);
        stack.Children.Add(buy);
        stack.Children.Add(again);
        Ask();
    }

    /// <summary>The licence key box, Activate, and the shop's links.</summary>
    void KeyParts(StackPanel stack)
    {
        stack.Children.Add(Line("Type the licence key from your purchase.", 12));
        var key = new TextBox { Margin = new Thickness(0, 6, 0, 0), Padding = new Thickness(4, 2, 4, 2) };
        var activate = new Button { Content = "Activate", Padding = new Thickness(14, 3, 14, 3), Margin = new Thickness(0, 8, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Left, IsDefault = true };
        activate.Click += async (_, _) =>
        {
            if (key.Text.Trim().Length == 0) { message.Text = "Type your key first."; return; }
            activate.IsEnabled = false;
            message.Text = "Activating…";
            AppLog.Info("Remove ads: activating a key");
            var (_, said) = await adFree.ActivateAsync(key.Text);
            message.Text = said;
            activate.IsEnabled = true;
        };
        stack.Children.Add(key);
        stack.Children.Add(activate);
        stack.Children.Add(Link("Buy a key", () => Browse(AppLicence.BuyUrl)));
        stack.Children.Add(Link("Find my key", () => Browse(AppLicence.FindKeyUrl)));
    }

    static void Browse(string address)
    {
        try { Process.Start(new ProcessStartInfo(address) { UseShellExecute = true }); }
        catch (Exception e) when (e is Win32Exception or InvalidOperationException)
        { AppLog.Warn("Couldn't open " + address, e); }
    }

    static TextBlock Link(string text, Action act)
    {
        var link = Line(text, 12, color: "#FF1E6B78");
        link.TextDecorations = TextDecorations.Underline;
        link.Cursor = Cursors.Hand;
        link.MouseLeftButtonUp += (_, _) => act();
        return link;
    }

    static TextBlock Line(string text, double size, FontWeight? weight = null, string color = "#FF1B232B") => new()
    {
        Text = text, FontSize = size, FontWeight = weight ?? FontWeights.Normal, TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(0, 6, 0, 0),
        Foreground = (Brush)new BrushConverter().ConvertFromString(color)!,
    };
}
