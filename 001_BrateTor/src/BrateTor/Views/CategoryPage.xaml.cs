/*
 * Code-behind for a page that starts the first article load from its bound view model when the
 * page appears, and scrolls its list back to the top when the image button is tapped.
 */
using System;
using Bratetor.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Bratetor.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class CategoryPage : ContentPage
    {
        SectionPageViewModel ViewModel => BindingContext as SectionPageViewModel;

        public CategoryPage()
        {
            InitializeComponent();
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            if (ViewModel != null &&
                ViewModel.CanLoadMore &&
                ViewModel.Articles.Count == 0 &&
                !ViewModel.IsBusy && !ViewModel.IsPullToRefreshBusy)
            {
                // Clearing CanLoadMore before executing stops a second appearance from starting
                // another load before articles arrive.
                ViewModel.CanLoadMore = false;
                ViewModel.LoadCommand.Execute(null);
            }
        }

        private void ImageButton_Clicked(object sender, EventArgs e)
        {
            // Animated scroll to item index 0; the group index -1 means the list is treated as
            // ungrouped.
            list.ScrollTo(0, -1, ScrollToPosition.MakeVisible, true);
        }
    }
}
