#region Using Directives

using System;
using System.Data;
using System.Data.SqlClient;
using Microsoft.SqlServer.Server;
using System.Collections.Generic;
using log4net;

#endregion

namespace Calvirio.Api.DB
{
    /// <summary>
    /// This class encapsulates the SqlClient data table. It provides methods that reduce the requirement for repeated
    /// coding.
    /// </summary>
	public class CalvirioDBDataTable
	{
        /// <summary>
        /// Every record shares this schema, and field names must match it.
        /// </summary>
        private readonly SqlMetaData[] tableDefinition;
        private SqlDataRecord dataRecord;
        private readonly List<SqlDataRecord> list = new List<SqlDataRecord>();

        /// <summary>
        /// Constructor for use by the derived class.
        /// </summary>
        /// <param name="tableDefinition"></param>
        public CalvirioDBDataTable(SqlMetaData[] tableDefinition)
		{
            this.tableDefinition = tableDefinition;
		}

        /// <summary>
        /// Create a new record in the table
        /// </summary>
        /// <returns></returns>
        public CalvirioDBDataTable AddNewRecord()
		{
            // Every Set call writes to the newest record, so AddNewRecord must come before any Set
            // on a new row.
            dataRecord = new SqlDataRecord(tableDefinition);
            list.Add(dataRecord);
            return this;
		}

        /// <summary>
        /// Return the current record. 
        /// </summary>
        public SqlDataRecord CurrentRecord
        {
            get { return dataRecord; }
        }

        /// <summary>
        /// Return the contents of the table as a list of SqlDataRecords or 
        /// return null if there are no records.
        /// </summary>
        public IList<SqlDataRecord> TableContentsOrNull
        {
            get
            {
                // Returns null for zero rows, since an empty table-valued parameter is rejected.
                if (list.Count > 0)
                {
                    return list;
                }
                else
                {
                    //NB for user-defined table valued types, this should be null, an empty table is invalid
                    return null;
                }
            }
        }

        /// <summary>
        /// Writes an enum as its underlying integer type. Enums backed by sbyte, ushort, uint or
        /// ulong throw NotSupportedException.
        /// </summary>
        public CalvirioDBDataTable SetEnum<T>(String name, Nullable<T> enumValue)
            where T : struct
        {
            // GetOrdinal throws when the column name is not in the definition. Every setter
            // depends on this lookup.
            var ordinal = dataRecord.GetOrdinal(name);
            if (enumValue.HasValue)
            {
                Type enumType = Enum.GetUnderlyingType(typeof(T));
                Object value = Convert.ChangeType(enumValue.Value, enumType);
                if (null == value)
                {
                    throw new ArgumentException(name);
                }
                if (typeof(byte) == enumType)
                {
                    dataRecord.SetByte(ordinal, (byte)value);
                }
                else if (typeof(short) == enumType)
                {
                    dataRecord.SetInt16(ordinal, (short)value);
                }
                else if (typeof(int) == enumType)
                {
                    dataRecord.SetInt32(ordinal, (int)value);
                }
                else if (typeof(long) == enumType)
                {
                    dataRecord.SetInt64(ordinal, (long)value);
                }
                else
                {
                    throw new NotSupportedException(enumType.ToString());
                }
            }
            else
            {
                dataRecord.SetDBNull(ordinal);
            }
            return this;
        }

        /// <summary>
        /// Set a value that's of the type byte. Using a nullable type, a null
        /// value is set to the DBNull field type.
        /// </summary>
        /// <param name="name">
        /// The name of the column to be set within the database table.
        /// </param>
        /// <param name="value">
        /// The value to be set on that column. Will be DBNull if null.
        /// </param>
        /// <returns>
        /// The database table on which the values have been set.
        /// </returns>
        public CalvirioDBDataTable SetField(String name, Nullable<byte> value)
        {
            int ordinal = dataRecord.GetOrdinal(name);
            if (null != value)
            {
                dataRecord.SetByte(ordinal, value.Value);
            }
            else
            {
                dataRecord.SetDBNull(ordinal);
            }

            return this;
        }

