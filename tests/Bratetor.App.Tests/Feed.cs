using FormsHost;
using NewsServer;
using Xunit;

// Xamarin.Forms keeps one Application, one Shell and one DependencyService per process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Bratetor.App.Tests;

/// <summary>The NewsServer stand-in on 127.0.0.1 (a free port) with its sample articles, for all the tests.</summary>
public sealed class Feed : IDisposable
{
    public FeedServer Server { get; } = new(Path.Combine(AppContext.BaseDirectory, "feed.json"));

    /// <summary>A phone with the app started against the feed; the log holds only what follows.</summary>
    public Phone Start()
    {
        var phone = new Phone();
        phone.Start(Server.Url);
        Requests.Clear();
        return phone;
    }

    public List<string> Requests => Server.Log;

    public void Dispose() => Server.Dispose();
}
