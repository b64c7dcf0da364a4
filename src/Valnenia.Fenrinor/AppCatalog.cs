namespace Valnenia.Fenrinor;

/// <summary>The product's own links.</summary>
public static class AppCatalog
{
    /// <summary>
    /// PreviewUrl is built from UpdateFeed.Host, so it always names the same host as the update
    /// feed.
    /// </summary>
    public static class Product
    {
        /// <summary>Where voluntary support is given.</summary>
        public const string SupportUrl = "https://buymeacoffee.com/pdfviewer-dev";

        /// <summary>The product's site, where preview builds and reports go.</summary>
        public const string PreviewUrl = "https://" + UpdateFeed.Host + "/";
    }
}
