/*
 * Creates the Trades table by running Schema.sql on the connection string that
 * DBApiConfiguration.xml gives under TradeWriter's full type name. It then writes three batches of
 * trades asynchronously through TradeBatchesApi, each batch through its own TradeWriter, and
 * writes trade 1 once more on its own. Trade's attributes tie its fields to the table's columns,
 * and TradeWriter turns each trade into a data row in AddDataRows. Main then reads the table back
 * through CalvirioDBDataReader, prints record tables built in memory, and turns field indices into
 * a bitmask and back. The exit code is 0 only where the combined batch result is Success.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using Calvirio.Api;
using Calvirio.Api.DB;
using Microsoft.SqlServer.Server;

#endregion

namespace Calvirio.Example
{
    /// <summary>
    /// A trade, described for the bulk writer by its attributes.
    /// </summary>
    [DBDataTable("Trades")]
    public class Trade
    {
        [DBDataColumn("TradeId")] public long TradeId;
        [DBDataColumn("Trader")] public string Trader;
        [DBDataColumn("Price")] public decimal Price;
    }

    /// <summary>
    /// Bulk-writes trades to the Trades table.
    /// </summary>
    public class TradeWriter : DBBulkWriter
    {
        private readonly Trade[] trades;

        /// <summary>
        /// The params array lets a caller pass either one trade, as the second write in Main does,
        /// or a whole batch.
        /// </summary>
        public TradeWriter(params Trade[] trades)
            : base(typeof(Trade))
        {
            this.trades = trades;
        }

        public ReturnCode Write()
        {
            // Write returns ReturnCode as it stands once PersistData has returned, and Main prints
            // that value for the second write of trade 1.
            PersistData();
            return ReturnCode;
        }

        protected override void AddDataRows()
        {
            foreach (Trade trade in trades)
            {
                DataRow row = CreateNewDataRow();
                row[GetColumnName("TradeId")] = trade.TradeId;
                row[GetColumnName("Trader")] = trade.Trader;
                row[GetColumnName("Price")] = trade.Price;
                AddDataRow(row);
            }
        }
    }

    /// <summary>
    /// Writes several batches of trades at once, under the thread-back limit.
    /// </summary>
    public class TradeBatchesApi : AsyncDBApi
    {
        private readonly Trade[][] batches;

        public TradeBatchesApi(params Trade[][] batches)
            : base("Trades")
        {
            this.batches = batches;
        }

        public ReturnCode Execute()
        {
            ExecuteAsynchronousAPI();
            return APIReturnCode;
        }

        protected override void ExecuteAsynchronousCaller()
        {
            // The count is set to the number of batches before any write starts, so it is 3 for
            // the batches in Main.
            callBackCountDown = batches.Length;
            foreach (Trade[] batch in batches)
            {
                WaitForWorkerThread();
                // Each batch gets a TradeWriter of its own, so no two writes share a trades array.
                Func<ReturnCode> write = new TradeWriter(batch).Write;
                // The state names a batch by its first trade, giving "trades from 1", "trades from
                // 3" and "trades from 4" for Main's batches. An empty batch throws
                // IndexOutOfRangeException here.
                write.BeginInvoke(asyncCallbackHandler, "trades from " + batch[0].TradeId);
            }
        }
    }

    public static class Program
    {
        public static int Main()
        {
            // The settings key is "Calvirio.Example.TradeWriter". If the configuration file has no
            // entry under that name, the lookup throws before any table exists.
            string connectionString = DBApiConfiguration.GetInstance()[typeof(TradeWriter).FullName].DBConnection.ConnectionString;
            using (SqlConnection connection = new SqlConnection(connectionString))
            {
                connection.Open();
                // The whole of Schema.sql runs as a single command on this connection.
                new SqlCommand(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Schema.sql")), connection).ExecuteNonQuery();
            }

            ReturnCode combined = new TradeBatchesApi(
                new[] { new Trade { TradeId = 1, Trader = "Ann", Price = 1.25m }, new Trade { TradeId = 2, Trader = "Bob", Price = 2.5m } },
                new[] { new Trade { TradeId = 3, Trader = "Cy", Price = 3.75m } },
                new[] { new Trade { TradeId = 4, Trader = "Di", Price = 5m } }).Execute();
            Console.WriteLine("Asynchronous writes: {0}", combined);
            // TradeId 1 was already in the first batch, so this writes the same trade a second
            // time and prints the writer's return code.
            Console.WriteLine("Duplicate trade 1: {0}", new TradeWriter(new Trade { TradeId = 1, Trader = "Ann", Price = 1.25m }).Write());

            using (SqlConnection connection = new SqlConnection(connectionString))
            {
                connection.Open();
                using (SqlDataReader reader = new SqlCommand("SELECT TradeId, Trader, Price FROM Trades", connection).ExecuteReader())
                {
                    CalvirioDBDataReader trades = new CalvirioDBDataReader(reader);
                    // The wrapper reads from the same SqlDataReader that Read advances, so each
                    // ReadColumn call sees the current row.
                    while (reader.Read())
                    {
                        long tradeId = 0;
                        string trader = null;
                        decimal price = 0;
                        trades.ReadColumnInt64(ref tradeId, 0);
                        trades.ReadColumnString(ref trader, 1);
                        trades.ReadColumnDecimal(ref price, 2);
                        Console.WriteLine("Trade {0}: {1} at {2}", tradeId, trader, price);
                    }
                }
            }

            CalvirioDBDataTable tradeTable = new CalvirioDBDataTable(new[]
            {
                new SqlMetaData("TradeId", SqlDbType.BigInt),
                new SqlMetaData("Trader", SqlDbType.NVarChar, 50),
                new SqlMetaData("Price", SqlDbType.Decimal, 18, 4)
            });
            // The casts to long? and decimal? pick the nullable overloads of SetField for these
            // values.
            tradeTable.AddNewRecord().SetField("TradeId", (long?)5).SetField("Trader", "Ed").SetField("Price", (decimal?)6.5m);
            Print("Big-int ids", ArrayOfBigIntDataTable.GetInstance().AddNewRecords(new List<long> { 10, 20, 30 }).TableContentsOrNull);
            Print("Tiny-int ids", ArrayOfTinyIntDataTable.GetInstance().AddNewRecords(new List<byte> { 1, 2, 255 }).TableContentsOrNull);
            Print("Trade rows", tradeTable.TableContentsOrNull);

            List<int> fieldIndices = new List<int> { 1, 3, 10 };
            byte[] bitmask = DataHelper.CreateFieldBitmask(fieldIndices);
            Console.WriteLine("Fields {0} -> bitmask {1} -> fields {2}", string.Join(", ", fieldIndices), BitConverter.ToString(bitmask),
                string.Join(", ", DataHelper.CreateFieldIndices(bitmask)));
            // Only the batch result sets the exit code. The second write of trade 1 does not
            // change it.
            return ReturnCode.Success == combined ? 0 : 1;
        }

        private static void Print(string name, IList<SqlDataRecord> records)
        {
            // Fields within a record are joined with ", " and records with "; ". Three one-field
            // records holding 10, 20 and 30 therefore print as "10; 20; 30". A null list throws
            // ArgumentNullException in Select.
            Console.WriteLine("{0}: {1}", name, string.Join("; ", records.Select(r => string.Join(", ", Enumerable.Range(0, r.FieldCount).Select(r.GetValue)))));
        }
    }
}
