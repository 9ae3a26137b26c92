using System.Collections.Generic;
using System.Threading.Tasks;

namespace CoreLib.Services.Interfaces
{
    /// <summary>
    /// Gives one page of a section's feed.
    /// </summary>
    public interface IFeedService<T>
    {
        Task<IEnumerable<T>> GetFeed(Site site, string section, int pageIndex, int pageSize);
    }
}
