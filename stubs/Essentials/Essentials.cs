// Stand-in for the device's part of Xamarin.Essentials (the package's portable build throws "not implemented"):
// the installed app's version is the host program's, and the launcher and the share sheet print what the phone
// would open or share.
using System;
using System.Reflection;
using System.Threading.Tasks;

namespace Xamarin.Essentials
{
    public static class AppInfo
    {
        static readonly Assembly host = Assembly.GetEntryAssembly();

        /// <summary>
        /// The version the host program carries, without its source revision.
        /// </summary>
        public static string VersionString => host.GetCustomAttribute<AssemblyInformationalVersionAttribute>().InformationalVersion.Split('+')[0];

        /// <summary>
        /// The host program's build: its file version.
        /// </summary>
        public static string BuildString => host.GetCustomAttribute<AssemblyFileVersionAttribute>().Version;
    }

    public static class Launcher
    {
        /// <summary>
        /// Opens an absolute address as the phone's app for it would; anything else no app can open.
        /// </summary>
        public static Task<bool> TryOpenAsync(string uri)
        {
            var opens = Uri.TryCreate(uri, UriKind.Absolute, out _);
            if (opens)
                Console.WriteLine("launcher: open " + uri);
            return Task.FromResult(opens);
        }
    }

    public static class Share
    {
        /// <summary>
        /// Shows the share sheet with the request's title, text and address.
        /// </summary>
        public static Task RequestAsync(ShareTextRequest request)
        {
            Console.WriteLine($"share: {request.Title} | {request.Text} | {request.Uri}");
            return Task.CompletedTask;
        }
    }

    public abstract class ShareRequestBase
    {
        public string Title { get; set; }
    }

    public class ShareTextRequest : ShareRequestBase
    {
        public string Text { get; set; }
        public string Uri { get; set; }
    }
}
