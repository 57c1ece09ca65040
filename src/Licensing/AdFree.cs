using System;
using System.Linq;
using System.Windows;
using BravoTra.Diagnostics;
using System.Threading.Tasks;

namespace SomedayDesk.Licensing;

/// <summary>"Someday Desk free of ads", from the Microsoft Store add-on or the shop's licence key.</summary>
internal sealed class AdFree
{
    private readonly AppLicence? licence;
    private readonly StoreAddOn? store;
    private bool answered;
    /// <summary>
    /// Any "--ads" argument keeps the ads on whatever has been bought, because RefreshAsync checks
    /// it before the store or the key.
    /// </summary>
    private readonly bool forced = Environment.GetCommandLineArgs().Contains("--ads");

    /// <summary>Whether the ads are off. Only meaningful once the first answer is in (see <see cref="NoAds"/>).</summary>
    public bool Removed { get; private set; } = true;

    public AdFree(string? licenceFolder = null, string? licenceService = null)
    {
        // A Store install relies only on the add-on. The early return leaves licence null, so a
        // shop key can't be activated there.
        if (StoreAddOn.IsFromStore)
        {
            store = new StoreAddOn();
            // Add-on changes re-run RefreshAsync. The task is discarded, so a failure in it is not
            // observed here.
            store.Changed += () => { _ = RefreshAsync(); };
            return;
        }
        if (AppLicence.ShopOpen || licenceFolder != null || licenceService != null) licence = new AppLicence(licenceFolder, licenceService);
    }

    /// <summary>
    /// Removed starts true, so this stays false and the ads show until Set has run once.
    /// </summary>
    public bool NoAds => answered && Removed;

    /// <summary>Either the Store add-on or the shop's key can take the ads away.</summary>
    public bool CanBuy => store != null || licence != null;

    /// <summary>Installed from the Microsoft Store, so the ads are removed with its add-on.</summary>
    public bool FromStore => store != null;

    /// <summary>Fires when the first answer arrives with the ads removed, and whenever the answer changes.</summary>
    public event Action? Changed;

    /// <summary>Set when the stored key can no longer be honoured (the shop was reached and refused it).</summary>
    public string? Notice => licence?.Notice;

    public async Task RefreshAsync()
    {
        // With neither a store nor a key to sell there is nothing to pay for, so the ads count as
        // removed.
        bool removed;
        if (forced) removed = false;
        else if (store != null) removed = (await store.OwnedAsync()).GetValueOrDefault();
        else if (licence != null)
        {
            removed = licence.IsOwned;
            // Only an owned key is checked in, and without waiting. A refusal deletes the file, so
            // the ads return on the next refresh, not this one.
            if (removed) _ = licence.CheckInAsync();
        }
        else removed = true;
        Set(removed);
    }

    public Task<string?> PriceAsync()
        => store?.PriceAsync() ?? Task.FromResult<string?>(null);

    public async Task<string?> BuyFromStoreAsync(Window? owner)
    {
        if (store == null) return "";
        (bool bought, string? message) = await store.PurchaseAsync(owner);
        if (bought) Set(true);
        return message;
    }

    /// <summary>Activate a key bought from the shop. A valid answer removes the ads.</summary>
    public async Task<(bool Ok, string Message)> ActivateAsync(string key)
    {
        if (licence == null) return (false, "");
        ActivationResult result = await licence.ActivateAsync(key);
        if (result.Ok) Set(true);
        return (result.Ok, result.Message);
    }

    private void Set(bool removed)
    {
        // "--ads" holds after a purchase in the same run too.
        removed &= !forced;
        bool first = !answered;
        answered = true;
        // Removed starts true, so a first answer of true changes nothing but must still raise
        // Changed. A first answer of false takes the path below.
        if (removed == Removed) { if (first && NoAds) Changed?.Invoke(); return; }
        Removed = removed;
        AppLog.Info(removed ? "Ads: removed" : "Ads: shown");
        Changed?.Invoke();
    }
}
