/*
 * Exercises DBBulkWriter subclasses from SqlServerFixture.cs against the TdsServer that the shared
 * SqlServer collection fixture starts. Each test calls a writer's Write, which runs PersistData
 * and returns ReturnCode, and then reads the stored rows back through the fixture. The tests cover
 * attribute-described and named tables, mapped columns, duplicate keys, retries, a caller's
 * transaction and a writer with no settings entry. All tests in the collection share one server
 * and its Trades table, so each test keeps to its own ids or creates its own table.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using Xunit;

#endregion

namespace Calvirio.Api.Tests
{
    /// <summary>
    /// Bulk writes against the SQL Server stand-in.
    /// </summary>
    [Collection("SqlServer")]
    public class BulkWriterTests
    {
        /// <summary>
        /// xUnit injects the same fixture instance into every class of the SqlServer collection.
        /// </summary>
        private readonly SqlServerFixture server;

        public BulkWriterTests(SqlServerFixture server)
        {
            this.server = server;
        }

        [Fact]
        public void AnAttributeDescribedTypePersistsItsRowsInBatches()
        {
            Assert.Equal(ReturnCode.Success, new TradeWriter(new Trade { TradeId = 1 }, new Trade { TradeId = 2 }, new Trade { TradeId = 3 }).Write());

            // The filter keeps only ids below 100, because DataReaderTests writes trades with ids
            // from 100 into the same Trades table.
            Assert.Equal(new long[] { 1, 2, 3 }, server.Ids("Trades").Where(id => id < 100));
        }

        [Fact]
        public void AddColumnMapsADataColumnToADestinationColumnOfAnotherName()
        {
            server.Execute("CREATE TABLE Mapped (Id bigint NOT NULL PRIMARY KEY, Comment nvarchar(20) NULL, Desk nvarchar(20) NULL)");
            // The constructor already adds the Id column. The two AddColumn calls below add string
            // columns, which AddDataRows fills with the lowercased data column name, a space and
            // the id, for example "note 5".
            NamedTableWriter writer = new NamedTableWriter("Mapped", null, null, 5, 6);
            // The data column is named Note but is written to the destination column Comment, so
            // Comment receives the "note 5" text.
            writer.AddColumn("Note", "Comment", typeof(string));
            writer.AddColumn("Desk", typeof(string));

            Assert.Equal(ReturnCode.Success, writer.Write());
            Assert.Equal(new[] { "note 5 desk 5", "note 6 desk 6" }, server.Read("SELECT Comment, Desk FROM Mapped", reader =>
            {
                string comment = null;
                string desk = null;
                reader.ReadColumnString(ref comment, 0);
                reader.ReadColumnString(ref desk, 1);
                return comment + " " + desk;
            }));
        }

        [Fact]
        public void PersistingNoRowsClosesTheConnectionThatAddColumnOpened()
        {
            // The class summary says this writer's settings give it a pool of one connection. It
            // has no ids, so Write has no rows to persist.
            PoolOfOneWriter writer = new PoolOfOneWriter();
            writer.AddColumn("Note", "Comment", typeof(string));

            Assert.Equal(ReturnCode.Success, writer.Write());
            // This open can get a connection from a pool of one only if Write released the
            // connection that AddColumn opened.
            using (SqlConnection connection = new SqlConnection(DBApiConfiguration.GetInstance()[typeof(PoolOfOneWriter).FullName].DBConnection.ConnectionString))
            {
                connection.Open();
            }
            // Keeps the writer reachable until after the open, so collecting it can't release its
            // connection early and hide a leak.
            GC.KeepAlive(writer);
        }

        [Fact]
        public void ADuplicateKeyIsSuccessWhileIgnoredAndSystemErrorOtherwise()
        {
            server.Execute("CREATE TABLE Duplicates (Id bigint NOT NULL PRIMARY KEY)");
            Assert.Equal(ReturnCode.Success, new NamedTableWriter("Duplicates", null, null, 1).Write());
            // Ids 2 and 1 are written, and 1 is already stored. With duplicates ignored the result
            // is Success and IsRetryException is never consulted.
            NamedTableWriter ignoring = new NamedTableWriter("Duplicates", null, null, 2, 1);
            // Sets IgnoreDuplicatKeyExceptions to false, so the same duplicate now yields
            // SystemError.
            NamedTableWriter failing = new NamedTableWriter("Duplicates", null, null, 1) { IgnoreDuplicates = false };

            Assert.Equal(ReturnCode.Success, ignoring.Write());
            Assert.Equal(0, ignoring.RetryChecks);
            Assert.Equal(ReturnCode.SystemError, failing.Write());
            // Only id 1 remains, so id 2 from the ignoring writer was not kept either.
            Assert.Equal(new long[] { 1 }, server.Ids("Duplicates"));
        }

        [Fact]
        public void AnUnknownTableIsSystemErrorAfterEveryAttempt()
        {
            NamedTableWriter writer = new NamedTableWriter("NoSuchTable", null, null, 1);

            Assert.Equal(ReturnCode.SystemError, writer.Write());
            // IsRetryException was consulted three times before the writer gave up.
            Assert.Equal(3, writer.RetryChecks);
        }

        [Fact]
        public void TheCallersTransactionDecidesWhetherTheRowsStay()
        {
            server.Execute("CREATE TABLE Transacted (Id bigint NOT NULL PRIMARY KEY)");
            using (SqlConnection connection = new SqlConnection(server.ConnectionString))
            {
                connection.Open();
                SqlTransaction rolledBack = connection.BeginTransaction();
                // The writer runs on the caller's open connection and transaction. Rolling back
                // discards ids 1 and 2, and committing keeps id 3.
                Assert.Equal(ReturnCode.Success, new NamedTableWriter("Transacted", connection, rolledBack, 1, 2).Write());
                rolledBack.Rollback();
                SqlTransaction committed = connection.BeginTransaction();
                Assert.Equal(ReturnCode.Success, new NamedTableWriter("Transacted", connection, committed, 3).Write());
                committed.Commit();
            }

            Assert.Equal(new long[] { 3 }, server.Ids("Transacted"));
        }

        [Fact]
        public void AWriterWithNoSettingsThrowsOnlyOnceItHasRowsToWrite()
        {
            // With no rows, Write succeeds without needing settings. With one row, the missing
            // settings entry surfaces as an ApplicationException that wraps KeyNotFoundException.
            Assert.Equal(ReturnCode.Success, new UnconfiguredWriter().Write());

            ApplicationException error = Assert.Throws<ApplicationException>(() => new UnconfiguredWriter(1).Write());
            Assert.IsType<KeyNotFoundException>(error.InnerException);
        }
    }
}