        /// <summary>
        /// Generic method to set a data table column to a value
        /// </summary>
        /// <param name="name">The name of the column.</param>
        /// <param name="value">The value of the column. Will be DBNull if null.</param>
        /// <returns>The new value table created.</returns>
        public CalvirioDBDataTable SetField(String name, Nullable<Int16> value)
        {
            int ordinal = dataRecord.GetOrdinal(name);
            if (null != value)
            {
                dataRecord.SetInt16(ordinal, value.Value);
            }
            else
            {
                dataRecord.SetDBNull(ordinal);
            }

            return this;
        }

        /// <summary>
        /// Generic method to set a data table column to a value
        /// </summary>
        /// <param name="name">The name of the column.</param>
        /// <param name="value">The value of the column. Will be DBNull if null.</param>
        /// <returns>The new value table created.</returns>
        public CalvirioDBDataTable SetField(String name, Nullable<int> value)
        {
            int ordinal = dataRecord.GetOrdinal(name);
            if (null != value)
            {
                dataRecord.SetInt32(ordinal, value.Value);
            }
            else
            {
                dataRecord.SetDBNull(ordinal);
            }

            return this;
        }

        /// <summary>
        /// Generic method to set a data table column to a value
        /// </summary>
        /// <param name="name">The name of the column.</param>
        /// <param name="value">The value of the column. Will be DBNull if null.</param>
        /// <returns>The new value table created.</returns>
        public CalvirioDBDataTable SetField(String name, Nullable<Int64> value)
        {
            int ordinal = dataRecord.GetOrdinal(name);
            if (null != value)
            {
                dataRecord.SetInt64(ordinal, value.Value);
            }
            else
            {
                dataRecord.SetDBNull(ordinal);
            }

            return this;
        }

        /// <summary>
        /// Generic method to set a data table column to a string value
        /// <para>If <paramref name="value"/> is null, DBNull will be returned.</para>
        /// </summary>
        /// <param name="name">The name of the column.</param>
        /// <param name="value">The value of the column. Will be DBNull if null.</param>
        /// <returns>This object.</returns>
        public CalvirioDBDataTable SetField(String name, String value)
        {
            int ordinal = dataRecord.GetOrdinal(name);
            if (null != value)
            {
                dataRecord.SetString(ordinal, value);
            }
            else
            {
                dataRecord.SetDBNull(ordinal);
            }

            return this;
        }

        /// <summary>
        /// Generic method to set a data table column to a DateTime value.
		/// <para>If <paramref name="value"/> is DateTime.MinValue, DBNull will be returned.</para>
        /// </summary>
        /// <param name="name">The name of the column.</param>
        /// <param name="value">The value of the column. Will be DBNull if null.</param>
        /// <returns>This object.</returns>
        public CalvirioDBDataTable SetField(String name, Nullable<DateTime> value)
        {
            var ordinal = dataRecord.GetOrdinal(name);
            // DateTime.MinValue is written as DBNull, and a DBNull read comes back as MinValue, so
            // a round trip through ReadColumnDate keeps the value.
            if (null != value && value != DateTime.MinValue)
            {
                // Always uses the DateTime branch, so the value is converted to UTC.
                SetField(name, value, SqlDbType.DateTime);
            }
            else
            {
                dataRecord.SetDBNull(ordinal);
            }
            return this;
        }

