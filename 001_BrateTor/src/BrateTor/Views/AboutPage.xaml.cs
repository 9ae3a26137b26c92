/*
 * Binds the page to a new AboutPageViewModel, and when a listed AboutLink is tapped, opens the web
 * view route with its URL encoded as a query parameter, then clears the selection.
 */
using System;
using System.ComponentModel;
using System.Net;
using CoreLib;
using Bratetor.ViewModels;
using Xamarin.Forms;

namespace Bratetor.Views
{
    [DesignTimeVisible(false)]
    public partial class AboutPage : ContentPage
    {
        public AboutPage()
        {
            InitializeComponent();

            BindingContext = new AboutPageViewModel();

            listView.ItemSelected += async (sender, args) =>
            {
                // Clearing the selection below raises ItemSelected again with null, and this
                // return stops that second call.
                if (listView.SelectedItem ==  null) return;

                var link = listView.SelectedItem as AboutLink;
                if (link != null)
                    await Shell.Current.GoToAsync("webviewpage?url="+WebUtility.UrlEncode(link.Url));

                // Resetting the selection lets the same entry be tapped again.
                listView.SelectedItem = null;
            };
        }
    }
}
