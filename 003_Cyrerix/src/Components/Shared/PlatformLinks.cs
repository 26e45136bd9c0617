namespace Cyrerix.Components.Shared;

/// <summary>
/// Links to the product's public documentation, the site the sidebar's Documentation entry
/// opens.
/// </summary>
public static class PlatformLinks
{
    /// <summary>The documentation chapter of that name, e.g. "ingest".</summary>
    public static string DocsChapter(string chapter) => "https://product.example/docs/" + Uri.EscapeDataString(chapter);
}
