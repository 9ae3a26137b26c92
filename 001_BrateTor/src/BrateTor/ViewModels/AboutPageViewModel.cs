/*
 * Backs the About screen: it reads the "Bratetor" site from the shared site service, copies its
 * about-links into a list when there are any, and exposes the app's version and build strings plus
 * a command that navigates to the "testpage" route.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;

using Xamarin.Forms;

namespace Bratetor.ViewModels
{
    public class AboutPageViewModel : BaseViewModel
    {
        public AboutPageViewModel()
        {
            Title = "About";

            Site = ThmService.GetSite("Bratetor");

            //check if site has links
            if (Site != null && Site.AboutLinks.Any())
            {
                // AboutLinks stays null when the site is missing or has no links.
                AboutLinks = Site.AboutLinks.ToList();
            }

            // hidden test page navigation
            NavigateCommand = new Command(() => Shell.Current.GoToAsync("testpage"));
        }

        public string VersionString => Xamarin.Essentials.AppInfo.VersionString;
        public string BuildString => Xamarin.Essentials.AppInfo.BuildString;

        public List<CoreLib.AboutLink> AboutLinks { get; set; }
        public ICommand NavigateCommand { get; set; }
    }
}
