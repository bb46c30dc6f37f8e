/*
 * Provides the shared test database. SqlServerFixture starts a TdsServer on the port in the
 * TradeWriter settings' data source, creates the Trades table, and offers Execute, Read and Ids
 * helpers that each open their own connection. The collection definition lets classes marked
 * SqlServer share one fixture. Trade maps the Trades columns through DBDataColumn attributes. Each
 * writer subclasses DBBulkWriter: Write calls PersistData, which calls back into AddDataRows, and
 * then returns ReturnCode.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using Calvirio.Api.DB;
using Calvirio.Stubs.SqlServer;
using Xunit;

#endregion

namespace Calvirio.Api.Tests
{
    /// <summary>
    /// Starts the SQL Server stand-in once, on the port that the tests' settings name.
    /// </summary>
    public class SqlServerFixture
    {
        /// <summary>
        /// Field initializers run before the constructor body, so the constructor can parse this
        /// string.
        /// </summary>
        public readonly string ConnectionString = DBApiConfiguration.GetInstance()["Calvirio.Api.Tests.TradeWriter"].DBConnection.ConnectionString;

        public SqlServerFixture()
        {
            string dataSource = new SqlConnectionStringBuilder(ConnectionString).DataSource;
            // The port is the text after the first comma of the data source, so "server,1433"
            // starts the server on 1433.
            new TdsServer(int.Parse(dataSource.Substring(dataSource.IndexOf(',') + 1))).Start();
            // Runs once per fixture, so every test in the collection shares the Trades table and
            // its rows.
            Execute(Trade.CREATE_TABLE);
        }

        public void Execute(string sql)
        {
            using (SqlConnection connection = new SqlConnection(ConnectionString))
            {
                connection.Open();
                new SqlCommand(sql, connection).ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Reads every row of the query through CalvirioDBDataReader.
        /// </summary>
        public List<T> Read<T>(string sql, Func<CalvirioDBDataReader, T> readRow)
        {
            List<T> rows = new List<T>();
            using (SqlConnection connection = new SqlConnection(ConnectionString))
            {
                connection.Open();
                using (SqlDataReader reader = new SqlCommand(sql, connection).ExecuteReader())
                {
                    // One wrapper serves all rows, and each readRow call sees the row of the
                    // latest reader.Read.
                    CalvirioDBDataReader calvirioReader = new CalvirioDBDataReader(reader);
                    while (reader.Read())
                    {
                        rows.Add(readRow(calvirioReader));
                    }
                }
            }
            return rows;
        }

        /// <summary>
        /// The Id column of the table, through ReadColumnInt64.
        /// </summary>
        public List<long> Ids(string table)
        {
            return Read("SELECT Id FROM " + table, reader =>
            {
                long id = 0;
                reader.ReadColumnInt64(ref id, 0);
                return id;
            });
        }
    }

    /// <summary>
    /// xUnit builds SqlServerFixture once for every class marked with this collection name and runs
    /// those classes one after another.
    /// </summary>
    [CollectionDefinition("SqlServer")]
    public class SqlServerCollection : ICollectionFixture<SqlServerFixture>
    {
    }

    /// <summary>
    /// A row of the Trades table, described by the bulk writer's attributes.
    /// </summary>
    [DBDataTable("Trades")]
    public class Trade
    {
        /// <summary>
        /// Each column's SQL type matches the type given on its field below, for example MarketId
        /// int and int?.
        /// </summary>
        public const string CREATE_TABLE = "CREATE TABLE Trades (Id bigint NOT NULL PRIMARY KEY, MarketId int NULL, Side tinyint NULL, Quantity smallint NULL, " +
            "Price decimal(18,4) NULL, Trader nvarchar(50) NULL, Settled bit NULL, TradedAt datetime NULL, ConfirmedAt datetimeoffset NULL, " +
            "PublicKey varbinary(2048) NULL, Icon binary(16) NULL)";

        /// <summary>
        /// Every Nullable field carries a type argument, since a DataColumn can't take a
        /// Nullable&lt;T&gt; type. The long, string and byte[] fields carry none.
        /// </summary>
        [DBDataColumn("Id")] public long TradeId;
        [DBDataColumn("MarketId", typeof(int))] public int? Market;
        [DBDataColumn("Side", typeof(byte))] public byte? Side;
        [DBDataColumn("Quantity", typeof(short))] public short? Quantity;
        [DBDataColumn("Price", typeof(decimal))] public decimal? Price;
        [DBDataColumn("Trader")] public string Trader;
        [DBDataColumn("Settled", typeof(bool))] public bool? Settled;
        [DBDataColumn("TradedAt", typeof(DateTime))] public DateTime? TradedAt;
        [DBDataColumn("ConfirmedAt", typeof(DateTimeOffset))] public DateTimeOffset? ConfirmedAt;
        [DBDataColumn("PublicKey")] public byte[] PublicKey;
        [DBDataColumn("Icon")] public byte[] Icon;
    }

    /// <summary>
    /// Writes trades to the Trades table that Trade's attributes describe.
    /// </summary>
    public class TradeWriter : DBBulkWriter
    {
        private readonly Trade[] trades;

        /// <summary>
        /// Passing the attributed type lets the base class take the table and columns from Trade's
        /// attributes.
        /// </summary>
        public TradeWriter(params Trade[] trades)
            : base(typeof(Trade))
        {
            this.trades = trades;
        }

        public ReturnCode Write()
        {
            PersistData();
            return ReturnCode;
        }

        protected override void AddDataRows()
        {
            foreach (Trade trade in trades)
            {
                DataRow row = CreateNewDataRow();
                // GetFields also returns the CREATE_TABLE constant, which the IsLiteral check
                // skips.
                foreach (System.Reflection.FieldInfo field in typeof(Trade).GetFields())
                {
                    if (!field.IsLiteral)
                    {
                        // GetColumnName turns a field name into its column name, for example
                        // TradeId into Id. Null fields become DBNull.Value so they are written as
                        // NULL.
                        row[GetColumnName(field.Name)] = field.GetValue(trade) ?? DBNull.Value;
                    }
                }
                AddDataRow(row);
            }
        }
    }

    /// <summary>
    /// Writes ids, and notes where a note column is added, to a table named at construction.
    /// </summary>
    public class NamedTableWriter : DBBulkWriter
    {
        private readonly long[] ids;
        /// <summary>
        /// Counts the calls to IsRetryException for the retry assertions.
        /// </summary>
        public int RetryChecks;

        /// <summary>
        /// Passing no attributed type lets the table be named directly. With a null connection the
        /// settings are looked up by the writer's full type name, as
        /// PersistingNoRowsClosesTheConnectionThatAddColumnOpened does for PoolOfOneWriter.
        /// </summary>
        public NamedTableWriter(string table, SqlConnection connection, SqlTransaction transaction, params long[] ids)
            : base(null, table, connection, transaction)
        {
            this.ids = ids;
            // Every writer starts with the Id column, and tests may add string columns after
            // construction.
            AddColumn("Id", typeof(long));
        }

        public bool IgnoreDuplicates
        {
            set { IgnoreDuplicatKeyExceptions = value; }
        }

        public ReturnCode Write()
        {
            PersistData();
            return ReturnCode;
        }

        protected override void AddDataRows()
        {
            foreach (long id in ids)
            {
                DataRow row = CreateNewDataRow();
                row["Id"] = id;
                foreach (DataColumn column in row.Table.Columns)
                {
                    // Each string column gets its lowercased name, a space and the id, for example
                    // Note with id 6 gives "note 6".
                    if (typeof(string) == column.DataType)
                    {
                        row[column] = column.ColumnName.ToLowerInvariant() + " " + id;
                    }
                }
                AddDataRow(row);
            }
        }

        protected override bool IsRetryException(Exception e)
        {
            // Counts the call and then leaves the retry decision to the base class.
            RetryChecks++;
            return base.IsRetryException(e);
        }
    }

    /// <summary>
    /// A writer whose connection pool holds a single connection.
    /// </summary>
    public class PoolOfOneWriter : NamedTableWriter
    {
        /// <summary>
        /// Writes to the Mapped table, but its settings come from the entry for its own type name.
        /// </summary>
        public PoolOfOneWriter(params long[] ids)
            : base("Mapped", null, null, ids)
        {
        }
    }

    /// <summary>
    /// A writer with no settings entry.
    /// </summary>
    public class UnconfiguredWriter : NamedTableWriter
    {
        /// <summary>
        /// Settings are looked up by this type's full name, and it has no entry, so writing any row
        /// fails.
        /// </summary>
        public UnconfiguredWriter(params long[] ids)
            : base("Unconfigured", null, null, ids)
        {
        }
    }
}
