#region Using Directives

using System;
using System.Text;
using System.Data.SqlClient;

#endregion

namespace Calvirio.Api.DB
{
    /// <summary>
    /// <para>This class encapsulates the SqlClient data reader. It provides methods that reduce the requirement for repeated
    /// coding a la the ReadColumnX(columnIndex) methods.</para>
    /// </summary>
    public class CalvirioDBDataReader
    {
        /// <summary>
        /// The reader is used as given. This class never advances or closes it.
        /// </summary>
        private SqlDataReader dataReader;

        protected SqlDataReader DataReader
        {
            get
            {
                return dataReader;
            }
        }
        /// <summary>
        /// Constructor for use by SP's that can potentially return a row set of data e.g. "listing"
        /// </summary>
        /// <param name="dataReader"></param>
        public CalvirioDBDataReader(SqlDataReader dataReader)
        {
            this.dataReader = dataReader;
        }
        /// <summary>
        /// Read the given column index from the data reader and return it as a byte.
        /// <para>If <paramref name="index"/> is null, DBNull will be returned as 0.</para>
        /// </summary>
        /// <param name="refValue">The value returned.</param>
        /// <param name="index">The column index in the data reader.</param>
        /// <returns>true if a value was read, false otherwise</returns>
        public bool ReadColumnInt8(ref byte refValue, int index)
        {
            // Every ReadColumn method follows one rule: on DBNull it writes a default into
            // refValue and returns false, so the return value is the only way to tell a real zero
            // from a null.
            if (!dataReader.IsDBNull(index))
            {
                refValue = dataReader.GetByte(index);
                return true;
            }
            else
            {
                refValue = 0;
                return false;
            }
        }
        /// <summary>
        /// Read the given column index from the data reader and return it as an int.
        /// <para>If <paramref name="index"/> is null, DBNull will be returned as 0.</para>
        /// </summary>
        /// <param name="refValue">The value returned.</param>
        /// <param name="index">The column index in the data reader.</param>
        /// <returns>true if a value was read, false otherwise</returns>
        public bool ReadColumnTinyIntAsInt32(ref Int32 refValue, int index)
        {
            if (!dataReader.IsDBNull(index))
            {
                // GetByte needs a tinyint column. The byte is then widened to Int32, so the result
                // is always 0 to 255.
                refValue = dataReader.GetByte(index);
                return true;
            }
            else
            {
                refValue = 0;
                return false;
            }
        }
        /// <summary>
        /// Read the given column index from the data reader and return it as an int.
        /// <para>If <paramref name="index"/> is null, DBNull will be returned as 0.</para>
        /// </summary>
        /// <param name="refValue">The value returned.</param>
        /// <param name="index">The column index in the data reader.</param>
        /// <returns>true if a value was read, false otherwise</returns>
        public bool ReadColumnInt32(ref Int32 refValue, int index)
        {
            if (!dataReader.IsDBNull(index))
            {
                refValue = dataReader.GetInt32(index);
                return true;
            }
            else
            {
                refValue = 0;
                return false;
            }
        }
        /// <summary>
        /// Read the given column index from the data reader and return it as an long.
        /// <para>If <paramref name="index"/> is null, DBNull will be returned as 0.</para>
        /// </summary>
        /// <param name="refValue">The value returned.</param>
        /// <param name="index">The column index in the data reader.</param>
        /// <returns>true if a value was read, false otherwise</returns>
        public bool ReadColumnInt64(ref Int64 refValue, int index)
        {
            if (!dataReader.IsDBNull(index))
            {
                refValue = dataReader.GetInt64(index);
                return true;
            }
            else
            {
                refValue = 0;
                return false;
            }
        }
      
