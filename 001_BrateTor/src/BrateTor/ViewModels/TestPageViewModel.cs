/*
 * Backs a test screen whose commands exercise platform features: opening a site in the external
 * browser, the system share sheet, and Shell navigation both to an absolute route and to the web
 * view page with query values.
 */
using System;
using System.Windows.Input;

using Xamarin.Forms;

using Xamarin.Essentials;

namespace Bratetor.ViewModels
{
    public class TestPageViewModel : BaseViewModel
    {
        #region Constructor
        public TestPageViewModel()
        {
            Title = "You found the secret test page! 🤫🤫";

            OpenWebCommand = new Command(() => Launcher.TryOpenAsync("https://www.newssite.example"));
            SocialShareCommand = new Command(async () => await Share.RequestAsync(new ShareTextRequest
            {
                Text = "test one",
                Title = "Share Text",
                Uri = "https://www.newssite.example"
            }));
            NavigateCommand = new Command(() => Shell.Current.GoToAsync(@"//root/tipsheet"));
            // The query has no vip value, so the web view page keeps IsVip false.
            HybridWebViewCommand = new Command(() => Shell.Current.GoToAsync("webviewpage?url=https://www.newssite.example&webtitle=Hybrid Web"));
        }
        #endregion

        /// <summary>
        /// Asks the share command to re-query CanExecute; the cast works because that command is
        /// created as a Command.
        /// </summary>
        void RefreshCanExecutes()
        {
            (SocialShareCommand as Command).ChangeCanExecute();
        }

        public ICommand NavigateCommand { get; set; }
        public ICommand HybridWebViewCommand { get; set; }

        public ICommand OpenWebCommand { get; }
        public ICommand SocialShareCommand { get; }
    }
}