        /// <summary>
        /// Generic method to set a data table column to a DateTime value in the format of the given SqlType
        /// <para>If <paramref name="value"/> is DateTime.MinValue, DBNull will be returned.</para>
        /// </summary>
        /// <param name="name">The name of the column.</param>
        /// <param name="value">The value of the column. Will be DBNull if null.</param>
        /// <param name="type">The SQL type of the column </param>
        /// <returns>This object.</returns>
        public CalvirioDBDataTable SetField(String name, Nullable<DateTime> value, SqlDbType type)
        {
            var ordinal = dataRecord.GetOrdinal(name);

            if (null != value && value != DateTime.MinValue)
            {
                switch (type)
                {
                    case SqlDbType.DateTime:
                    case SqlDbType.SmallDateTime:
                    case SqlDbType.DateTime2:
                        // ToUniversalTime treats Unspecified values as local time, and Utc values
                        // are left unchanged.
                        dataRecord.SetDateTime(ordinal, value.Value.ToUniversalTime());
                        break;
                    default:
                        // Other types store the value with no time-zone shift.
                        dataRecord.SetDateTime(ordinal, value.Value);
                        break;
                }
            }
            else
            {
                dataRecord.SetDBNull(ordinal);
            }
            return this;
        }

        /// <summary>
        /// Generic method to set a data table column to a guid value
        /// </summary>
        /// <param name="name">The name of the column.</param>
        /// <param name="value">The value of the column.</param>
        /// <returns>This object.</returns>
        public CalvirioDBDataTable SetField(String name, Guid value)
        {
            var ordinal = dataRecord.GetOrdinal(name);
            // A Guid has no null form, so Guid.Empty is stored as a value and not as DBNull.
            dataRecord.SetGuid(ordinal, value);
            return this;
        }

        /// <summary>
        /// Generic method to set a data table column to a decimal value.
        /// <para>If <paramref name="value"/> is null, DBNull will be returned.</para>
        /// </summary>
        /// <param name="name">The name of the column.</param>
        /// <param name="value">The value of the column. Will be DBNull if null.</param>
        /// <returns>This object.</returns>
        public CalvirioDBDataTable SetField(string name, Nullable<decimal> value)
        {
            var ordinal = dataRecord.GetOrdinal(name);
            if (null != value)
            {
                dataRecord.SetDecimal(ordinal, value.Value);
            }
            else
            {
                dataRecord.SetDBNull(ordinal);
            }

            return this;
        }

        /// <summary>
        /// Sets a guid from a string
        /// <para>If <paramref name="value"/> is null or empty, DBNull will be returned.</para>
        /// </summary>
        /// <param name="name">The name of the column.</param>
        /// <param name="value">The value of the column. Will be DBNull if null.</param>
        /// <returns>This object.</returns>
        public CalvirioDBDataTable SetGuidFromString(string name, string value)
        {
            var ordinal = dataRecord.GetOrdinal(name);
            if (!string.IsNullOrEmpty(value))
            {
                // A non-empty string that is not a valid Guid throws FormatException.
                dataRecord.SetGuid(ordinal, new Guid(value));
            }
            else
            {
                dataRecord.SetDBNull(ordinal);
            }

            return this;
        }

        /// <summary>
        /// Generic method to set a data table column to a bool value and will set DBNull if the value is null
        /// </summary>
        /// <param name="name">The name of the column.</param>
        /// <param name="value">The value of the column. Will be DBNull if null.</param>
        /// <returns>This object.</returns>
        public CalvirioDBDataTable SetField(String name, Nullable<bool> value)
        {
            var ordinal = dataRecord.GetOrdinal(name);
            if (null != value)
            {
                dataRecord.SetBoolean(ordinal, value.Value);
            }
            else
            {
                dataRecord.SetDBNull(ordinal);
            }
            return this;
        }

        /// <summary>
        /// Generic method to set a data table column to a guid value and will set DBNull if the value is null
        /// </summary>
        /// <param name="name">The name of the column.</param>
        /// <param name="value">The value of the column. Will be DBNull if null.</param>
        /// <returns>This object.</returns>
        public CalvirioDBDataTable SetField(String name, Nullable<Guid> value)
        {
            var ordinal = dataRecord.GetOrdinal(name);
            if (null != value)
            {
                dataRecord.SetGuid(ordinal, value.Value);
            }
            else
            {
                dataRecord.SetDBNull(ordinal);
            }
            return this;
        }
    }
}
