namespace JALTENIA.AuthGateway.Database.Extensions.Common
{
    /// <summary>
    /// One page of a listing: the rows of the page, how many rows match in all, and the page size
    /// that was asked for.
    /// </summary>
    public class PagedList<T> where T : class
    {
        public List<T> Data { get; } = new List<T>();
        public int TotalCount { get; set; }
        public int PageSize { get; set; }

        public PagedList()
        {
        }

        public PagedList(List<T> data, int totalCount, int page, int pageSize)
        {
            Data.AddRange(data);
            TotalCount = totalCount;
            PageSize = pageSize;
        }
    }
}
