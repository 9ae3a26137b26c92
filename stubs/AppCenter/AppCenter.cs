// Stand-in for Microsoft.AppCenter (not served): no service is reached; Start records and prints what it is given.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.AppCenter
{
    public static class AppCenter
    {
        /// <summary>
        /// The services of the last Start.
        /// </summary>
        public static IReadOnlyList<Type> Services { get; private set; } = new Type[0];

        public static void Start(string appSecret, params Type[] services)
        {
            Services = services;
            Console.WriteLine("[AppCenter] start: " + string.Join(", ", services.Select(s => s.Name)));
        }
    }
}
