/*
 * Keeps the ad banners shown in the app's bottom strip, on the product view and on product search
 * results, fetching each from AdServer on a background thread. The constructor subscribes to
 * session login and logout events, and each event flips the UseHwg flag before reloading the
 * bottom banners. Product and search banners are only refreshed when a caller asks for them. Zone
 * choice is the same everywhere: the palliative setting wins, then UseHwg, then the plain zone.
 * Each banner group has its own lock, so a slow fetch for one group never blocks another group.
 */
#region Usings

using System;
using System.Collections.Generic;
using System.Linq;
using GalsavanData.Ads;
using GalsavanData.DataService.Entities;
using ZalvoVel.Extensions;
using ZalvoVel.Threading;
using ZalvoVel.UI.Data;
using Singletons = Galsavan.Singletons;

#endregion

namespace Galsavan;

public sealed class AdModel : ObservableObject
{
    #region Properties

    private AdBanner _BannerBottom1;
    public AdBanner BannerBottom1
    {
        get => _BannerBottom1;
        set => Set(ref _BannerBottom1, value);
    }

    private AdBanner _BannerBottom2;
    public AdBanner BannerBottom2
    {
        get => _BannerBottom2;
        set => Set(ref _BannerBottom2, value);
    }

    private AdBanner _BannerBottom3;
    public AdBanner BannerBottom3
    {
        get => _BannerBottom3;
        set => Set(ref _BannerBottom3, value);
    }

    private AdBanner _BannerBottom4;
    public AdBanner BannerBottom4
    {
        get => _BannerBottom4;
        set => Set(ref _BannerBottom4, value);
    }

    private AdBanner _BannerProduct;
    public AdBanner BannerProduct
    {
        get => _BannerProduct;
        set => Set(ref _BannerProduct, value);
    }

    private AdBanner _BannerProductSearch;
    public AdBanner BannerProductSearch
    {
        get => _BannerProductSearch;
        set => Set(ref _BannerProductSearch, value);
    }

    /// <summary>
    /// Separate lock objects per banner group, so overlapping refreshes of the same group run one
    /// after another while different groups proceed in parallel.
    /// </summary>
    private readonly object BottomBannerSyncRoot = new();
    private readonly object ProductBannerSyncRoot = new();
    private readonly object ProductSearchBannerSyncRoot = new();

    /// <summary>
    /// Set true on login and false on logout; read by every zone choice to pick the Hwg variants.
    /// </summary>
    private bool UseHwg;

    #endregion

    public AdModel()
    {
        Singletons.Session.Current.OnLogin += Session_OnLogin;
        Singletons.Session.Current.OnLogout += Current_OnLogout;

        // With no recorded last login, no login event is expected to trigger the first fetch, so
        // the default (non-Hwg) bottom banners load right away.
        if (Config.App.LastLogin == null)
        {
            UpdateBottomBanner();
        }
    }

    private void Session_OnLogin(object sender, EventArgs e)
    {
        UseHwg = true;
        UpdateBottomBanner();
    }

    private void Current_OnLogout(object sender, EventArgs e)
    {
        UseHwg = false;
        UpdateBottomBanner();
    }

    /// <summary>
    /// Does nothing when the session says ads are hidden, leaving the current banners in place.
    /// </summary>
    private void UpdateBottomBanner()
    {
        if (Singletons.Session.Current.ShowAds)
        {
            // The work runs off the calling thread; the second callback ignores its argument, so a
            // failure in the fetch is not passed back to the caller.
            ThreadFactory.StartThread(() =>
            {
                lock (BottomBannerSyncRoot)
                {
                    bool isPalliative = Config.App.IsPalliative;
                    // Example: with IsPalliative false and UseHwg true, the zone is Bottom1Hwg;
                    // with IsPalliative true it is Bottom1Palliative whatever UseHwg holds.
                    BannerBottom1 = AdServer.GetBanner(isPalliative ? AdZone.Bottom1Palliative : UseHwg ? AdZone.Bottom1Hwg : AdZone.Bottom1);
                    BannerBottom2 = AdServer.GetBanner(isPalliative ? AdZone.Bottom2Palliative : UseHwg ? AdZone.Bottom2Hwg : AdZone.Bottom2);
                    BannerBottom3 = AdServer.GetBanner(isPalliative ? AdZone.Bottom3Palliative : UseHwg ? AdZone.Bottom3Hwg : AdZone.Bottom3);
                    BannerBottom4 = AdServer.GetBanner(isPalliative ? AdZone.Bottom4Palliative : UseHwg ? AdZone.Bottom4Hwg : AdZone.Bottom4);
                }
            }, _ => { });
        }
    }

    public void UpdateProductBanner(GalsavanProduct product)
    {
        if (Singletons.Session.Current.ShowAds)
        {
            ThreadFactory.StartThread(() =>
            {
                lock (ProductBannerSyncRoot)
                {
                    // A blank banner is published first, so the previous product's ad is cleared
                    // while the new one is fetched.
                    BannerProduct = new AdBanner(value: AdBanner.BlankString);
                    BannerProduct = GetProductBanner(product);
                }
            }, _ => { });
        }
    }

    public void UpdateProductSearchBanner(GalsavanProductCollection products)
    {
        if (Singletons.Session.Current.ShowAds)
        {
            ThreadFactory.StartThread(() =>
            {
                lock (ProductSearchBannerSyncRoot)
                {
                    // Cleared first; if no product yields a banner, or the collection is null or
                    // empty, the blank banner stays.
                    BannerProductSearch = new AdBanner(value: AdBanner.BlankString);

                    if (products != null && products.Any())
                    {
                        foreach (GalsavanProduct product in products)
                        {
                            AdBanner banner = GetProductBanner(product);
                            if (banner != null)
                            {
                                // The first product that yields a non-null banner wins, and return
                                // leaves the lambda, ending the search and releasing the lock.
                                BannerProductSearch = banner;
                                return;
                            }
                        }
                    }
                }
            }, _ => { });
        }
    }

    /// <summary>
    /// Builds targeting parameters from the product. ATC holds distinct ATC codes across all items,
    /// joined with commas. Molecule holds the distinct parent codes of those ATC codes, with
    /// missing parents dropped. ICD and PZN list their codes without removing duplicates.
    /// </summary>
    private AdBanner GetProductBanner(GalsavanProduct product)
    {
        return AdServer.GetBanner(Config.App.IsPalliative ? AdZone.ProductPalliative : UseHwg ? AdZone.ProductHwg : AdZone.Product, new Dictionary<string, string>
        {
            ["ATC"] = product.Items.SelectMany(item => item.AtcCodes).Select(atc => atc.Code).Distinct().AsString(","),
            ["ICD"] = product.IcdCodes.Select(icd => icd.Code).AsString(","),
            ["Molecule"] = product.Items.SelectMany(item => item.AtcCodes).Select(atc => atc.Parent?.Code).ExceptNull().Distinct().AsString(","),
            ["PZN"] = product.Packages.Select(package => package.Pzn).AsString(","),
            ["Product"] = product.Name,
        });
    }
}
