/*
 * Loads a content view's compiled XAML markup, then binds the view to its own newly created view
 * model instance.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using Bratetor.ViewModels;

namespace Bratetor.Controls
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class FlyoutHeader : ContentView
	{
		public FlyoutHeader()
		{
			InitializeComponent();
			BindingContext = new FlyoutHeaderViewModel();
		}
	}
}
