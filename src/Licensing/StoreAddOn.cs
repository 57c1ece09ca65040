using System.Linq;
using System.Windows.Interop;
using BravoTra.Diagnostics;
using Windows.ApplicationModel;
using Windows.Services.Store;
using WinRT.Interop;

namespace SomedayDesk.Licensing;

/// <summary>
/// The Store license for the add-on that removes the ads the Store version carries.
/// </summary>
internal sealed class StoreAddOn
{
    public const string Token = "RemoveAds";

    private StoreContext? context;

    /// <summary>Whether this copy runs as a Store-signed package.</summary>
    public static bool IsFromStore
    {
        get
        {
            try
            {
                // Packages signed any other way, such as sideloaded builds, read as not from the
                // Store.
                return Package.Current.SignatureKind == PackageSignatureKind.Store;
            }
            catch (InvalidOperationException)
            {
                // Running unpackaged.
                return false;
            }
        }
    }

    /// <summary>Fires on the UI thread when the Store's offline licenses change.</summary>
    public event Action? Changed;

    private StoreContext Context()
    {
        if (context is not null)
        {
            return context;
        }
        context = StoreContext.GetDefault();
        // The context is cached, so this handler is attached only once. The event may come on
        // another thread, so Changed is marshalled to the UI dispatcher.
        context.OfflineLicensesChanged += (_, _) =>
            System.Windows.Application.Current.Dispatcher.BeginInvoke(() => Changed?.Invoke());
        return context;
    }

    /// <summary>True/false once the Store answered; null when it didn't.</summary>
    public async Task<bool?> OwnedAsync()
    {
        try
        {
            var license = await Context().GetAppLicenseAsync();
            // Matches on the offer token, ignoring case. Only active licenses count.
            return license.AddOnLicenses.Values
                .Any(l => l.IsActive && string.Equals(l.InAppOfferToken, Token, StringComparison.OrdinalIgnoreCase));
        }
        catch (Exception ex)
        {
            // No Store reachable, so the entitlement stays unknown.
            AppLog.Warn("The Store's add-on license couldn't be checked", ex);
            return null;
        }
    }

    private async Task<StoreProduct?> ProductAsync()
    {
        // Only durable add-ons are listed. If listing reports an error, it is logged and whatever
        // products came back are still searched, so null means no match.
        var products = await Context().GetAssociatedStoreProductsAsync(new[] { "Durable" });
        if (products.ExtendedError is not null)
        {
            AppLog.Warn($"The Store's add-ons couldn't be listed: {products.ExtendedError.Message}", null);
        }
        return products.Products.Values
            .FirstOrDefault(p => string.Equals(p.InAppOfferToken, Token, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>The add-on's price as the Store formats it.</summary>
    public async Task<string?> PriceAsync()
    {
        try
        {
            return (await ProductAsync())?.Price.FormattedPrice;
        }
        catch (Exception ex)
        {
            AppLog.Warn("The Store's add-on price couldn't be read", ex);
            return null;
        }
    }

    /// <summary>
    /// Runs the purchase. The boolean is whether the app reads as purchased afterwards;
    /// the string is what to say when it isn't ("" on a cancel, which needs no word).
    /// </summary>
    public async Task<(bool owned, string message)> PurchaseAsync(System.Windows.Window owner)
    {
        try
        {
            // A desktop app must give the StoreContext an owner window before the Store can show
            // its purchase dialog. It runs on every purchase because the owner may differ between
            // calls.
            InitializeWithWindow.Initialize(Context(), new WindowInteropHelper(owner).Handle);
            var product = await ProductAsync();
            if (product is null)
            {
                return (false, "The Store couldn't be reached. Try again in a few minutes.");
            }
            var result = await product.RequestPurchaseAsync();
            AppLog.Info($"Store purchase of {Token}: {result.Status}");
            // NotPurchased covers a cancel, which gets the empty message. AlreadyPurchased counts
            // as owned.
            return result.Status switch
            {
                StorePurchaseStatus.Succeeded or StorePurchaseStatus.AlreadyPurchased
                    => (true, "The ads are gone. Thank you!"),
                StorePurchaseStatus.NotPurchased
                    => (false, ""),
                StorePurchaseStatus.NetworkError
                    => (false, "The Store couldn't be reached. Check your connection and try again."),
                _
                    => (false, "The Store couldn't finish the purchase. Try again in a few minutes."),
            };
        }
        catch (Exception ex)
        {
            AppLog.Warn("The Store purchase failed", ex);
            return (false, "The Store couldn't finish the purchase. Try again in a few minutes.");
        }
    }
}
