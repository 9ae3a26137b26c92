/*
 * A Xamarin.Forms web view subclass that adds no members of its own, giving a separate control
 * type.
 */
using Xamarin.Forms;

namespace Bratetor.CustomRenderer
{
    public class ThmWebView : WebView
    {
        public ThmWebView() { }
    }
}
