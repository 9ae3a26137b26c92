namespace CoreLib.Helpers
{
    /// <summary>
    /// The site the app shows, set when the app starts.
    /// </summary>
    public static class AppConfig
    {
        public static Site Site { get; set; }
        public static string AppDomain { get; set; }
    }
}
