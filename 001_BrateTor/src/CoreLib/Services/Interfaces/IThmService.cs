namespace CoreLib.Services.Interfaces
{
    /// <summary>
    /// Gives the settings of a site by its name.
    /// </summary>
    public interface IThmService<T>
    {
        T GetSite(string name);
    }
}
