/*
 * Starts the first article load when the page appears with an empty list, using the view model set
 * as BindingContext, and scrolls the list to its first item when the image button is clicked.
 */
using System;
using Bratetor.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Bratetor.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SectionPage : ContentPage
    {
        SectionPageViewModel ViewModel => BindingContext as SectionPageViewModel;

        public SectionPage()
        {
            InitializeComponent();
        }
        protected override void OnAppearing()
        {
            base.OnAppearing();
            // Loads only when nothing is loaded yet and neither a normal load nor a
            // pull-to-refresh is running.
            if (ViewModel != null &&
                ViewModel.CanLoadMore &&
                ViewModel.Articles.Count <= 0 &&
                !ViewModel.IsBusy &&
                !ViewModel.IsPullToRefreshBusy)
            {
                // Clearing the flag first means a later appearance fails this check while it stays
                // false, so no second load starts.
                ViewModel.CanLoadMore = false;
                ViewModel.LoadCommand.Execute(null);
            }
        }

        void ImageButton_Clicked(System.Object sender, System.EventArgs e)
        {
            list.ScrollTo(0, position: ScrollToPosition.MakeVisible, animate: true);
        }
    }
}
