/*
 * Walks a product manager through a console run over an in-memory list of rows, printing each
 * result. Product is what callers get back, and ProductRow is what is stored. ProductManager
 * supplies the queries, the name filter, the mapping both ways, and the hooks for insert, update
 * and delete, while the inherited Update, Search, Count and Delete drive each operation. Main sets
 * an operation context first, then awaits each call in turn and prints it, so each step sees the
 * rows the previous one left.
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

namespace Example
{
    /// <summary>
    /// The contract entity that the service hands out.
    /// </summary>
    public class Product
    {
        public int Id { get; set; }

        public string Name { get; set; }
    }

    /// <summary>
    /// Finds products by name.
    /// </summary>
    public class ProductSearchCriteria : SearchCriteria
    {
        public string Name { get; set; }
    }

    /// <summary>
    /// The row kept in the store.
    /// </summary>
    public class ProductRow
    {
        public int Id { get; set; }

        public string Name { get; set; }

        public DateTime Created { get; set; }
    }

    public class ConsoleLoggingService : ILoggingService
    {
        public void LogException(Exception exception) => Console.WriteLine("logged: " + exception);
    }

    public class ClockDateTimeProvider : IDateTimeProvider
    {
        public DateTime Now() => DateTime.Now;
    }

    /// <summary>
    /// The service's product manager over the in-memory store.
    /// </summary>
    public class ProductManager : TransactionalCountingResourceManager<Product, ProductSearchCriteria, ProductRow>
    {
        /// <summary>
        /// The same rows are the source of every query and the place where inserts and deletes
        /// land.
        /// </summary>
        private readonly InMemoryStore<ProductRow> store;

        public ProductManager(InMemoryStore<ProductRow> store, ILoggingService loggingService, IDateTimeProvider dateTimeProvider)
            : base(loggingService, dateTimeProvider)
        {
            this.store = store;
        }

        /// <summary>
        /// Ordering by Id makes search results come out lowest Id first, e.g. [1 apple] before [2
        /// plum].
        /// </summary>
        protected override IQueryable<ProductRow> CreateSearchContextQuery() => store.Query().OrderBy(x => x.Id);

        protected override IQueryable<ProductRow> CreateUpdateDeleteContextQuery() => store.Query();

        /// <summary>
        /// A null Name leaves the query unfiltered, so empty criteria match every row; otherwise
        /// the name must match exactly.
        /// </summary>
        protected override IQueryable<ProductRow> BuildSearchCriteria(IQueryable<ProductRow> entityQuery, ProductSearchCriteria searchCriteria) =>
            searchCriteria.Name == null ? entityQuery : entityQuery.Where(x => x.Name == searchCriteria.Name);

        protected override Product ConvertToContract(ProductRow entity) => new Product { Id = entity.Id, Name = entity.Name };

        /// <summary>
        /// Updates and deletes find the stored row by Id alone, so updating Id 2 with the name plum
        /// replaces pear.
        /// </summary>
        protected override IQueryable<ProductRow> IdentifyItemForUpdateAndDelete(IQueryable<ProductRow> query, Product entity) =>
            query.Where(x => x.Id == entity.Id);

        /// <summary>
        /// The row joins the store before it is filled in, so until the mapping methods run it sits
        /// in Rows with Id 0 and a null Name.
        /// </summary>
        protected override ProductRow CreateEntityForInsert()
        {
            var row = new ProductRow();
            store.Rows.Add(row);
            return row;
        }

        /// <summary>
        /// Id and Created are written only on insert, and Created takes the provider's local time;
        /// a later update leaves both as they are.
        /// </summary>
        protected override void MapInsertOnlyProperties(ProductRow contextEntity, Product entity)
        {
            contextEntity.Id = entity.Id;
            contextEntity.Created = dateTimeProvider.Now();
        }

        protected override void MapUpdateProperties(ProductRow contextEntity, Product entity) => contextEntity.Name = entity.Name;

        /// <summary>
        /// Nothing more is written here, so each update reports no errors and prints as ok.
        /// </summary>
        protected override Task<IEnumerable<ResourceOperationError>> ExecuteUpdate(ProductRow entity) =>
            Task.FromResult(Enumerable.Empty<ResourceOperationError>());

        protected override Task<IEnumerable<ResourceOperationError>> DeleteEntity(IEnumerable<ProductRow> entities)
        {
            foreach (ProductRow row in entities)
                store.Rows.Remove(row);
            return Task.FromResult(Enumerable.Empty<ResourceOperationError>());
        }
    }

    public static class Program
    {
        /// <summary>
        /// Expected run: both inserts and the update print ok, and search all finds [1 apple] [2
        /// plum]. The fig loop search has no match and falls back to the first row, [1 apple]. Plum
        /// counts 1, and deleting apple is ok. Deleting fig reports a
        /// NotFoundResourceOperationError, and the last search finds [2 plum].
        /// </summary>
        public static async Task Main()
        {
            var store = new InMemoryStore<ProductRow>();
            var manager = new ProductManager(store, new ConsoleLoggingService(), new ClockDateTimeProvider());

            // The service host sets the operation's context before it calls an operation.
            OperationContext.Current = new OperationContext();

            Print("insert 1", await manager.Update(new Product { Id = 1, Name = "apple" }));
            Print("insert 2", await manager.Update(new Product { Id = 2, Name = "pear" }));
            Print("update 2", await manager.Update(new Product { Id = 2, Name = "plum" }));
            Print("search all", await manager.Search(new ProductSearchCriteria()));
            Print("loop search 'fig'", await manager.Search(new ProductSearchCriteria { Name = "fig", LoopSearch = true }));
            Console.WriteLine("count 'plum': " + await manager.Count(new ProductSearchCriteria { Name = "plum" }));
            Print("delete 'apple'", await manager.Delete(new ProductSearchCriteria { Name = "apple" }));
            Print("delete 'fig'", await manager.Delete(new ProductSearchCriteria { Name = "fig" }));
            Print("search all", await manager.Search(new ProductSearchCriteria()));
        }

        /// <summary>
        /// Lists each product as [Id Name] after the count, e.g. "search all: 2 found [1 apple] [2
        /// plum]".
        /// </summary>
        private static void Print(string operation, Product[] products) =>
            Console.WriteLine(operation + ": " + products.Length + " found" +
                              string.Concat(products.Select(x => $" [{x.Id} {x.Name}]")));

        /// <summary>
        /// An empty error array prints ok; otherwise each error prints as its type name and
        /// message, joined by semicolons.
        /// </summary>
        private static void Print(string operation, ResourceOperationError[] errors) =>
            Console.WriteLine(operation + ": " + (errors.Length == 0 ? "ok" :
                              string.Join("; ", errors.Select(x => x.GetType().Name + ": " + x.ErrorMessage))));
    }
}
