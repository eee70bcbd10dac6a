using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;

namespace JALTENIA.AuthGateway.Database.Extensions.Extensions
{
    public static class QueryableExtensions
    {
        /// <summary>
        /// Applies the filter only when the condition holds.
        /// </summary>
        public static IQueryable<T> WhereIf<T>(this IQueryable<T> query, bool condition, Expression<Func<T, bool>> predicate)
        {
            return condition ? query.Where(predicate) : query;
        }

        /// <summary>
        /// Includes the named navigations (dotted paths allowed). Names that are no navigation of
        /// T, such as a plain column asked for by a listing, are passed over.
        /// </summary>
        public static IQueryable<T> IncludeMany<T>(this IQueryable<T> query, string?[]? includes) where T : class
        {
            if (includes == null)
                return query;

            foreach (var include in includes.Where(x => !string.IsNullOrEmpty(x)))
            {
                var property = typeof(T).GetProperty(include!.Split('.')[0]);
                if (property == null || property.PropertyType == typeof(string) || property.PropertyType.IsValueType || property.PropertyType.IsArray)
                    continue;

                query = query.Include(include);
            }

            return query;
        }

        /// <summary>
        /// Orders by the key and takes the 1-based page of pageSize rows.
        /// </summary>
        public static IQueryable<T> PageBy<T, TKey>(this IQueryable<T> query, Expression<Func<T, TKey>> orderBy, int page, int pageSize, bool orderByDescending = false)
        {
            var ordered = orderByDescending ? query.OrderByDescending(orderBy) : query.OrderBy(orderBy);
            return ordered.Skip((page - 1) * pageSize).Take(pageSize);
        }
    }

    public static class EntityFilterExtensions
    {
        /// <summary>
        /// Types a filter lambda as an expression, so it can be handed to WhereIf.
        /// </summary>
        public static Expression<Func<T, bool>> EntityFilter<T>(Expression<Func<T, bool>> filter)
        {
            return filter;
        }
    }
}
