/*
 * Checks searching and counting on the rows 1a, 2b and 3b: loop search, a search that throws, and
 * that each kind of test manager returns the plain result and votes to complete inside a
 * transaction.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Transactions;
using Xunit;

namespace Tests
{
    public class ReadTests
    {
        private readonly Storage storage = new Storage("a", "b", "b");

        /// <summary>
        /// Runs a read-only search and keeps only the Ids, so results compare as arrays like [2,
        /// 3].
        /// </summary>
        private async Task<int[]> Search(Criteria criteria) =>
            (await new ReadOnlyManager(storage, storage.Log).Search(criteria)).Select(x => x.Id).ToArray();

        [Fact]
        public async Task LoopSearchReturnsTheFirstMatchElseTheFirstRow()
        {
            storage.Host();

            // Loop search returns at most one record. For b it returns only the first match, Id 2,
            // not Id 3; for z, with no match, it returns the first row, Id 1; with no rows it
            // returns nothing.
            Assert.Equal(new[] { 2 }, await Search(new Criteria { Name = "b", LoopSearch = true }));
            Assert.Equal(new[] { 1 }, await Search(new Criteria { Name = "z", LoopSearch = true }));

            storage.Store.Rows.Clear();
            Assert.Empty(await Search(new Criteria { Name = "z", LoopSearch = true }));
        }

        [Fact]
        public async Task FailedSearchReturnsNothingAndLogs()
        {
            storage.Host();

            // Null criteria make the filter throw a NullReferenceException. The search catches it,
            // logs it once and returns an empty array, and the next call shows it still does so
            // with a null logger.
            Assert.Empty(await Search(null));
            Assert.IsType<NullReferenceException>(Assert.Single(storage.Log.Exceptions));

            Assert.Empty(await new ReadOnlyManager(storage, null).Search(null));
        }

        public static TheoryData<string> Kinds => new TheoryData<string> { "read-only", "permanent", "full" };

        [Theory]
        [MemberData(nameof(Kinds))]
        public async Task TransactionalSearchAndCountReturnTheBaseResultAndVote(string kind)
        {
            Func<Criteria, Task<Item[]>> search;
            Func<Criteria, Task<int>> count;
            switch (kind)
            {
                case "read-only":
                    var readOnly = new ReadOnlyManager(storage, storage.Log);
                    (search, count) = (readOnly.Search, readOnly.Count);
                    break;
                case "permanent":
                    var permanent = new PermanentManager(storage);
                    (search, count) = (permanent.Search, permanent.Count);
                    break;
                default:
                    var full = new FullManager(storage, new Clock());
                    (search, count) = (full.Search, full.Count);
                    break;
            }

            // Async flow lets Transaction.Current follow the awaits into the manager. Each
            // operation gets a new context, so TransactionCompleted shows that operation's vote
            // alone.
            using (new TransactionScope(TransactionScopeAsyncFlowOption.Enabled))
            {
                var operation = storage.Host();
                Item[] found = await search(new Criteria { Name = "b" });
                Assert.Equal(new[] { 2, 3 }, found.Select(x => x.Id));
                Assert.All(found, x => Assert.Equal("b", x.Name));
                Assert.True(operation.TransactionCompleted);

                operation = storage.Host();
                Assert.Equal(2, await count(new Criteria { Name = "b" }));
                Assert.True(operation.TransactionCompleted);

                // A failed count returns -1 and logs the exception, but leaves the transaction
                // active rather than aborting it.
                Assert.Equal(-1, await count(null));
                Assert.IsType<NullReferenceException>(Assert.Single(storage.Log.Exceptions));
                Assert.Equal(TransactionStatus.Active, Transaction.Current.TransactionInformation.Status);
            }
        }
    }
}
