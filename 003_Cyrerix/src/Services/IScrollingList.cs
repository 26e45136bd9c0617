namespace Cyrerix.Services;

/// <summary>
/// Contract for a paged list that loads in both directions. It tracks the loaded page range,
/// loading flags, an optional total and a generation, and it can load the next or previous page or
/// jump to any page.
/// </summary>
public interface IScrollingList
{
    int PageSize { get; }

    int FirstPage { get; }

    int LastPage { get; }

    int Generation { get; }

    bool HasPrevious { get; }

    bool HasNext { get; }

    int? TotalCount { get; }

    bool IsLoading { get; }

    bool LoadingPrevious { get; }

    bool LoadingNext { get; }

    bool Contains(int page);

    int RowsOn(int page);

    Task<bool> LoadNextAsync();

    Task<bool> LoadPreviousAsync();

    Task JumpAsync(int page);
}
