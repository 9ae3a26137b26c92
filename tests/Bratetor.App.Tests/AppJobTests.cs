/*
 * Each test asks the shared Feed fixture for a freshly started phone, with the request log
 * cleared. It drives the app with text commands through phone.Do and checks the current page, its
 * view model, printed output and the server's request log. The expected counts come from the
 * sample articles. The homepage has 15 on page 1, 5 on page 2 and none on page 3, so 20 in all.
 * VIP has 4, tipsheet has 3.
 */
using Bratetor.ViewModels;
using Bratetor.Views;
using CoreLib;
using CoreLib.Helpers;
using CoreLib.Services;
using CoreLib.Services.Interfaces;
using Microsoft.AppCenter;
using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xunit;

namespace Bratetor.App.Tests;

/// <summary>One test a job, through App as the platform starts it, against the feed stand-in.</summary>
public class AppJobTests : IClassFixture<Feed>
{
    /// <summary>
    /// One feed server serves every test in the class, and each Start clears its log.
    /// </summary>
    readonly Feed feed;

    public AppJobTests(Feed feed) => this.feed = feed;

    /// <summary>
    /// This works only while a section page is showing; on any other page the cast throws.
    /// </summary>
    static SectionPageViewModel Section(FormsHost.Phone phone) => (SectionPageViewModel)phone.CurrentPage.BindingContext;

    /// <summary>What the phone prints while it carries out that input.</summary>
    static string Printed(FormsHost.Phone phone, string input)
    {
        // The console writer is process-wide, so the original is restored in finally even when Do
        // throws; otherwise later output would keep landing in this StringWriter.
        var console = Console.Out;
        var printed = new StringWriter();
        Console.SetOut(printed);
        try { phone.Do(input); }
        finally { Console.SetOut(console); }
        return printed.ToString().Trim();
    }

    [Fact]
    public void Launch_registers_services_reads_the_site_builds_the_shell_and_starts_analytics()
    {
        var phone = feed.Start();

        Assert.IsType<ThFeedService>(DependencyService.Get<IFeedService<Article>>());
        Assert.Equal("bratetor", AppConfig.AppDomain);
        Assert.IsType<AppShell>(phone.App.MainPage);
        Assert.Equal("//root/homepage", phone.Shell.CurrentState.Location.OriginalString);
        // Assert.Equal compares the arrays in order, so Analytics must be started before Crashes.
        Assert.Equal(new[] { typeof(Analytics), typeof(Crashes) }, AppCenter.Services);
        Assert.Equal(15, Section(phone).Articles.Count);
    }

    [Theory]
    [InlineData("VIP", "VIP", "unassigned", 4)]
    [InlineData("TIPSHEET", "Tipsheet", "tipsheet", 3)]
    public void Picking_a_section_loads_its_title_and_first_page(string flyout, string title, string route, int count)
    {
        var phone = feed.Start();

        phone.Do("flyout " + flyout);

        var vm = Section(phone);
        Assert.Equal(title, phone.CurrentPage.Title);
        Assert.Equal(count, vm.Articles.Count);
        // Each log line holds the request path and query, the status, and the number of articles
        // returned.
        Assert.Contains($"GET /api/feed?site=bratetor&section={route}&page=1&size=15 -> 200 ({count})", feed.Requests);
    }

    [Fact]
    public void Scrolling_loads_the_next_page_until_the_feed_ends_and_pulling_reloads_page_one()
    {
        var phone = feed.Start();

        // The first scroll adds page 2's 5 articles (15 + 5 = 20). The second asks for page 3,
        // which returns 0, and the list stays at 20.
        phone.Do("scroll");
        phone.Do("scroll");
        Assert.Equal(20, Section(phone).Articles.Count);
        // The count of distinct URLs equals the total count, so the appended pages bring no
        // duplicates.
        Assert.Equal(20, Section(phone).Articles.Select(a => a.Url).Distinct().Count());

        // A pull replaces the list with page 1 instead of appending to it, leaving 15 articles,
        // not 35.
        phone.Do("pull");
        Assert.Equal(15, Section(phone).Articles.Count);
        Assert.False(Section(phone).IsPullToRefreshBusy);
        // Cutting each entry at "page=" drops the shared prefix. The launch's page-1 request is
        // absent because Start cleared the log.
        Assert.Equal(new[] { "page=2&size=15 -> 200 (5)", "page=3&size=15 -> 200 (0)", "page=1&size=15 -> 200 (15)" },
            feed.Requests.Select(r => r.Substring(r.IndexOf("page="))));
    }

