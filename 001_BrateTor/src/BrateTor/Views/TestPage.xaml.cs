/*
 * Builds a compiled-XAML page whose constructor assigns two Material Icons font images: a white
 * one on the XAML-declared BackArrow and a black one as this page's Shell back button icon.
 */
using Bratetor.ViewModels;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Bratetor.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class TestPage : ContentPage
    {
        public TestPage()
        {
            // Must run first, because it creates BackArrow from the XAML; assigning its Source
            // earlier would hit a null reference.
            InitializeComponent();

            // iOS finds the font by its family name, while other platforms need the font file
            // path, then "#", then the family name.
            BackArrow.Source = new FontImageSource
            {
                Glyph = "",
                FontFamily = Device.RuntimePlatform == Device.iOS ?
                "MaterialIcons-Regular" :
                "Fonts/MaterialIcons-Regular.ttf#MaterialIcons-Regular",
                Size = 44,
                Color = Color.White
            };

            // Replaces the Shell back button icon for this page only, using the same font lookup
            // as BackArrow.
            Shell.SetBackButtonBehavior(this, new BackButtonBehavior()
            {
                IconOverride = new FontImageSource
                {
                    Glyph = "",
                    FontFamily = Device.RuntimePlatform == Device.iOS ?
                    "MaterialIcons-Regular" :
                    "Fonts/MaterialIcons-Regular.ttf#MaterialIcons-Regular",
                    Size = 44,
                    Color = Color.Black
                }
            });
        }
    }
}
