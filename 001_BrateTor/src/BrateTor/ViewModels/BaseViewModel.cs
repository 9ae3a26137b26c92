/*
 * A common base for view models: it resolves the feed and site services from the Xamarin.Forms
 * dependency service on each access, holds the current site and page title, and keeps paired busy
 * flags so bindings can use either sense. Every property change goes through SetProperty, which
 * raises PropertyChanged only when the stored value actually differs.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

using Xamarin.Forms;

using CoreLib;
using CoreLib.Services;
using CoreLib.Services.Interfaces;

namespace Bratetor.ViewModels
{
    public class BaseViewModel : INotifyPropertyChanged
    {
        public IFeedService<Article> FeedService => DependencyService.Get<IFeedService<Article>>();
        public IThmService<Site> ThmService => DependencyService.Get<IThmService<Site>>();

        public Site Site { get => site; set => SetProperty(ref site, value); }
        public string Title { get => title; set => SetProperty(ref title, value); }


        bool isPullToRefreshBusy = false;
        public bool IsPullToRefreshBusy
        {
            get { return isPullToRefreshBusy; }
            // The inverse flag is updated only on a real change, so IsPullNotBusy always mirrors
            // this value; its setter is private, so the pair cannot drift apart.
            set { if (SetProperty(ref isPullToRefreshBusy, value)) { IsPullNotBusy = !isPullToRefreshBusy; } }
        }

        bool isPullNotBusy = true;
        public bool IsPullNotBusy
        {
            get { return isPullNotBusy; }
            private set { SetProperty(ref isPullNotBusy, value); }
        }

        bool isBusy = false;
        public bool IsBusy { get { return isBusy; } set { if (SetProperty(ref isBusy, value)) { IsNotBusy = !isBusy; } } }

        bool isNotBusy = true;
        public bool IsNotBusy { get { return isNotBusy; } private set { SetProperty(ref isNotBusy, value); } }

        bool canLoadMore = true;
        public const string CanLoadMorePropertyName = "CanLoadMore";
        /// <summary>
        /// The change is raised under the constant name rather than the caller's name; both are
        /// "CanLoadMore".
        /// </summary>
        public bool CanLoadMore { get { return canLoadMore; } set { SetProperty(ref canLoadMore, value, CanLoadMorePropertyName); } }

        Site site = new Site();
        string title = string.Empty;

        protected bool SetProperty<T>(ref T backingStore, T value, [CallerMemberName] string propertyName = "", Action onChanged = null)
        {
            // This uses the type's default equality, so setting the same string or bool again
            // returns false and raises nothing; onChanged runs before listeners are notified.
            if (EqualityComparer<T>.Default.Equals(backingStore, value))
                return false;
            backingStore = value;
            onChanged?.Invoke();
            OnPropertyChanged(propertyName);

            return true;
        }

        #region INotifyPropertyChanged

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string propertyName = "")
        {
            // The delegate is copied first, so a handler that unsubscribes between the null check
            // and the call cannot cause a null reference.
            var changed = PropertyChanged;
            if (changed == null)
                return;

            changed.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion
    }
}
