/*
 * Exercises the SQLite IDbContext resolved from the common container. It covers parameterised
 * commands, scalar, DataTable, list and paged queries, transactions and failures. Every call
 * returns a result with IsSuccess, Message and Exception, often paired with data in a tuple, so
 * failures are checked on that result instead of through exceptions. Each test starts from
 * NewContextWithParts, which creates the part table and fills in the requested number of rows.
 */
using BrameVan.Common.Configs;
using BrameVan.Common.Database.Implementations;
using BrameVan.Common.Database.Interfaces;
using BrameVan.Common.Database.Models;
using BrameVan.Common.Logging.Interfaces;
using Xunit;

namespace BrameVan.Tests.Common
{
    public class SqliteContextTests
    {
        /// <summary>
        /// Property names match the part table's column names exactly, because SELECT * rows are
        /// mapped straight into this type.
        /// </summary>
        public class Part
        {
            public long id { get; set; }
            public string name { get; set; } = "";
            public double weight { get; set; }
        }

        private static IDbContext NewContextWithParts(int rows)
        {
            var db = TestSupport.CommonContainer(out _).Resolve<IDbContext>();
            Assert.True(db.ExecuteNonQuery("CREATE TABLE part(id INTEGER PRIMARY KEY, name TEXT, weight REAL)").IsSuccess);
            // Row i gets the name "p{i}" and the weight i * 1.5, so p1 = 1.5, p2 = 3.0 and p3 =
            // 4.5. The INTEGER PRIMARY KEY gives them ids 1 to rows in order.
            for (int i = 1; i <= rows; i++)
            {
                var insert = db.ExecuteNonQuery("INSERT INTO part(name, weight) VALUES(@name, @weight)",
                    new Dictionary<string, object> { ["name"] = $"p{i}", ["@weight"] = i * 1.5 });
                Assert.True(insert.IsSuccess, insert.Message);
                Assert.Equal(1, insert.RowsAffected);
            }
            return db;
        }

        [Fact]
        public async Task ExecuteScalarTableAndList_ReadWhatWasInserted_WithOrWithoutAtPrefixedKeys()
        {
            using var db = NewContextWithParts(3);

            var (countResult, count) = db.ExecuteScalar<long>("SELECT COUNT(*) FROM part");
            Assert.True(countResult.IsSuccess);
            Assert.Equal(3, count);

            // Only p2 (3.0) and p3 (4.5) have a weight above 2.0.
            var (tableResult, table) = await db.ExecuteDataTableAsync("SELECT name FROM part WHERE weight > @w", new() { ["@w"] = 2.0 });
            Assert.True(tableResult.IsSuccess, tableResult.Message);
            Assert.Equal(new[] { "p2", "p3" }, table!.Rows.Cast<System.Data.DataRow>().Select(r => (string)r["name"]));

            var (listResult, list) = await db.QueryListAsync<Part>("SELECT * FROM part WHERE name = @name", new() { ["@name"] = "p3" });
            Assert.True(listResult.IsSuccess, listResult.Message);
            // p3's weight is 3 * 1.5 = 4.5.
            Assert.Equal(4.5, Assert.Single(list!).weight);
        }

        public enum PartKind { Plain, Bga }

        /// <summary>
        /// kind is read from an INTEGER column holding 1, which must map to Bga by number. label is
        /// read from TEXT 'Bga' into a nullable enum by name. code is a Guid bound as a parameter
        /// and read back from a TEXT column.
        /// </summary>
        public class TypedPart
        {
            public PartKind kind { get; set; }
            public PartKind? label { get; set; }
            public Guid code { get; set; }
        }

