/*
 * Starts the app: the constructor registers the feed and theme services, loads the site through
 * the theme service into AppConfig with its lower-cased name as AppDomain, then shows the shell;
 * OnStart starts AppCenter analytics and crash reporting.
 */
using System;
using CoreLib.Helpers;
using CoreLib.Services;
using CoreLib.Services.Interfaces;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using Microsoft.AppCenter;
using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;

namespace Bratetor
{
    public partial class App : Application
    {
        /// <summary>
        /// Resolved anew on each access, so it works only after the constructor's registrations.
        /// </summary>
        public IThmService<CoreLib.Site> ThmService => DependencyService.Get<IThmService<CoreLib.Site>>();

        public App()
        {
            InitializeComponent();

            DependencyService.Register<ThFeedService>();
            DependencyService.Register<ThmService>();

            CoreLib.Site site = ThmService.GetSite("Bratetor");
            AppConfig.Site = site;
            AppConfig.AppDomain = site.Name.ToLower();

            MainPage = new AppShell();
        }

        protected override void OnSleep()
        {
        }

        protected override void OnStart()
        {
            base.OnStart();
            // Handle when your app starts
            SetAppCenter();
        }

        /// <summary>
        /// Called from OnStart, so AppCenter starts after the constructor has set up the site and
        /// shell.
        /// </summary>
        private void SetAppCenter()
        {
            //Api key for AppCenter
            AppCenter.Start("android={android-app-secret};" + "ios={ios-app-secret};",
                typeof(Analytics), typeof(Crashes));
        }
    }
}
