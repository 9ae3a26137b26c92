/*
 * Resource dictionary whose entries come from its compiled XAML, loaded when the constructor calls
 * InitializeComponent.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Bratetor.Styles
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class DarkTheme : ResourceDictionary
    {
        public DarkTheme()
        {
            this.InitializeComponent();
        }
    }
}
