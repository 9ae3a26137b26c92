using System;

namespace CoreLib
{
    /// <summary>
    /// An article of a section's feed.
    /// </summary>
    public class Article
    {
        public string Title { get; set; }
        public string Url { get; set; }
        public string Image { get; set; }
        public DateTime PublishedDate { get; set; }
        public Author Author { get; set; }
        public bool IsVip { get; set; }

        /// <summary>
        /// The badge shown on VIP articles.
        /// </summary>
        public string VipImage => IsVip ? "th_vip.png" : null;
    }

    public class Author
    {
        public string Name { get; set; }
    }

    /// <summary>
    /// The kind of object a page shows.
    /// </summary>
    public enum SystemObjectType
    {
    }
}
