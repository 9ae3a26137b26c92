using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;

using CoreLib.Helpers;
using CoreLib.Services.Interfaces;
using Newtonsoft.Json;

namespace CoreLib.Services
{
    /// <summary>
    /// Fetches a section's feed from the site's feed server, one page at a time.
    /// </summary>
    public class ThFeedService : IFeedService<Article>
    {
        static readonly HttpClient client = new HttpClient();

        /// <summary>
        /// GET {feed}/api/feed?site=&amp;section=&amp;page=&amp;size=; throws when the server answers an error.
        /// </summary>
        public async Task<IEnumerable<Article>> GetFeed(Site site, string section, int pageIndex, int pageSize)
        {
            var feed = site.FeedBaseUrl.TrimEnd('/');
            var url = $"{feed}/api/feed?site={WebUtility.UrlEncode(AppConfig.AppDomain)}&section={WebUtility.UrlEncode(section)}&page={pageIndex}&size={pageSize}";

            using (var response = await client.GetAsync(url))
            {
                response.EnsureSuccessStatusCode();
                return JsonConvert.DeserializeObject<List<Article>>(await response.Content.ReadAsStringAsync());
            }
        }
    }
}
