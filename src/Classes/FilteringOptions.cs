namespace Calrivel.Classes
{
    /// <summary>
    /// The location page's current filter, shared with ServersFilteringConverter.
    /// </summary>
    public static class FilteringOptions
    {
        public static string tag = "";
        public static string search = "";
        public static bool favoritesOnly = false;
    }
}