        /// <summary>
        /// Read the given column index from the data reader and return it as an Int16.
        /// <para>If <paramref name="index"/> is null, DBNull will be returned as 0.</para>
        /// </summary>
        /// <param name="refValue">The value returned.</param>
        /// <param name="index">The column index in the data reader.</param>
        /// <returns>true if a value was read, false otherwise</returns>
        public bool ReadColumnInt16(ref Int16 refValue, int index)
        {
            if (!dataReader.IsDBNull(index))
            {
                refValue = dataReader.GetInt16(index);
                return true;
            }
            else
            {
                refValue = 0;
                return false;
            }
        }
        /// <summary>
        /// Read the given column index from the data reader and return it as a decimal.
        /// <para>
        /// If <paramref name="index"/> is null, DBNull will be returned as 0.
        /// </para>
        /// </summary>
        /// <param name="refValue">
        /// The value returned.
        /// </param>
        /// <param name="index">
        /// The column index in the data reader.
        /// </param>
        /// <returns>
        /// true if a value was read, false otherwise
        /// </returns>
        public bool ReadColumnDecimal(ref Decimal refValue, int index)
        {
            if (!dataReader.IsDBNull(index))
            {
                refValue = dataReader.GetDecimal(index);
                return true;
            }
            else
            {
                refValue = 0;
                return false;
            }
        }
        /// <summary>
        /// Read the given column index from the data reader and return it as a bool.
        /// <para>If <paramref name="index"/> is null, DBNull will be returned as 0.</para>
        /// </summary>
        /// <param name="refValue">The value returned.</param>
        /// <param name="index">The column index in the data reader.</param>
        /// <returns>true if a value was read, false otherwise</returns>
        public bool ReadColumnBoolean(ref bool refValue, int index)
        {
            if (!dataReader.IsDBNull(index))
            {
                refValue = dataReader.GetBoolean(index);
                return true;
            }
            else
            {
                refValue = false;
                return false;
            }
        }
        /// <summary>
        /// Read the given column index from the data reader and return it as a String.
        /// <para>If <paramref name="index"/> is null, DBNull will be returned as null (ok for a string!).</para>
        /// </summary>
        /// <param name="refValue">The value returned.</param>
        /// <param name="index">The column index in the data reader.</param>
        /// <returns>true if a value was read, false otherwise</returns>
        public bool ReadColumnString(ref string refValue, int index)
        {
            if (!dataReader.IsDBNull(index))
            {
                refValue = dataReader.GetString(index);
                return true;
            }
            else
            {
                refValue = null;
                return false;
            }
        }

        /// <summary>
        /// Read the given column index from the data reader and return it as a byte array.
        /// <para>If <paramref name="index"/> is null, DBNull will be returned as null.</para>
        /// </summary>
        /// <param name="refValue">The value returned.</param>
        /// <param name="index">The column index in the data reader.</param>
        /// <returns>true if a value was read, false otherwise</returns>
        public bool ReadColumnPublicKey(ref byte[] refValue, int index)
        {
            // refValue must already be allocated by the caller, with room for the value; at most
            // 2048 bytes are copied. A null buffer makes GetBytes return the length and copy
            // nothing.
            if (!dataReader.IsDBNull(index))
            {
                dataReader.GetBytes(index, 0, refValue, 0, 2048);
                return true;
            }
            else
            {
                refValue = null;
                return false;
            }
        }

        /// <summary>
        /// Read the given column index from the data reader and return it as a byte array containing a GUID.
        /// <para>If <paramref name="index"/> is null, DBNull will be returned as null.</para>
        /// </summary>
        /// <param name="refValue">The value returned.</param>
        /// <param name="index">The column index in the data reader.</param>
        /// <returns>true if a value was read, false otherwise</returns>
        public bool ReadColumnIcon(ref byte[] refValue, int index)
        {
            // Copies at most 16 bytes into a buffer the caller must already have allocated; a null
            // buffer copies nothing.
            if (!dataReader.IsDBNull(index))
            {
                dataReader.GetBytes(index, 0, refValue, 0, 16);
                return true;
            }
            else
            {
                refValue = null;
                return false;
            }
        }

        /// <summary>
        /// Read the given column index from the data reader and return it as a DateTime.
        /// <para>If <paramref name="index"/> is null, DBNull will be returned as DateTime.MinValue.</para>
        /// </summary>
        /// <param name="refValue">The value returned.</param>
        /// <param name="index">The column index in the data reader.</param>
        /// <returns>true if a value was read, false otherwise</returns>
        public bool ReadColumnDateTime(ref DateTime refValue, int index)
        {
            if (!dataReader.IsDBNull(index))
            {
                // Treats the stored value as UTC-or-unspecified and converts it to server local
                // time. ReadColumnDate returns the raw value instead.
                refValue = dataReader.GetDateTime(index).ToLocalTime();
                return true;
            }
            else
            {
                refValue = DateTime.MinValue;
                return false;
            }
        }

