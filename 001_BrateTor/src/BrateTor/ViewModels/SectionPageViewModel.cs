/*
 * Drives a section's article list. The constructor takes the section from the last segment of the
 * current Shell route, looks up its display name in the "Bratetor" site, and wires the load,
 * load-more and tap commands. Loading goes through one method that either resets the list to page
 * one or appends the next page from the feed service, and the busy flags let only one load run at
 * a time. Tapping an article navigates to the web view page with its URL, title and VIP flag in
 * the query.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net;
using System.Net.Http;

using Xamarin.Forms;
using CoreLib;
using CoreLib.Services;
using CoreLib.Services.Interfaces;
using Microsoft.AppCenter.Analytics;
using System.Threading.Tasks;

namespace Bratetor.ViewModels
{
    [QueryProperty(nameof(Sec), "sec")]
    public class SectionPageViewModel : BaseViewModel
    {
        public Command LoadCommand { get; set; }
        public Command LoadMoreCommand { get; set; }
        public Command RefreshCommand => LoadCommand;
        public Command<Article> TapCommand { get; set; }

        public string Section { get; set; }
        /// <summary>
        /// Shell sets this from the "sec" query value; it re-resolves the title and falls back to
        /// an empty string when the site or route is not found.
        /// </summary>
        public string Sec { set { Section = value; Title = Site?.Sections.FirstOrDefault(n => n.Route == Section)?.Name ?? ""; } }
        public SystemObjectType SystemObjectType { get; set; }

        public int PageIndex { get; set; } = 1;
        public int PageSize { get; set; } = 15;

        private ObservableCollection<Article> articles;
        public ObservableCollection<Article> Articles { get { return articles; } set { articles = value; OnPropertyChanged(nameof(Articles)); } }

        public SectionPageViewModel()
        {
            try
            {
                var route = Shell.Current.CurrentState.Location.OriginalString;
                // For a location such as "//root/news", LastIndexOf finds the final slash and the
                // substring yields "news"; with no slash it yields the whole string.
                Section = route.Substring(route.LastIndexOf("/") + 1);
                Site = ThmService.GetSite("Bratetor");
                Title = Site?.Sections.FirstOrDefault(n => n.Route == Section)?.Name ?? "";
                Articles = new ObservableCollection<Article>();

                LoadCommand = new Command(async () => { await ExecuteLoadCommand(false); });
                LoadMoreCommand = new Command(async () => { await ExecuteLoadCommand(true); });
                TapCommand = new Command<Article>(async a => await Shell.Current.GoToAsync(
                    $"webviewpage?url={WebUtility.UrlEncode(a.Url)}&webtitle={WebUtility.UrlEncode(a.Title)}&vip={a.IsVip}"));
                Analytics.TrackEvent("SectionPage finished loading.");
            }
            catch (Exception x)
            {
                Analytics.TrackEvent("SectionPage Exception: " + x.Message);
                throw;
            }
        }

        async Task ExecuteLoadCommand(bool loadmore)
        {
            if (IsBusy || IsPullToRefreshBusy)
                return;

            // Both flags are set together and cleared in finally, so a failed load still allows
            // the next one.
            IsPullToRefreshBusy = true; IsBusy = true;

            try
            {
                // clear current list if request not for more data
                if (!loadmore)
                {
                    Articles.Clear();
                    PageIndex = 1;
                }

                // get data from service
                var feed = await FeedService.GetFeed(Site, Section, PageIndex, PageSize);

                // add feed to list
                foreach (var item in feed)
                    Articles.Add(item);

                // the next load-more asks for the page after this one, until the feed ends
                if (feed.Any())
                    PageIndex++;
            }
            catch (Exception)
            {
                await Shell.Current.DisplayAlert("Error", "Unable to load...", "OK");
            }
            finally
            {
                IsPullToRefreshBusy = false; IsBusy = false;
            }
        }
    }
}
