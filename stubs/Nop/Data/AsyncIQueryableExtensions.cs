// Stand-in for nopCommerce (the host): async query helpers on IQueryable, run through linq2db, and on IEnumerable.
using System.Linq.Expressions;
using Nop.Core;
using LinqAsync = LinqToDB.Async.AsyncExtensions;

namespace System.Linq
{
    public static class AsyncIQueryableExtensions
    {
        public static Task<List<TSource>> ToListAsync<TSource>(this IQueryable<TSource> source) =>
            LinqAsync.ToListAsync(source);

        public static Task<TSource> FirstOrDefaultAsync<TSource>(this IQueryable<TSource> source,
            Expression<Func<TSource, bool>> predicate = null) =>
            predicate == null ? LinqAsync.FirstOrDefaultAsync(source) : LinqAsync.FirstOrDefaultAsync(source, predicate);

        public static Task<bool> AnyAsync<TSource>(this IQueryable<TSource> source, Expression<Func<TSource, bool>> predicate = null) =>
            predicate == null ? LinqAsync.AnyAsync(source) : LinqAsync.AnyAsync(source, predicate);

        public static Task<int> CountAsync<TSource>(this IQueryable<TSource> source, Expression<Func<TSource, bool>> predicate = null) =>
            predicate == null ? LinqAsync.CountAsync(source) : LinqAsync.CountAsync(source, predicate);

        public static async IAsyncEnumerable<TResult> SelectAwait<TSource, TResult>(this IEnumerable<TSource> source,
            Func<TSource, ValueTask<TResult>> selector)
        {
            foreach (var item in source)
                yield return await selector(item);
        }

        /// <summary>
        /// This takes no getOnlyTotalCount flag, unlike nopCommerce's version, so the page of items
        /// is always read along with the count.
        /// </summary>
        public static async Task<IPagedList<T>> ToPagedListAsync<T>(this IQueryable<T> source, int pageIndex, int pageSize)
        {
            pageSize = Math.Max(pageSize, 1);
            var count = await source.CountAsync();
            var items = await source.Skip(pageIndex * pageSize).Take(pageSize).ToListAsync();
            return new PagedList<T>(items, pageIndex, pageSize, count);
        }
    }
}
