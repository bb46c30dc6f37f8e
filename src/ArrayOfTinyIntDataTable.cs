/*
 * Builds a one-column table of ItemId values typed as SQL BigInt and filled from bytes. Callers
 * get an instance from GetInstance, then chain AddNewRecord or AddNewRecords, each of which
 * returns the same table.
 */
#region Using Directives

using System.Collections.Generic;
using System.Data;
using Calvirio.Api.DB;
using Microsoft.SqlServer.Server;

#endregion

namespace Calvirio.Api
{

    public class ArrayOfTinyIntDataTable : CalvirioDBDataTable
    {
        /// <summary>
        /// FN_ITEMID is a const, so it already has its value here even though it is declared below.
        /// </summary>
        public static readonly SqlMetaData[] TableDefinition = new SqlMetaData[] { 
         new SqlMetaData(FN_ITEMID, SqlDbType.BigInt)
            };

        public const string FN_ITEMID = "ItemId";

        protected ArrayOfTinyIntDataTable()
            : base(TableDefinition)
        {
        }

        public static ArrayOfTinyIntDataTable GetInstance()
        {
            return new ArrayOfTinyIntDataTable();
        }

        public ArrayOfTinyIntDataTable SetItem(byte itemValue)
        {
            // The byte is widened to a nullable long to match the BigInt column, so 200 is stored
            // as 200L.
            return (ArrayOfTinyIntDataTable)SetField(FN_ITEMID, (long?)itemValue);
        }

        public ArrayOfTinyIntDataTable AddNewRecord(byte itemValue)
        {
            return ((ArrayOfTinyIntDataTable)AddNewRecord()).SetItem(itemValue);
        }

        public ArrayOfTinyIntDataTable AddNewRecords(ICollection<byte> records)
        {
            // A null collection adds no rows and still returns the table, so the chain is not
            // broken.
            if (records != null)
            {
                foreach (var record in records)
                {
                    AddNewRecord(record);
                }
            }
            return this;
        }
    }
}
