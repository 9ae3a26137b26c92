// Stand-in for the phone platform's services that Xamarin.Forms asks for (what Forms.Init installs on a device):
// the main thread is the caller's, sizes are fixed numbers, storage is a temporary folder.
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using IOFileAccess = System.IO.FileAccess;

namespace FormsHost;

public class PlatformServices : IPlatformServices
{
    static readonly HttpClient http = new();

    public bool IsInvokeRequired => false;
    public OSAppTheme RequestedTheme => OSAppTheme.Light;
    public string RuntimePlatform => "FormsHost";

    /// <summary>
    /// Runs the action at once on the calling thread, where a device posts it to its UI thread's
    /// queue and returns first.
    /// </summary>
    public void BeginInvokeOnMainThread(Action action) => action();
    public Ticker CreateTicker() => new TimerTicker();
    public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies();
    public string GetHash(string input) => GetMD5Hash(input);
    public string GetMD5Hash(string input) => Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(input))).ToLowerInvariant();
    public Color GetNamedColor(string name) => Color.Default;
    /// <summary>
    /// Every view measures 100 by 40 whatever its constraints, where a device measures the native
    /// control.
    /// </summary>
    public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint) => new SizeRequest(new Size(100, 40));
    public Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken) => http.GetStreamAsync(uri, cancellationToken);
    public IIsolatedStorageFile GetUserStoreForApplication() => new StorageFolder();
    public void OpenUriAction(Uri uri) => Console.WriteLine("open " + uri);
    public void QuitApplication() { }

    public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes) => size switch
    {
        NamedSize.Micro => 10, NamedSize.Small => 12, NamedSize.Medium => 16, NamedSize.Large => 20,
        NamedSize.Title => 24, NamedSize.Subtitle => 18, NamedSize.Header => 14, _ => 14,
    };

    public void StartTimer(TimeSpan interval, Func<bool> callback)
    {
        Timer? timer = null;
        // The callback runs on a thread-pool thread, not on the main thread as on a device.
        timer = new Timer(_ => { if (!callback()) timer!.Dispose(); }, null, interval, interval);
    }

    class TimerTicker : Ticker
    {
        Timer? timer;
        protected override void EnableTimer() => timer = new Timer(_ => SendSignals(), null, 16, 16);
        protected override void DisableTimer() => timer?.Dispose();
    }
}

/// <summary>The app's storage, in a folder under the temporary path.</summary>
public class StorageFolder : IIsolatedStorageFile
{
    static readonly string root = Path.Combine(Path.GetTempPath(), "FormsHost-" + Environment.ProcessId);

    static string Full(string path) => Path.Combine(root, path);

    public Task CreateDirectoryAsync(string path) => Task.FromResult(Directory.CreateDirectory(Full(path)));
    public Task<bool> GetDirectoryExistsAsync(string path) => Task.FromResult(Directory.Exists(Full(path)));
    public Task<bool> GetFileExistsAsync(string path) => Task.FromResult(File.Exists(Full(path)));
    public Task<DateTimeOffset> GetLastWriteTimeAsync(string path) => Task.FromResult(new DateTimeOffset(File.GetLastWriteTimeUtc(Full(path))));
    public Task<Stream> OpenFileAsync(string path, FileMode mode, IOFileAccess access) => OpenFileAsync(path, mode, access, FileShare.Read);
    public Task<Stream> OpenFileAsync(string path, FileMode mode, IOFileAccess access, FileShare share) =>
        Task.FromResult<Stream>(new FileStream(Full(path), mode, access, share));
}

/// <summary>The platform's own resources, which the app's resources sit on.</summary>
public class SystemResources : ISystemResourcesProvider
{
    public IResourceDictionary GetSystemResources() => new ResourceDictionary();
}
