using Bratetor.ViewModels;
using CoreLib;
using CoreLib.Services;
using Xunit;

namespace Bratetor.App.Tests;

/// <summary>The rules and error paths the jobs rest on.</summary>
public class RuleTests : IClassFixture<Feed>
{
    readonly Feed feed;

    public RuleTests(Feed feed) => this.feed = feed;

    [Fact]
    public void A_feed_error_shows_the_error_alert_and_the_section_stays_usable()
    {
        var phone = feed.Start();

        phone.Do("flyout COLUMNISTS");
        var vm = (SectionPageViewModel)phone.CurrentPage.BindingContext;
        // Each alert reads as title, message and button text.
        Assert.Equal(new[] { "Error: Unable to load... [OK]" }, phone.Alerts);
        // Both busy flags must be cleared after the failed load, or the pull below could not start
        // a reload.
        Assert.False(vm.IsBusy || vm.IsPullToRefreshBusy);

        phone.Do("pull");
        // The first load and the pull each get a 500 answer, and each failure adds one alert.
        Assert.Equal(2, feed.Requests.Count(r => r.EndsWith("section=columnists&page=1&size=15 -> 500")));
        Assert.Equal(2, phone.Alerts.Count);
    }

    [Fact]
    public async Task The_feed_service_asks_the_sites_address_and_throws_on_error_answers()
    {
        feed.Start();
        // The site's FeedBaseUrl is pointed at the local server and restored in finally, even if
        // an assertion fails.
        var site = new ThmService().GetSite("Bratetor");
        var service = new ThFeedService();
        var address = site.FeedBaseUrl;
        try
        {
            site.FeedBaseUrl = feed.Server.Url + "/";
            // Page 2 at size 2 of tipsheet's three articles holds one: 3 − 2 = 1.
            var page = await service.GetFeed(site, "tipsheet", 2, 2);
            Assert.Equal("A guide to the new recycling rules", Assert.Single(page).Title);

            await Assert.ThrowsAsync<HttpRequestException>(() => service.GetFeed(site, "columnists", 1, 15));
        }
        finally
        {
            site.FeedBaseUrl = address;
        }
        // Index 0 is the first request since Start cleared the log.
        Assert.Equal("GET /api/feed?site=bratetor&section=tipsheet&page=2&size=2 -> 200 (1)", feed.Requests[0]);
    }

    [Fact]
    public void Sites_are_found_by_name_in_any_case_and_an_unknown_name_gives_none()
    {
        var sites = new ThmService();

        // The comparison is ordered, so the sections must come in exactly this order.
        Assert.Equal(new[] { "homepage", "unassigned", "tipsheet", "columnists" },
            sites.GetSite("bratetor").Sections.Select(s => s.Route));
        // An unknown name gives null instead of throwing.
        Assert.Null(sites.GetSite("elsewhere"));
    }
}
