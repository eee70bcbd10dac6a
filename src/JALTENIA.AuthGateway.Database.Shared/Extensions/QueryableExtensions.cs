/*
 * Builds Entity Framework queries from names given as strings: a sort on a named property and a
 * chain of Include calls.
 */
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;

namespace JALTENIA.AuthGateway.Database.Shared.Extensions
{
    public static class QueryableExtensions
    {
        /// <summary>
        /// Orders by the property of that name; an unknown name throws.
        /// </summary>
        public static IQueryable<T> AddSorting<T>(this IQueryable<T> query, string propertyName, bool descending)
        {
            var parameter = Expression.Parameter(typeof(T), "x");
            // The name is resolved at run time. For example, "Timestamp" becomes x => x.Timestamp,
            // and the OrderBy or OrderByDescending call is built with T and that property's type
            // as generic arguments.
            var property = Expression.Property(parameter, propertyName);
            var keySelector = Expression.Lambda(property, parameter);
            var call = Expression.Call(typeof(Queryable), descending ? nameof(Queryable.OrderByDescending) : nameof(Queryable.OrderBy),
                new[] { typeof(T), property.Type }, query.Expression, Expression.Quote(keySelector));
            return query.Provider.CreateQuery<T>(call);
        }

        /// <summary>
        /// Includes each named navigation; null includes nothing.
        /// </summary>
        public static IQueryable<T> AddInclude<T>(this IQueryable<T> query, string[]? includes) where T : class
        {
            // Names are applied in order as string includes, so dotted paths such as
            // UserMappings.User also load nested navigations; an empty array leaves the query
            // unchanged.
            return includes == null ? query : includes.Aggregate(query, (current, include) => current.Include(include));
        }
    }
}
