// Stand-in for Microsoft.AppCenter.Crashes (not served): the app only names it as a service to start.
namespace Microsoft.AppCenter.Crashes
{
    public static class Crashes
    {
    }
}
