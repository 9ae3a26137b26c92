// Stand-in for Microsoft.AppCenter.Analytics (not served): events are printed, not sent.
using System;

namespace Microsoft.AppCenter.Analytics
{
    public static class Analytics
    {
        public static void TrackEvent(string name)
        {
            Console.WriteLine("[Analytics] " + name);
        }
    }
}