    [Fact]
    public void Tapping_an_article_opens_it_in_the_web_view_with_its_title_and_VIP_flag()
    {
        var phone = feed.Start();
        // Index 3 is the fourth article, which "tap 4" opens, so tap counts from 1.
        var article = Section(phone).Articles[3];

        phone.Do("tap 4");

        var page = Assert.IsType<WebViewPage>(phone.CurrentPage);
        var vm = (WebViewPageViewModel)page.BindingContext;
        Assert.Equal((article.Url, article.Title, true), (vm.Url, vm.WebTitle, vm.IsVip));
        Assert.Equal(article.Url, ((UrlWebViewSource)((WebView)page.Content).Source).Url);
    }

    [Fact]
    public void The_flyout_headers_VIP_route_opens_the_VIP_section()
    {
        var phone = feed.Start();

        phone.Do("vip");

        Assert.IsType<SectionPage>(phone.CurrentPage);
        Assert.Equal("VIP", phone.CurrentPage.Title);
        Assert.Equal(4, Section(phone).Articles.Count);
        // Assert.Single also proves the route made exactly one request.
        Assert.Equal("GET /api/feed?site=bratetor&section=unassigned&page=1&size=15 -> 200 (4)", Assert.Single(feed.Requests));
    }

    [Fact]
    public void About_shows_its_title_the_apps_version_and_build_and_the_sites_links()
    {
        var phone = feed.Start();

        phone.Do("flyout ABOUT");

        // Show gives a header line with the title and page type, then one indented line per item.
        // The version line uses the live AppInfo values.
        Assert.Equal(new[] { "== About (AboutPage)", "  Bratetor Mobile", $"  App Version {AppInfo.VersionString} ({AppInfo.BuildString})",
            "  Contact Us", "  Terms of Use", "  Privacy Policy" }, phone.Show());
    }

    [Fact]
    public void Picking_an_about_link_opens_its_address_in_the_web_view()
    {
        var phone = feed.Start();
        phone.Do("flyout ABOUT");

        // The second pick opens the address of the second link, Terms of Use.
        phone.Do("pick 2");

        var page = Assert.IsType<WebViewPage>(phone.CurrentPage);
        Assert.Equal("https://www.newssite.example/terms", ((UrlWebViewSource)((WebView)page.Content).Source).Url);
    }

    [Fact]
    public void Double_tapping_the_version_line_opens_the_hidden_test_page()
    {
        var phone = feed.Start();
        phone.Do("flyout ABOUT");

        phone.Do("doubletap App Version");

        Assert.IsType<TestPage>(phone.CurrentPage);
    }

    [Fact]
    public void Open_Web_Browser_and_Learn_more_open_the_site_through_the_launcher()
    {
        var phone = feed.Start();
        phone.Do("link testpage");

        // The launcher writes its action to the console, which Printed captures; both buttons open
        // the same site address.
        Assert.Contains("launcher: open https://www.newssite.example", Printed(phone, "press Open Web Browser"));
        Assert.Contains("launcher: open https://www.newssite.example", Printed(phone, "press Learn more"));
    }

    [Fact]
    public void Social_Share_and_the_web_views_share_button_share_what_their_view_models_build()
    {
        var phone = feed.Start();
        var article = Section(phone).Articles[0];
        phone.Do("link testpage");

        Assert.Contains("share: Share Text | test one | https://www.newssite.example", Printed(phone, "press Social Share"));

        phone.Do("back");
        phone.Do("tap 1");
        // Share output joins title, text and URL with " | "; an article share has an empty text
        // field.
        Assert.Contains($"share: {article.Title} |  | {article.Url}", Printed(phone, "share"));
    }

    [Fact]
    public void The_test_page_navigates_to_tipsheet_and_opens_the_hybrid_web_view()
    {
        var phone = feed.Start();
        phone.Do("link testpage");

        phone.Do("press Hybrid Web m");
        Assert.Equal("https://www.newssite.example", ((WebViewPageViewModel)phone.CurrentPage.BindingContext).Url);

        phone.Do("back");
        phone.Do("press Navigate Section");
        Assert.Equal("Tipsheet", phone.CurrentPage.Title);
        Assert.Equal(3, Section(phone).Articles.Count);
    }
}
