// Stand-in for a database reached through an Entity Framework 6 provider: no EF6 provider for a
// database that runs on these machines is served. Rows live in a list; queries over it are
// IQueryable<T> whose provider implements EF6's IDbAsyncQueryProvider and whose source implements
// IDbAsyncEnumerable<T>, so EF6's own async extensions (ToListAsync, FirstOrDefaultAsync,
// SingleOrDefaultAsync, CountAsync) run over it, filtering and counting through LINQ to Objects.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.Entity.Infrastructure;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;

namespace Stubs
{
    /// <summary>
    /// An in-memory table of rows.
    /// </summary>
    public sealed class InMemoryStore<T>
    {
        public List<T> Rows { get; } = new List<T>();

        /// <summary>
        /// Starts an async-capable query over the rows.
        /// </summary>
        public IQueryable<T> Query()
        {
            return new AsyncQuery<T>(Rows.AsQueryable());
        }
    }

    internal sealed class AsyncQuery<T> : IOrderedQueryable<T>, IDbAsyncEnumerable<T>
    {
        private readonly IQueryable<T> inner;

        public AsyncQuery(IQueryable<T> inner)
        {
            this.inner = inner;
        }

        public Type ElementType => typeof(T);

        public Expression Expression => inner.Expression;

        public IQueryProvider Provider => new AsyncQueryProvider(inner.Provider);

        public IEnumerator<T> GetEnumerator() => inner.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public IDbAsyncEnumerator<T> GetAsyncEnumerator() => new AsyncEnumerator<T>(GetEnumerator());

        IDbAsyncEnumerator IDbAsyncEnumerable.GetAsyncEnumerator() => GetAsyncEnumerator();
    }

    internal sealed class AsyncQueryProvider : IDbAsyncQueryProvider
    {
        private readonly IQueryProvider inner;

        public AsyncQueryProvider(IQueryProvider inner)
        {
            this.inner = inner;
        }

        public IQueryable CreateQuery(Expression expression)
        {
            IQueryable query = inner.CreateQuery(expression);
            return (IQueryable)Activator.CreateInstance(typeof(AsyncQuery<>).MakeGenericType(query.ElementType), query);
        }

        public IQueryable<TElement> CreateQuery<TElement>(Expression expression) =>
            new AsyncQuery<TElement>(inner.CreateQuery<TElement>(expression));

        public object Execute(Expression expression) => inner.Execute(expression);

        public TResult Execute<TResult>(Expression expression) => inner.Execute<TResult>(expression);

        public Task<object> ExecuteAsync(Expression expression, CancellationToken cancellationToken) =>
            Task.FromResult(Execute(expression));

        public Task<TResult> ExecuteAsync<TResult>(Expression expression, CancellationToken cancellationToken) =>
            Task.FromResult(Execute<TResult>(expression));
    }

    internal sealed class AsyncEnumerator<T> : IDbAsyncEnumerator<T>
    {
        private readonly IEnumerator<T> inner;

        public AsyncEnumerator(IEnumerator<T> inner)
        {
            this.inner = inner;
        }

        public T Current => inner.Current;

        object IDbAsyncEnumerator.Current => Current;

        public Task<bool> MoveNextAsync(CancellationToken cancellationToken) => Task.FromResult(inner.MoveNext());

        public void Dispose() => inner.Dispose();
    }
}
