// Stand-in for the phone: it starts the real App as a platform does, shows its pages as text, answers the
// alerts they raise as a person would (the alert's cancel button), and turns a person's touches into what
// the platform does for them.
using System.Collections;
using CoreLib.Services;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace FormsHost;

public class Phone
{
    /// <summary>Alerts raised so far, as "title: message [button]".</summary>
    public List<string> Alerts { get; } = new();

    public Bratetor.App App { get; private set; } = null!;
    public Shell Shell => (Shell)App.MainPage;

    /// <summary>Installs the platform's services and starts the app against the feed at that address.</summary>
    public Bratetor.App Start(string feedUrl)
    {
        Device.PlatformServices = new PlatformServices();
        DependencyService.Register<ISystemResourcesProvider, SystemResources>();
        MessagingCenter.Unsubscribe<Page, AlertArguments>(this, Page.AlertSignalName);
        MessagingCenter.Subscribe<Page, AlertArguments>(this, Page.AlertSignalName, (page, alert) =>
        {
            lock (Alerts) Alerts.Add($"{alert.Title}: {alert.Message} [{alert.Cancel}]");
            alert.SetResult(false);
        });
        new ThmService().GetSite("Bratetor").FeedBaseUrl = feedUrl;

        App = new Bratetor.App();
        App.SendStart();
        Appear();
        return App;
    }

    /// <summary>The page on screen: the top of the pushed pages, or the chosen flyout item's page.</summary>
    public Page CurrentPage
    {
        get
        {
            var section = Shell.CurrentItem.CurrentItem;
            return section.Stack.Count > 1 ? section.Stack[^1]
                : ((IShellContentController)section.CurrentItem).GetOrCreateContent();
        }
    }

    /// <summary>Runs one line of input, as the platform does for a person's touch; "show" changes nothing.</summary>
    public void Do(string line)
    {
        var words = line.Trim().Split(' ', 2);
        var arg = words.Length > 1 ? words[1] : "";
        switch (words[0])
        {
            case "show": break;
            case "flyout": Navigate("//root/" + FlyoutRoute(arg)); break;
            case "vip": ((Command)((dynamic)Shell.FlyoutHeader).BindingContext.VipRouteCommand).Execute(null); break;
            case "back": Navigate(".."); break;
            case "link": Navigate(arg); break;
            case "pull": ((IElementController)Find<RefreshView>(CurrentPage).First()).SetValueFromRenderer(RefreshView.IsRefreshingProperty, true); break;
            case "scroll": Find<CollectionView>(CurrentPage).First().SendRemainingItemsThresholdReached(); break;
            case "tap": Tap(int.Parse(arg)); break;
            case "doubletap": DoubleTap(arg); break;
            case "press": ((IButtonController)Find<Button>(CurrentPage).First(b => b.Text == arg)).SendClicked(); break;
            case "pick": Pick(int.Parse(arg)); break;
            case "share": Find<ImageButton>(Shell.GetTitleView(CurrentPage)).First().SendClicked(); break;
            default: throw new ArgumentException("unknown input: " + line);
        }
        Appear();
    }

    string FlyoutRoute(string title) =>
        Shell.Items.SelectMany(i => i.Items).SelectMany(s => s.Items).First(c => c.Title == title).Route;

    void Navigate(string route) => Shell.GoToAsync(route).Wait(TimeSpan.FromSeconds(10));

    /// <summary>Shows the current page, as the platform does after each change, and waits while it loads.</summary>
    void Appear()
    {
        var page = CurrentPage;
        // a renderer now stands behind the shell and the page: what they send to the platform (alerts) is shown
        Shell.IsPlatformEnabled = true;
        page.IsPlatformEnabled = true;
        ((IPageController)page).SendAppearing();
        var until = DateTime.UtcNow.AddSeconds(10);
        while (Find<RefreshView>(page).Any(r => r.IsRefreshing) && DateTime.UtcNow < until)
            Thread.Sleep(10);
    }

    /// <summary>Taps the nth (from 1) item of the page's list.</summary>
    void Tap(int n)
    {
        var item = Realize(Find<CollectionView>(CurrentPage).First()).ElementAt(n - 1);
        var tap = Find<View>(item).SelectMany(v => v.GestureRecognizers).OfType<TapGestureRecognizer>().First();
        tap.Command.Execute(tap.CommandParameter);
    }

    /// <summary>Double-taps the label whose text starts with that text, as the platform does for its two-tap gestures.</summary>
    void DoubleTap(string text)
    {
        var label = Find<Label>(CurrentPage).First(l => Text(l)?.StartsWith(text) == true);
        foreach (var tap in label.GestureRecognizers.OfType<TapGestureRecognizer>().Where(t => t.NumberOfTapsRequired == 2))
            tap.SendTapped(label);
    }

    /// <summary>Picks the nth (from 1) row of the page's list view.</summary>
    void Pick(int n)
    {
        var list = Find<ListView>(CurrentPage).First();
        list.SelectedItem = list.ItemsSource.Cast<object>().ElementAt(n - 1);
    }

    /// <summary>The page as text: its title, then what each visible element shows, in tree order.</summary>
    public List<string> Show()
    {
        var page = CurrentPage;
        var lines = new List<string> { $"== {page.Title} ({page.GetType().Name})" };
        Print(page, lines);
        lock (Alerts) lines.AddRange(Alerts.Select(a => "alert " + a));
        lock (Alerts) Alerts.Clear();
        return lines;
    }

    static void Print(Element element, List<string> lines)
    {
        if (element is VisualElement { IsVisible: false })
            return;
        switch (element)
        {
            case Label label:
                var text = Text(label);
                if (!string.IsNullOrWhiteSpace(text)) lines.Add("  " + text);
                return;
            case Button button: lines.Add($"  [{button.Text}]"); return;
            case Image { Source: FileImageSource file } when file.File == "th_vip.png": lines.Add("  (VIP)"); return;
            case WebView { Source: UrlWebViewSource web }: lines.Add("  web " + web.Url); return;
            case ItemsView items:
                var realized = Realize(items).ToList();
                foreach (var view in realized)
                {
                    var shown = new List<string>();
                    Print(view, shown);
                    lines.Add("  - " + string.Join(" | ", shown.Select(l => l.Trim())));
                }
                lines.Add(realized.Count == 0 ? "  (empty list)" : $"  ({realized.Count} items)");
                return;
            case ListView list:
                foreach (var row in list.ItemsSource?.Cast<object>() ?? Enumerable.Empty<object>())
                {
                    var cell = (ViewCell)list.ItemTemplate.CreateContent();
                    cell.BindingContext = row;
                    Print(cell.View, lines);
                }
                return;
        }
        foreach (var child in ((IElementController)element).LogicalChildren)
            Print(child, lines);
    }

    static string? Text(Label label) => label.FormattedText?.Spans.Aggregate("", (s, span) => s + span.Text) ?? label.Text;

    /// <summary>Creates each item's view from the list's template, as a renderer does when the item scrolls in.</summary>
    static IEnumerable<View> Realize(ItemsView items)
    {
        foreach (var item in (items.ItemsSource as IEnumerable)?.Cast<object>().ToList() ?? new List<object>())
        {
            var view = (View)items.ItemTemplate.CreateContent();
            view.Parent = items;
            view.BindingContext = item;
            yield return view;
        }
    }

    static IEnumerable<T> Find<T>(Element element) where T : Element
    {
        if (element is T t)
            yield return t;
        foreach (var child in ((IElementController)element).LogicalChildren)
            foreach (var found in Find<T>(child))
                yield return found;
    }
}
