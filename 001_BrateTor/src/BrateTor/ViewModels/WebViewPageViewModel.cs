/*
 * Holds the state for the in-app web page. Shell fills Url, WebTitle and Vip from the query string
 * and the text values are URL-decoded, while the share command sends the page title and address to
 * the system share sheet.
 */
using System;
using System.Net;
using System.Windows.Input;

using Xamarin.Forms;
using Xamarin.Essentials;

namespace Bratetor.ViewModels
{
    [QueryProperty("Url", "url")]
    [QueryProperty("WebTitle", "webtitle")]
    [QueryProperty("Vip", "vip")]
    public class WebViewPageViewModel : BaseViewModel
    {
        string vip;

        public string Vip
        {
            set
            {
                // TryParse leaves b false on failure, so only "true", in any letter case, marks
                // the page as VIP.
                bool.TryParse(value, out var b);

                IsVip = b; OnPropertyChanged(nameof(IsVip));
            }
        }

        bool isvip;
        public bool IsVip { get { return isvip; } set { isvip = value; OnPropertyChanged(nameof(IsVip)); } }

        string url;
        public string Url
        {
            get { return url; }
            set { url = WebUtility.UrlDecode(value ?? ""); OnPropertyChanged(nameof(Url)); }
        }

        string webtitle;
        public string WebTitle
        {
            get { return webtitle; }
            set { webtitle = WebUtility.UrlDecode(value); OnPropertyChanged(nameof(WebTitle)); }
        }

        public ICommand ShareCommand { get; set; }

        #region Constructor
        public WebViewPageViewModel()
        {
            Title = "qq";

            ShareCommand = new Command(async () => await Share.RequestAsync(new ShareTextRequest
            {
                Title = WebTitle,
                Uri = Url.Replace("?noheader=1", "")
            }));
        }
        #endregion
    }
}
