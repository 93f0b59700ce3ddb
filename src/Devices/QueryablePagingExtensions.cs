using System.Collections.Generic;
using System.Linq;
using System.Linq.Dynamic.Core;

namespace Ixtetor.Galralin.IdentityDevice.Devices;

public static class QueryablePagingExtensions
{
    /// <summary>
    /// Sorts by a column name with an optional " desc" (newest first when no sorting is given),
    /// then pages.
    /// </summary>
    public static List<T> ToPagedList<T>(this IQueryable<T> query, string sorting, int maxResultCount, int skipCount)
    {
        return query
            .OrderBy(string.IsNullOrWhiteSpace(sorting) ? "CreationTime desc" : sorting)
            .Skip(skipCount)
            .Take(maxResultCount)
            .ToList();
    }
}
