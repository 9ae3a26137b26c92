/*
 * Commands for the Shell flyout header that close the flyout and then navigate by route through
 * Shell.Current. One command opens the web view route, passing the URL and page title in the query
 * string. The other ignores its parameter and opens the section route with a fixed section value.
 */
using System;
using Xamarin.Forms;

namespace Bratetor.ViewModels
{
    public class FlyoutHeaderViewModel
    {
        public FlyoutHeaderViewModel()
        {
            try
            {
                JoinVipRouteCommand = new Command(async () =>
                {
                    var state = Shell.Current.CurrentState;
                    // The flyout is hidden before navigation is awaited, so it is already closed
                    // when the routed page appears.
                    Shell.Current.FlyoutIsPresented = false;
                    await Shell.Current.GoToAsync("webviewpage?url=https://news.example/subscribe&webtitle=Homepage");
                });


                VipRouteCommand = new Command<object>(async (sender) =>
                {
                    var state = Shell.Current.CurrentState;
                    Shell.Current.FlyoutIsPresented = false;
                    await Shell.Current.GoToAsync("sectionpage?sec=unassigned");
                });

            }
            catch (Exception)
            {
                throw;
            }

        }

        public Command JoinVipRouteCommand { get; set; }
        public Command LoginModalRouteCommand { get; set; }
        public Command VipRouteCommand { get; set; }
        public Command HomeRouteCommand { get; set; }
    }
}