        /// <summary>
        /// Read the given column index from the data reader and return it as a DateTime with DateTimeKind set to UTC.
        /// <para>If <paramref name="index"/> is null, DBNull will be returned as DateTime.MinValue.</para>
        /// </summary>
        /// <param name="refValue">The value returned.</param>
        /// <param name="index">The column index in the data reader.</param>
        /// <returns>true if a value was read, false otherwise</returns>
        public bool ReadColumnDateTimeAsUTC(ref DateTime refValue, int index)
        {
            if (!dataReader.IsDBNull(index))
            {
                // Keeps the stored ticks and only relabels the value as UTC; no time-zone shift is
                // applied.
                refValue = new DateTime(dataReader.GetDateTime(index).Ticks, DateTimeKind.Utc);
                return true;
            }
            else
            {
                refValue = DateTime.MinValue;
                return false;
            }
        }
        /// <summary>
        /// Read the given column index from the data reader and return it as a DateTime.
        /// <para>If <paramref name="index"/> is null, DBNull will be returned as DateTime.MinValue.</para>
        /// </summary>
        /// <param name="refValue">The value returned.</param>
        /// <param name="index">The column index in the data reader.</param>
        /// <returns>true if a value was read, false otherwise</returns>
        public bool ReadColumnDate(ref DateTime refValue, int index)
        {
            if (!dataReader.IsDBNull(index))
            {
                // Returned exactly as stored, with Unspecified kind and no conversion.
                refValue = dataReader.GetDateTime(index);
                return true;
            }
            else
            {
                refValue = DateTime.MinValue;
                return false;
            }
        }
        /// <summary>
        /// Read the given column index from the data reader and return it as a DateTime.
        /// <para>If <paramref name="index"/> is null, DBNull will be returned as DateTime.MinValue.</para>
        /// </summary>
        /// <param name="refValue">The value returned.</param>
        /// <param name="index">The column index in the data reader.</param>
        /// <returns>true if a value was read, false otherwise</returns>
        public bool ReadColumnDateTime(ref DateTimeOffset refValue, int index)
        {
            if (!dataReader.IsDBNull(index))
            {
                refValue = dataReader.GetDateTimeOffset(index);
                return true;
            }
            else
            {
                refValue = DateTimeOffset.MinValue;
                return false;
            }
        }
        /// <summary>
        /// Read the given column index from the data reader and return it as a bool.
        /// <para>If <paramref name="index"/> is null, DBNull will be false.</para>
        /// </summary>
        /// <param name="refValue">The value returned.</param>
        /// <param name="index">The column index in the data reader.</param>
        /// <returns>true if a value was read, false otherwise</returns>
        public bool ReadColumnBooleanTinyInt(ref bool refValue, int index)
        {
            // On DBNull refValue is left unchanged, unlike the other readers, which reset it.
            if (!DataReader.IsDBNull(index))
            {
                // Only 1 maps to true; 2 to 255 read as false.
                refValue = DataReader.GetByte(index) == 1;
                return true;
            }
            else
            {
                return false;
            }
        }

		/// <summary>
		/// Read bytes from the given column into the given array
		/// </summary>
		/// <param name="refValue">The value returned</param>
		/// <param name="colIndex">The column index in the dataReader</param>
		/// <param name="dataIndex">Position in the data field to start reading from</param>
		/// <param name="bufIndex">Position in the buffer to start writing to</param>
		/// <param name="bufLength">Maximum number of bytes to read.</param>
		/// <returns>true if a value was read, false otherwise</returns>
		public bool ReadColumnBytes(ref Byte[] refValue, int colIndex, int dataIndex = 0, int bufIndex = 0, int bufLength = 1024)
		{
			if (!DataReader.IsDBNull(colIndex))
			{
				// Copies no more than the stored length, so a 10-byte value with the default limit
				// of 1024 yields a 10-byte array.
				bufLength = Math.Min((int)DataReader.GetSqlBytes(colIndex).Length, bufLength);
				if(null == refValue)
				{
					// A new array is created only when none is supplied, with room for bufIndex plus
					// the copied length. A supplied array has to hold both.
					refValue = new byte[bufIndex + bufLength];
				}
				DataReader.GetBytes(colIndex, dataIndex, refValue, bufIndex, bufLength);
				return true;
			}
			else
			{
				refValue = null;
				return false;
			}
		}
    }
}
