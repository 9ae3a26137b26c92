using System.Collections.Generic;

namespace CoreLib
{
    /// <summary>
    /// A news site: its sections (the app's routes), its about links and the address of its feed.
    /// </summary>
    public class Site
    {
        public string Name { get; set; }
        public string FeedBaseUrl { get; set; }
        public List<SiteSection> Sections { get; set; } = new List<SiteSection>();
        public List<AboutLink> AboutLinks { get; set; } = new List<AboutLink>();
    }

    /// <summary>
    /// A section of a site: its shown name and its route, which is also its key in the feed.
    /// </summary>
    public class SiteSection
    {
        public string Name { get; set; }
        public string Route { get; set; }
    }

    /// <summary>
    /// A link shown on the about page.
    /// </summary>
    public class AboutLink
    {
        public string Title { get; set; }
        public string Url { get; set; }
    }
}
