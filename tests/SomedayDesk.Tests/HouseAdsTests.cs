/*
 * Checks that ad rotation wraps at both ends and that an ad with no store id links to its own
 * page.
 */
using SomedayDesk.Ads;

namespace SomedayDesk.Tests;

public class HouseAdsTests
{
    [Fact]
    public void NextGoesRoundTheAds()
    {
        var last = HouseAds.All.Length - 1;
        Assert.Equal(1, HouseAds.Next(0));
        Assert.Equal(0, HouseAds.Next(last));
        // A negative index wraps from the end: -5 stands for Length - 5, so its next ad is Length
        // - 4.
        Assert.Equal(0, HouseAds.Next(-1));
        Assert.Equal(HouseAds.All.Length - 4, HouseAds.Next(-5));
        var noStore = HouseAds.All.First(ad => ad.StoreId is null);
        Assert.Equal(noStore.Page, noStore.Link(true));
    }
}
