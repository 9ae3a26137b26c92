/*
 * Page built from its compiled XAML, then bound to a new view model so its bindings resolve
 * against that instance.
 */
using Bratetor.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Bratetor.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class WebViewPage : ContentPage
    {
        public WebViewPage()
        {
            this.InitializeComponent();
            this.BindingContext = new WebViewPageViewModel();
        }
    }
}
