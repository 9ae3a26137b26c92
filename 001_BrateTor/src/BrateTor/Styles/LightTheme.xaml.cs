/*
 * Code-behind whose constructor loads a compiled XAML resource dictionary's entries from its
 * markup.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Bratetor.Styles
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class LightTheme : Xamarin.Forms.ResourceDictionary
	{
		public LightTheme ()
		{
			InitializeComponent ();
		}
	}
}
