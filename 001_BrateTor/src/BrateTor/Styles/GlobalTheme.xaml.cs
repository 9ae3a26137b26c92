/*
 * Backs a resource dictionary whose XAML markup is compiled at build time.
 */
using Xamarin.Forms.Xaml;
using Xamarin.Forms;

namespace Bratetor.Styles
{
    [XamlCompilationAttribute(XamlCompilationOptions.Compile)]
    public partial class GlobalTheme : ResourceDictionary
    {
        public GlobalTheme()
        {
            // Loads the resources declared in the paired XAML into this dictionary.
            InitializeComponent();
        }
    }
}
