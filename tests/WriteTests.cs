/*
 * Checks writes through FullManager and PermanentManager on a new three-row store for each test,
 * since xUnit builds a new instance per test. It covers insert versus update, errors from the
 * update hook, exception errors, delete and not found, sub-entity errors, and the transaction vote
 * and outcome.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Transactions;
using DORSANO.Framework.Resources;
using Xunit;

namespace Tests
{
    public class WriteTests
    {
        private readonly Storage storage = new Storage("a", "b", "b");

        private readonly FullManager manager;

        public WriteTests()
        {
            manager = new FullManager(storage, new Clock());
        }

        /// <summary>
        /// Renders each row as Id then Name, so row 1 named a reads 1a, and the order of Rows shows
        /// where inserts land.
        /// </summary>
        private string[] Names() => storage.Store.Rows.Select(x => x.Id + x.Name).ToArray();

        [Fact]
        public async Task UpdateInsertsWithBothMappingsOrUpdatesWithOne()
        {
            storage.Host();

            // Id 7 has no row, so it is inserted and appended as 7c with Created set. Id 1 exists,
            // so only its Name changes to d and Created keeps its default.
            Assert.Empty(await manager.Update(new Item { Id = 7, Name = "c" }));
            Assert.Empty(await manager.Update(new Item { Id = 1, Name = "d" }));

            Assert.Equal(new[] { "1d", "2b", "3b", "7c" }, Names());
            Assert.Equal(Clock.Time, storage.Store.Rows.Last().Created);
            Assert.Equal(default(DateTime), storage.Store.Rows.First().Created);
            Assert.Empty(manager.ValidateInForm(new Item()));
        }

        [Fact]
        public async Task UpdateReturnsTheErrorsOfExecuteUpdate()
        {
            var error = new ResourceOperationError();
            manager.UpdateErrors = new[] { error };

            // Assert.Same proves the returned array holds the very error object that ExecuteUpdate
            // gave.
            Assert.Same(error, Assert.Single(await manager.Update(new Item { Id = 1 })));
        }

        [Fact]
        public async Task FailedUpdateReturnsOneExceptionError()
        {
            // The null item throws inside the manager and comes back as one
            // ExceptionResourceOperationError, built from the logged exception, the Item type and
            // the clock's time.
            var error = Assert.IsType<ExceptionResourceOperationError>(Assert.Single(await manager.Update(null)));

            var logged = Assert.Single(storage.Log.Exceptions);
            Assert.Equal(logged.GetType(), error.ExceptionType);
            Assert.Equal(typeof(Item), error.ResourceType);
            Assert.Equal(Clock.Time, error.OccurrenceMoment);
            Assert.Equal("An exception occurred while trying to update resources: " + logged.Message + ".", error.ErrorMessage);

            // With a null provider the error time falls back to DateTime.UtcNow, so it must lie
            // between the two readings and carry Utc kind.
            DateTime before = DateTime.UtcNow;
            error = (ExceptionResourceOperationError)(await new FullManager(storage, null).Update(null)).Single();
            Assert.InRange(error.OccurrenceMoment, before, DateTime.UtcNow);
            Assert.Equal(DateTimeKind.Utc, error.OccurrenceMoment.Kind);
        }

        [Fact]
        public async Task DeleteRemovesTheMatchesElseReportsNotFound()
        {
            storage.Host();

            // Rows 2 and 3 both match b and are removed together; the repeat finds nothing and
            // returns one not-found error.
            Assert.Empty(await manager.Delete(new Criteria { Name = "b" }));
            Assert.Equal(new[] { "1a" }, Names());

            var error = Assert.IsType<NotFoundResourceOperationError>(Assert.Single(await manager.Delete(new Criteria { Name = "b" })));
            Assert.Equal("The resource was not found.", error.ErrorMessage);
            Assert.Equal(typeof(Item), error.ResourceType);
            Assert.Equal(Clock.Time, error.OccurrenceMoment);
        }

        [Fact]
        public async Task DeleteStopsAtSubEntityErrorsAndExceptions()
        {
            var subEntityError = new ResourceOperationError();
            manager.SubEntityErrors = new[] { subEntityError };

            // The injected sub-entity error ends the delete before any row goes, so all three rows
            // remain.
            Assert.Same(subEntityError, Assert.Single(await manager.Delete(new Criteria { Name = "b" })));
            Assert.Equal(3, storage.Store.Rows.Count);

            // Null criteria come back as one exception error of type NullReferenceException,
            // logged once.
            var error = Assert.IsType<ExceptionResourceOperationError>(Assert.Single(await manager.Delete(null)));
            Assert.Equal(typeof(NullReferenceException), error.ExceptionType);
            Assert.Single(storage.Log.Exceptions);
        }

        [Theory]
        [InlineData("permanent update")]
        [InlineData("full update")]
        [InlineData("full delete")]
        public async Task TransactionalWritesVoteAndCompleteOnlyWithoutErrors(string kind)
        {
            var permanent = new PermanentManager(storage);
            Func<bool, Task<ResourceOperationError[]>> write = kind switch
            {
                "permanent update" => clean => permanent.Update(clean ? new Item { Id = 1 } : null),
                "full update" => clean => manager.Update(clean ? new Item { Id = 1 } : null),
                _ => clean => manager.Delete(new Criteria { Name = clean ? "a" : "z" })
            };

            // Each kind runs once clean, where Id 1 exists or a matches, and once failing, where
            // the null item throws or z matches nothing; only the clean run may vote.
            foreach (bool clean in new[] { true, false })
            {
                using (var scope = new TransactionScope(TransactionScopeAsyncFlowOption.Enabled))
                {
                    var operation = storage.Host();

                    Assert.Equal(clean, (await write(clean)).Length == 0);

                    Assert.Equal(clean, operation.TransactionCompleted);
                    // A clean write leaves the transaction active for the scope to complete. A
                    // failed one has already aborted it, so the scope is left uncompleted.
                    Assert.Equal(clean ? TransactionStatus.Active : TransactionStatus.Aborted,
                                 Transaction.Current.TransactionInformation.Status);
                    if (clean)
                        scope.Complete();
                }
            }
        }
    }
}
