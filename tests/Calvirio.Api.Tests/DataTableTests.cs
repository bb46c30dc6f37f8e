/*
 * Builds CalvirioDBDataTable instances over one ten-column SqlMetaData schema and checks what
 * chained SetField, SetEnum and SetGuidFromString calls store. AddNewRecord appends a record, and
 * later setters write into that CurrentRecord. TableContentsOrNull lists the records, or is null
 * when none were added. The last two tests cover the one-column id-list tables, including
 * duplicate items and a null input list.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Calvirio.Api.DB;
using Microsoft.SqlServer.Server;
using Xunit;

#endregion

namespace Calvirio.Api.Tests
{
    /// <summary>
    /// Table-valued parameter rows and the id-list tables built on them.
    /// </summary>
    public class DataTableTests
    {
        /// <summary>
        /// The enums use different underlying types. SignedByteKind's sbyte is the one SetEnum
        /// rejects in these tests.
        /// </summary>
        private enum ByteKind : byte { One = 1, Max = 255 }
        private enum ShortKind : short { Low = -2 }
        private enum IntKind { Big = 70000 }
        private enum LongKind : long { Huge = 1L << 40 }
        private enum SignedByteKind : sbyte { Minus = -1 }

        /// <summary>
        /// Column ordinals follow this order, and the tests read back by ordinal, for example Id at
        /// 7 and Flag at 9.
        /// </summary>
        private static CalvirioDBDataTable NewTable()
        {
            return new CalvirioDBDataTable(new[]
            {
                new SqlMetaData("Tiny", SqlDbType.TinyInt),
                new SqlMetaData("Small", SqlDbType.SmallInt),
                new SqlMetaData("Int", SqlDbType.Int),
                new SqlMetaData("Big", SqlDbType.BigInt),
                new SqlMetaData("Text", SqlDbType.NVarChar, 50),
                new SqlMetaData("When", SqlDbType.DateTime),
                new SqlMetaData("Day", SqlDbType.Date),
                new SqlMetaData("Id", SqlDbType.UniqueIdentifier),
                new SqlMetaData("Amount", SqlDbType.Decimal, 18, 4),
                new SqlMetaData("Flag", SqlDbType.Bit)
            });
        }

        [Fact]
        public void EachSetFieldWritesItsValueIntoTheNewestRow()
        {
            Guid id = Guid.NewGuid();
            DateTime utc = new DateTime(2026, 3, 4, 5, 6, 7, DateTimeKind.Utc);
            CalvirioDBDataTable table = NewTable();
            table.AddNewRecord().SetField("Tiny", (byte?)9).SetField("Small", (short?)-3).SetField("Int", (int?)70000)
                .SetField("Big", (long?)(1L << 40)).SetField("Text", "abc").SetField("When", (DateTime?)utc)
                .SetField("Id", id).SetField("Amount", (decimal?)12.5m).SetField("Flag", (bool?)true);
            // CurrentRecord is the record created by the latest AddNewRecord.
            SqlDataRecord first = table.CurrentRecord;
            // The Guid? overload and the string parse both store the same Guid in the second
            // record.
            table.AddNewRecord().SetField("Id", (Guid?)id).SetGuidFromString("Id", id.ToString());

            Assert.Equal(2, table.TableContentsOrNull.Count);
            Assert.Same(first, table.TableContentsOrNull[0]);
            // Day at ordinal 6 was never set, so it stays DBNull. When comes back unchanged
            // because it was already UTC.
            Assert.Equal(new object[] { (byte)9, (short)-3, 70000, 1L << 40, "abc", utc, DBNull.Value, id, 12.5m, true },
                Enumerable.Range(0, 10).Select(first.GetValue).ToArray());
            Assert.Equal(id, table.CurrentRecord.GetGuid(7));
            // A newly added record starts with every column DBNull.
            Assert.True(table.CurrentRecord.IsDBNull(0));
        }

        [Fact]
        public void NullsMinValueAndEmptyGuidStringsBecomeDBNull()
        {
            CalvirioDBDataTable table = NewTable();
            table.AddNewRecord().SetField("Tiny", (byte?)1).SetField("Small", (short?)1).SetField("Int", (int?)1)
                .SetField("Big", (long?)1).SetField("Text", "x").SetField("When", (DateTime?)DateTime.Now)
                .SetField("Day", DateTime.Now, SqlDbType.Date).SetField("Id", Guid.NewGuid())
                .SetField("Amount", (decimal?)1).SetField("Flag", (bool?)true);

            // These setters are called on the table with no new record, so they overwrite the
            // current record. DateTime.MinValue in When is stored as DBNull, like null.
            table.SetField("Tiny", (byte?)null).SetField("Small", (short?)null).SetField("Int", (int?)null)
                .SetField("Big", (long?)null).SetField("Text", (string)null).SetField("When", (DateTime?)DateTime.MinValue)
                .SetField("Day", (DateTime?)null, SqlDbType.Date).SetField("Amount", (decimal?)null).SetField("Flag", (bool?)null);
            Assert.All(new[] { 0, 1, 2, 3, 4, 5, 6, 8, 9 }, i => Assert.True(table.CurrentRecord.IsDBNull(i)));

            // A Guid.Empty passed as Guid is stored as a value. The three calls below clear the
            // column instead.
            table.SetField("Id", Guid.Empty);
            Assert.Equal(Guid.Empty, table.CurrentRecord.GetGuid(7));
            foreach (Action clear in new Action[] { () => table.SetField("Id", (Guid?)null), () => table.SetGuidFromString("Id", ""), () => table.SetGuidFromString("Id", null) })
            {
                // Each pass first sets a fresh Guid, so the IsDBNull check shows that the clearing
                // call itself emptied the column.
                table.SetField("Id", Guid.NewGuid());
                clear();
                Assert.True(table.CurrentRecord.IsDBNull(7));
            }
            Assert.Throws<FormatException>(() => table.SetGuidFromString("Id", "not a guid"));
            // An unknown column name throws IndexOutOfRangeException instead of being ignored.
            Assert.Throws<IndexOutOfRangeException>(() => table.SetField("Missing", (int?)1));
        }

        [Fact]
        public void DateTimeColumnsTakeUniversalTimeAndOtherTypesTheValueAsGiven()
        {
            DateTime local = new DateTime(2026, 6, 1, 12, 0, 0, DateTimeKind.Local);
            CalvirioDBDataTable table = NewTable();
            table.AddNewRecord().SetField("When", (DateTime?)local).SetField("Day", new DateTime(2026, 6, 1), SqlDbType.Date);

            // The DateTime column converts the Local value to UTC, while the Date column, named
            // with SqlDbType.Date, stores the value as given.
            Assert.Equal(local.ToUniversalTime(), table.CurrentRecord.GetDateTime(5));
            Assert.Equal(new DateTime(2026, 6, 1), table.CurrentRecord.GetDateTime(6));
        }

        [Fact]
        public void SetEnumWritesTheUnderlyingTypeAndRejectsOthers()
        {
            CalvirioDBDataTable table = NewTable();
            table.AddNewRecord().SetEnum("Tiny", (ByteKind?)ByteKind.Max).SetEnum("Small", (ShortKind?)ShortKind.Low)
                .SetEnum("Int", (IntKind?)IntKind.Big).SetEnum("Big", (LongKind?)LongKind.Huge);

            Assert.Equal((byte)255, table.CurrentRecord.GetByte(0));
            Assert.Equal((short)-2, table.CurrentRecord.GetInt16(1));
            Assert.Equal(70000, table.CurrentRecord.GetInt32(2));
            Assert.Equal(1L << 40, table.CurrentRecord.GetInt64(3));
            table.SetEnum("Tiny", (ByteKind?)null);
            Assert.True(table.CurrentRecord.IsDBNull(0));
            // An sbyte-backed enum throws NotSupportedException.
            Assert.Throws<NotSupportedException>(() => table.SetEnum("Small", (SignedByteKind?)SignedByteKind.Minus));
        }

        [Fact]
        public void AnEmptyTableGivesNull()
        {
            Assert.Null(NewTable().TableContentsOrNull);
        }

        [Fact]
        public void BigIntIdListsKeepEveryItemAsARow()
        {
            // Duplicate items are kept as separate rows, and AddNewRecord appends after the list.
            ArrayOfBigIntDataTable table = ArrayOfBigIntDataTable.GetInstance().AddNewRecords(new List<long> { 7, 1L << 40, 7 }).AddNewRecord(-1);

            Assert.Equal(new object[] { 7L, 1L << 40, 7L, -1L }, table.TableContentsOrNull.Select(r => r.GetValue(0)).ToArray());
            // A null list adds no rows, so the contents are null.
            Assert.Null(ArrayOfBigIntDataTable.GetInstance().AddNewRecords(null).TableContentsOrNull);
        }

        [Fact]
        public void TinyIntIdListsLandInTheirBigIntColumn()
        {
            ArrayOfTinyIntDataTable table = ArrayOfTinyIntDataTable.GetInstance().AddNewRecords(new List<byte> { 0, 255, 255 }).AddNewRecord(3);

            // Byte items come back as long, so this table's single column is bigint.
            Assert.Equal(new object[] { 0L, 255L, 255L, 3L }, table.TableContentsOrNull.Select(r => r.GetValue(0)).ToArray());
            Assert.Null(ArrayOfTinyIntDataTable.GetInstance().AddNewRecords(null).TableContentsOrNull);
        }
    }
}
