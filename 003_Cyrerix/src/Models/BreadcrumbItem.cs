namespace Cyrerix.Models;

/// <summary>One entry in a page's breadcrumb trail; the last entry usually has no link.</summary>
public record BreadcrumbItem(string Label, string? Href = null);
