using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using CoreLib.Services.Interfaces;
using Newtonsoft.Json;

namespace CoreLib.Services
{
    /// <summary>
    /// Reads the sites from the file shipped inside CoreLib.
    /// </summary>
    public class ThmService : IThmService<Site>
    {
        static readonly Lazy<List<Site>> sites = new Lazy<List<Site>>(() =>
        {
            using (var stream = typeof(ThmService).Assembly.GetManifestResourceStream("CoreLib.sites.json"))
            using (var reader = new StreamReader(stream))
                return JsonConvert.DeserializeObject<List<Site>>(reader.ReadToEnd());
        });

        /// <summary>
        /// The site of that name (any case), or null.
        /// </summary>
        public Site GetSite(string name) =>
            sites.Value.FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));
    }
}
