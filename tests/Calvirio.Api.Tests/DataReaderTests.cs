/*
 * Stores three trades through TradeWriter in the fixture's Trades table, then reads each row back
 * with every CalvirioDBDataReader ReadColumn method via ReadAll. The first trade fills every
 * column, the second sets only its Id, and the third sets only Side. The assertions therefore
 * cover typed reads, each read's bool result, and the values the methods leave in their ref
 * arguments when a column is NULL.
 */
#region Using Directives

using System;
using System.Linq;
using Calvirio.Api.DB;
using Xunit;

#endregion

namespace Calvirio.Api.Tests
{
    /// <summary>
    /// Typed column reads of rows that a bulk writer stored in the SQL Server stand-in.
    /// </summary>
    [Collection("SqlServer")]
    public class DataReaderTests
    {
        private readonly SqlServerFixture server;

        public DataReaderTests(SqlServerFixture server)
        {
            this.server = server;
        }

        /// <summary>
        /// Every ReadColumn method's value and result for one row, from initial values that no
        /// column holds.
        /// </summary>
        private static object[] ReadAll(CalvirioDBDataReader reader)
        {
            // The starting values differ from both the stored and the reset values, so the
            // assertions show that each read wrote its argument.
            long id = 0;
            int market = -1, sideAsInt32 = -1;
            byte side = 99;
            bool flag = true, settled = true;
            short quantity = -1;
            decimal price = -1;
            string trader = "?";
            DateTime local = DateTime.Now, utc = DateTime.Now, date = DateTime.Now;
            DateTimeOffset confirmed = DateTimeOffset.Now;
            // key and icon start as preallocated buffers and bytes and firstBytes as null. On the
            // full row the key's first 300 bytes hold the stored value, and on the NULL row all
            // four end up null.
            byte[] key = new byte[2048], icon = new byte[16], bytes = null, firstBytes = null;
            bool[] read =
            {
                reader.ReadColumnInt64(ref id, 0), reader.ReadColumnInt32(ref market, 1), reader.ReadColumnInt8(ref side, 2),
                reader.ReadColumnTinyIntAsInt32(ref sideAsInt32, 2), reader.ReadColumnBooleanTinyInt(ref flag, 2), reader.ReadColumnInt16(ref quantity, 3),
                reader.ReadColumnDecimal(ref price, 4), reader.ReadColumnString(ref trader, 5), reader.ReadColumnBoolean(ref settled, 6),
                reader.ReadColumnDateTime(ref local, 7), reader.ReadColumnDateTimeAsUTC(ref utc, 7), reader.ReadColumnDate(ref date, 7),
                reader.ReadColumnDateTime(ref confirmed, 8), reader.ReadColumnPublicKey(ref key, 9), reader.ReadColumnBytes(ref bytes, 9),
                reader.ReadColumnBytes(ref firstBytes, 9, 0, 0, 10), reader.ReadColumnIcon(ref icon, 10)
            };
            // Index 0 holds the read results, followed by the values in read order. The assertions
            // address these by position.
            return new object[] { read, id, market, side, sideAsInt32, flag, quantity, price, trader, settled, local, utc, date, confirmed, key, bytes, firstBytes, icon };
        }

        [Fact]
        public void EachReadColumnReadsWhatTheWriterStoredAndResetsOnNull()
        {
            DateTime tradedAt = new DateTime(2026, 5, 6, 7, 8, 9);
            DateTimeOffset confirmedAt = new DateTimeOffset(2026, 5, 6, 9, 8, 7, TimeSpan.FromHours(2));
            byte[] key = Enumerable.Range(0, 300).Select(i => (byte)i).ToArray();
            byte[] icon = Guid.NewGuid().ToByteArray();
            Assert.Equal(ReturnCode.Success, new TradeWriter(
                new Trade { TradeId = 100, Market = 70000, Side = 200, Quantity = -5, Price = 12.345m, Trader = "Ann", Settled = true, TradedAt = tradedAt, ConfirmedAt = confirmedAt, PublicKey = key, Icon = icon },
                new Trade { TradeId = 101 },
                new Trade { TradeId = 102, Side = 1 }).Write());

            // Ids from 100 exclude the trades that BulkWriterTests stores in the same table.
            object[][] rows = server.Read("SELECT * FROM Trades", ReadAll).Where(r => (long)r[1] >= 100).ToArray();

            Assert.All((bool[])rows[0][0], Assert.True);
            Assert.Equal(new object[] { 100L, 70000, (byte)200, 200, false, (short)-5, 12.345m, "Ann", true }, rows[0].Skip(1).Take(9));
            // ReadColumnDateTime treats the stored datetime as UTC and converts it to local time.
            // ReadColumnDateTimeAsUTC keeps the stored ticks with Kind Utc, and ReadColumnDate
            // returns the stored value.
            Assert.Equal(DateTime.SpecifyKind(tradedAt, DateTimeKind.Utc).ToLocalTime(), rows[0][10]);
            Assert.Equal(DateTimeKind.Utc, ((DateTime)rows[0][11]).Kind);
            Assert.Equal(tradedAt.Ticks, ((DateTime)rows[0][11]).Ticks);
            Assert.Equal(tradedAt, rows[0][12]);
            Assert.Equal(confirmedAt, rows[0][13]);
            // DateTimeOffset equality compares instants only, so the offset is checked separately.
            Assert.Equal(confirmedAt.Offset, ((DateTimeOffset)rows[0][13]).Offset);
            Assert.Equal(key, ((byte[])rows[0][14]).Take(300));
            Assert.Equal(key, rows[0][15]);
            // ReadColumnBytes with the extra arguments 0, 0 and 10 yields only the first 10 bytes.
            Assert.Equal(key.Take(10), rows[0][16]);
            Assert.Equal(icon, rows[0][17]);

            // On the second trade only the Id read returns true, because every other column is
            // NULL.
            Assert.Equal(new[] { true }.Concat(Enumerable.Repeat(false, 16)), (bool[])rows[1][0]);
            // On NULL the reads leave zeros, null strings and arrays, and MinValue dates. The flag
            // ends true.
            Assert.Equal(new object[] { 101L, 0, (byte)0, 0, true, (short)0, 0m, null, false, DateTime.MinValue, DateTime.MinValue, DateTime.MinValue, DateTimeOffset.MinValue, null, null, null, null },
                rows[1].Skip(1));
            Assert.True((bool)rows[2][5]);
        }
    }
}
