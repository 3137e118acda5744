namespace MelviLin.DTOs.Paging;

public class PagedResult<T>
{
    public List<T> Items { get; set; } = new List<T>();

    /// <summary>Every match of the filter, not only the returned page.</summary>
    public long TotalCount { get; set; }

    public int Page { get; set; }

    public int PageSize { get; set; }
}