        [Fact]
        public void QueryList_MapsEnumAndGuidColumns()
        {
            using var db = NewContextWithParts(0);
            var code = Guid.NewGuid();
            Assert.True(db.ExecuteNonQuery("CREATE TABLE typed(kind INTEGER, label TEXT, code TEXT)").IsSuccess);
            Assert.True(db.ExecuteNonQuery("INSERT INTO typed VALUES(1, 'Bga', @code)", new() { ["code"] = code }).IsSuccess);

            var (result, list) = db.QueryList<TypedPart>("SELECT * FROM typed");
            Assert.True(result.IsSuccess, result.Message);
            var part = Assert.Single(list!);
            Assert.Equal((PartKind.Bga, PartKind.Bga, code), (part.kind, part.label!.Value, part.code));
        }

        [Fact]
        public void FailedStatement_ReturnsFailureWithException()
        {
            using var db = NewContextWithParts(0);
            // A statement against a table that does not exist must come back as a failed result
            // that carries the exception, not as a thrown exception.
            var result = db.ExecuteNonQuery("INSERT INTO missing_table VALUES(1)");
            Assert.False(result.IsSuccess);
            Assert.NotNull(result.Exception);
        }

        [Fact]
        public async Task QueryPaged_ReturnsRequestedPage_AndFixesInvalidPageIndexAndSize()
        {
            using var db = NewContextWithParts(5);

            // Sorting 5 rows by id DESC gives p5 to p1. With 2 rows per page the pages are
            // [p5,p4], [p3,p2] and [p1]. Page 3 therefore holds only p1, TotalPages is ceil(5/2) =
            // 3, and there is no next page.
            var (result, page) = db.QueryPaged<Part>("SELECT * FROM part", new PaginationRequest { PageIndex = 3, PageSize = 2, OrderBy = "id DESC" });
            Assert.True(result.IsSuccess, result.Message);
            Assert.Equal("p1", Assert.Single(page!.Data).name);
            Assert.Equal(3, page.TotalPages);
            Assert.False(page.HasNextPage);

            // PageIndex 0 must be corrected to 1, and PageSize -1 to 20. Then all 5 rows fit on
            // one page.
            var (_, first) = await db.QueryPagedAsync<Part>("SELECT * FROM part", new PaginationRequest { PageIndex = 0, PageSize = -1 });
            Assert.Equal(1, first!.PageIndex);
            Assert.Equal(20, first.PageSize);
            Assert.Equal(5, first.Data.Count);
            Assert.Equal(1, first.TotalPages);
            Assert.False(first.HasNextPage);

            // An OrderBy value that contains a statement separator and a second statement must be
            // refused with a failed result.
            var (rejected, _) = db.QueryPaged<Part>("SELECT * FROM part", new PaginationRequest { OrderBy = "id; DROP TABLE part" });
            Assert.False(rejected.IsSuccess);
        }

        [Fact]
        public void Transaction_CommandsJoinIt_CommitKeepsAndRollbackDiscards()
        {
            using var db = NewContextWithParts(0);

            // Commands issued on db while a transaction is open join it, even though the
            // transaction is never passed to them.
            var (begin, tx) = db.BeginTransaction();
            Assert.True(begin.IsSuccess);
            Assert.True(db.ExecuteNonQuery("INSERT INTO part(name) VALUES('kept')").IsSuccess);
            Assert.True(tx!.Commit().IsSuccess);

            (_, tx) = db.BeginTransaction();
            Assert.True(db.ExecuteNonQuery("INSERT INTO part(name) VALUES('dropped')").IsSuccess);
            Assert.True(tx!.Rollback().IsSuccess);

            // Only the committed row may remain; the rolled-back insert must be gone.
            var (_, names) = db.QueryList<Part>("SELECT * FROM part");
            Assert.Equal("kept", Assert.Single(names!).name);
        }

        [Fact]
        public void CreateIfNotExistsFalse_DoesNotCreateTheDatabase()
        {
            var container = TestSupport.CommonContainer(out var dbPath);
            // With CreateIfNotExists off, opening the database must fail and must not create the
            // file.
            var config = new SqliteConfig { DbFilePath = dbPath, CreateIfNotExists = false };
            using var db = new SqliteContext(config, container.Resolve<ILoggerService>());

            Assert.False(db.OpenConnection().IsSuccess);
            Assert.False(File.Exists(dbPath));
        }
    }
}
