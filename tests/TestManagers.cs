/*
 * Supplies the test types: a contract Item, its Criteria, a stored Row, a Logger that keeps
 * exceptions in a list, and a Clock fixed at one instant so times compare exactly. Storage bundles
 * one seeded store and one logger with the shared filter, the conversion and the act of hosting an
 * operation. ReadOnlyManager, PermanentManager and FullManager each derive from a different
 * transactional base and route their hooks to the same Storage, so one test can run all three on
 * the same rows. FullManager also lets a test inject the errors that its update and sub-entity
 * delete return.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.Threading.Tasks;
using DORSANO.Framework.Common;
using DORSANO.Framework.Resources;
using DORSANO.Framework.Resources.Implementation;
using Stubs;

namespace Tests
{
    public class Item
    {
        public int Id { get; set; }

        public string Name { get; set; }
    }

    public class Criteria : SearchCriteria
    {
        public string Name { get; set; }
    }

    public class Row
    {
        public int Id { get; set; }

        public string Name { get; set; }

        public DateTime Created { get; set; }
    }

    public class Logger : ILoggingService
    {
        public List<Exception> Exceptions { get; } = new List<Exception>();

        /// <summary>
        /// Tests assert on this list, e.g. a single NullReferenceException after a search with null
        /// criteria.
        /// </summary>
        public void LogException(Exception exception) => Exceptions.Add(exception);
    }

    public class Clock : IDateTimeProvider
    {
        /// <summary>
        /// A fixed instant lets tests compare Created and OccurrenceMoment for equality, which a
        /// running clock would not allow.
        /// </summary>
        public static readonly DateTime Time = new DateTime(2020, 1, 2, 3, 4, 5);

        public DateTime Now() => Time;
    }

    /// <summary>
    /// What the three test managers share: one store, one logger, one host.
    /// </summary>
    public class Storage
    {
        public InMemoryStore<Row> Store { get; } = new InMemoryStore<Row>();

        public Logger Log { get; } = new Logger();

        /// <summary>
        /// Ids follow argument order from 1, and names may repeat: a, b, b gives rows 1a, 2b and
        /// 3b.
        /// </summary>
        public Storage(params string[] names)
        {
            for (int i = 0; i < names.Length; i++)
                Store.Rows.Add(new Row { Id = i + 1, Name = names[i] });
        }

        /// <summary>
        /// A null Name matches every row. Null criteria throw a NullReferenceException at
        /// criteria.Name, which the failure tests use to force an exception.
        /// </summary>
        public IQueryable<Row> Filter(IQueryable<Row> query, Criteria criteria) =>
            criteria.Name == null ? query : query.Where(x => x.Name == criteria.Name);

        public Item Convert(Row row) => new Item { Id = row.Id, Name = row.Name };

        /// <summary>
        /// Acts as the service host: gives the operations that follow a new context.
        /// </summary>
        public OperationContext Host() => OperationContext.Current = new OperationContext();
    }

    public class ReadOnlyManager : TransactionalCountingReadOnlyResourceManager<Item, Criteria, Row>
    {
        private readonly Storage storage;

        /// <summary>
        /// Passes only the logger, since this base takes no time provider.
        /// </summary>
        public ReadOnlyManager(Storage storage, ILoggingService loggingService) : base(loggingService)
        {
            this.storage = storage;
        }

        protected override IQueryable<Row> CreateSearchContextQuery() => storage.Store.Query();

        protected override IQueryable<Row> BuildSearchCriteria(IQueryable<Row> query, Criteria criteria) => storage.Filter(query, criteria);

        protected override Item ConvertToContract(Row row) => storage.Convert(row);
    }

    public class PermanentManager : TransactionalCountingPermanentStorageResourceManager<Item, Criteria, Row>
    {
        private readonly Storage storage;

        /// <summary>
        /// Logs to the shared logger, so its exceptions show up in Storage.Log like the other
        /// managers'.
        /// </summary>
        public PermanentManager(Storage storage) : base(storage.Log, new Clock())
        {
            this.storage = storage;
        }

        protected override IQueryable<Row> CreateSearchContextQuery() => storage.Store.Query();

        protected override IQueryable<Row> BuildSearchCriteria(IQueryable<Row> query, Criteria criteria) => storage.Filter(query, criteria);

        protected override Item ConvertToContract(Row row) => storage.Convert(row);

        protected override IQueryable<Row> CreateUpdateDeleteContextQuery() => storage.Store.Query();

        protected override IQueryable<Row> IdentifyItemForUpdateAndDelete(IQueryable<Row> query, Item entity) => query.Where(x => x.Id == entity.Id);

        /// <summary>
        /// The new row is not added to the store, so inserts through this manager leave Rows
        /// unchanged; the tests only update the existing Id 1.
        /// </summary>
        protected override Row CreateEntityForInsert() => new Row();

        protected override Task<IEnumerable<ResourceOperationError>> ExecuteUpdate(Row entity) =>
            Task.FromResult(Enumerable.Empty<ResourceOperationError>());
    }

    /// <summary>
    /// Inserts and deletes in the store, maps both ways, and returns the errors it is given.
    /// </summary>
    public class FullManager : TransactionalCountingResourceManager<Item, Criteria, Row>
    {
        private readonly Storage storage;

        /// <summary>
        /// Starts empty, so updates succeed unless a test assigns errors, which ExecuteUpdate then
        /// returns as they are.
        /// </summary>
        public ResourceOperationError[] UpdateErrors { get; set; } = new ResourceOperationError[0];

        /// <summary>
        /// When null, the base class deletes no sub entities.
        /// </summary>
        public ResourceOperationError[] SubEntityErrors { get; set; }

        public FullManager(Storage storage, IDateTimeProvider dateTimeProvider) : base(storage.Log, dateTimeProvider)
        {
            this.storage = storage;
        }

        protected override IQueryable<Row> CreateSearchContextQuery() => storage.Store.Query();

        protected override IQueryable<Row> BuildSearchCriteria(IQueryable<Row> query, Criteria criteria) => storage.Filter(query, criteria);

        protected override Item ConvertToContract(Row row) => storage.Convert(row);

        protected override IQueryable<Row> CreateUpdateDeleteContextQuery() => storage.Store.Query();

        protected override IQueryable<Row> IdentifyItemForUpdateAndDelete(IQueryable<Row> query, Item entity) => query.Where(x => x.Id == entity.Id);

        protected override Row CreateEntityForInsert()
        {
            var row = new Row();
            storage.Store.Rows.Add(row);
            return row;
        }

        protected override void MapInsertOnlyProperties(Row contextEntity, Item entity)
        {
            // Created comes from Clock.Time, not from the provider passed to the constructor, so
            // it stays fixed even for a manager built with a null provider.
            contextEntity.Id = entity.Id;
            contextEntity.Created = Clock.Time;
        }

        protected override void MapUpdateProperties(Row contextEntity, Item entity) => contextEntity.Name = entity.Name;

        protected override Task<IEnumerable<ResourceOperationError>> ExecuteUpdate(Row entity) =>
            Task.FromResult<IEnumerable<ResourceOperationError>>(UpdateErrors);

        /// <summary>
        /// A null SubEntityErrors defers to the base method. A set array is returned instead, and a
        /// test sees the delete stop there with all three rows kept.
        /// </summary>
        protected override Task<IEnumerable<ResourceOperationError>> DeleteSubEntities(IEnumerable<Row> entitiesToDelete, Criteria criteria) =>
            SubEntityErrors == null
                ? base.DeleteSubEntities(entitiesToDelete, criteria)
                : Task.FromResult<IEnumerable<ResourceOperationError>>(SubEntityErrors);

        protected override Task<IEnumerable<ResourceOperationError>> DeleteEntity(IEnumerable<Row> entities)
        {
            // ToList takes the rows out of entities before any is removed, so the loop never
            // enumerates a list it is changing, even if entities is a query over Rows.
            foreach (Row row in entities.ToList())
                storage.Store.Rows.Remove(row);
            return Task.FromResult(Enumerable.Empty<ResourceOperationError>());
        }
    }
}
