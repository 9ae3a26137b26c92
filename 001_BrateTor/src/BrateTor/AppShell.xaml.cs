/*
 * Builds the app's Shell and registers route names so pages outside the Shell's visual hierarchy
 * can be opened by name.
 */
using System;
using Bratetor.Views;
using Bratetor.ViewModels;

using Xamarin.Forms;

namespace Bratetor
{
    public partial class AppShell : Xamarin.Forms.Shell
    {
        public AppShell()
        {
            InitializeComponent();
            // Registration must happen before any navigation uses these route strings.
            RegisterRoutes();
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
        }

        private void RegisterRoutes()
        {
            // Each string maps to a page type, which Shell creates when navigating to that route.
            Routing.RegisterRoute("testpage", typeof(TestPage));
            Routing.RegisterRoute("webviewpage", typeof(WebViewPage));
            Routing.RegisterRoute("sectionpage", typeof(SectionPage));
        }

        void FlyoutItem_Appearing(object sender, EventArgs e)
        {
        }
    }
}
