using System;
using System.Collections.Generic;
using System.Data;
using Microsoft.SqlServer.Server;

namespace Calvirio.Api.DB
{
    public class ArrayOfBigIntDataTable : CalvirioDBDataTable
    {
        /// <summary>
        /// A single-column BigInt table. Its column name has to match the table type the procedure
        /// expects.
        /// </summary>
        public static readonly SqlMetaData[] TableDefinition = { new SqlMetaData(FN_ITEMID, SqlDbType.BigInt) };

        public const string FN_ITEMID = "ItemId";

        /// <summary>
        /// The constructor is protected, so instances come from GetInstance.
        /// </summary>
        protected ArrayOfBigIntDataTable():base(TableDefinition)
        {
        }

        public static ArrayOfBigIntDataTable GetInstance()
        {
            return new ArrayOfBigIntDataTable();
        }

        /// <summary>
        /// Set the item id on the row.
        /// </summary>
        /// <param name="itemValue">The value of the itemId</param>
        /// <returns></returns>
        public ArrayOfBigIntDataTable SetItem(Int64 itemValue)
        {
            // The cast is always valid because the base setters return this.
            return (ArrayOfBigIntDataTable)this.SetField(FN_ITEMID, itemValue);
        }

        /// <summary>
        /// Create a new record holding the given item id.
        /// </summary>
        /// <param name="itemValue">The value of the itemId</param> 
        /// <returns></returns>
        public ArrayOfBigIntDataTable AddNewRecord(Int64 itemValue)
        {
            return ((ArrayOfBigIntDataTable)this.AddNewRecord()).SetItem(itemValue);
        }

        /// <summary>
        /// A null collection adds nothing, and an empty table still yields null from
        /// TableContentsOrNull.
        /// </summary>
        public ArrayOfBigIntDataTable AddNewRecords(ICollection<Int64> records)
        {
            if (null != records)
            {
                foreach (Int64 id in records)
                {
                    this.AddNewRecord(id);
                }
            }
            return this;
        }
    }
}
