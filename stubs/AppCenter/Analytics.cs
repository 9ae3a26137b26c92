// Stand-in for Microsoft.AppCenter.Analytics (not served): events are recorded and printed, not sent.
using System;
using System.Collections.Generic;

namespace Microsoft.AppCenter.Analytics
{
    public static class Analytics
    {
        /// <summary>
        /// The events tracked so far, oldest first.
        /// </summary>
        public static List<string> Events { get; } = new List<string>();

        public static void TrackEvent(string name)
        {
            lock (Events)
                Events.Add(name);
            Console.WriteLine("[Analytics] " + name);
        }
    }
}
