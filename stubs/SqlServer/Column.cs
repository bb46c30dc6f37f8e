// SQL Server stand-in (stubs/SqlServer): a column's type, and how the column and its values are
// written to and read from a TDS stream.

#region Using Directives

using System;
using System.Data.SqlTypes;
using System.IO;
using System.Text;

#endregion

namespace Calvirio.Stubs.SqlServer
{
    /// <summary>
    /// A table column: its name, its TDS type and the type's length, precision and scale.
    /// </summary>
    public class Column
    {
        private const byte INTN = 0x26;
        private const byte BITN = 0x68;
        private const byte DECIMALN = 0x6A;
        private const byte NVARCHAR = 0xE7;
        private const byte BIGVARBINARY = 0xA5;
        private const byte BIGBINARY = 0xAD;
        private const byte DATETIMEN = 0x6F;
        private const byte DATETIMEOFFSETN = 0x2B;
        private const byte GUIDTYPE = 0x24;
        private const byte NUMERICN = 0x6C;
        private const byte INT1 = 0x30;
        private const byte BIT = 0x32;
        private const byte INT2 = 0x34;
        private const byte INT4 = 0x38;
        private const byte DATETIME = 0x3D;
        private const byte INT8 = 0x7F;

        /// <summary>
        /// The collation of every string column, SQL_Latin1_General_CP1_CI_AS, as TDS sends it.
        /// </summary>
        public static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        public const string COLLATION_NAME = "SQL_Latin1_General_CP1_CI_AS";

        public string Name;
        public byte TdsType;
        /// <summary>
        /// The value's size in bytes, or the largest size for nvarchar and binary types.
        /// </summary>
        public int Length;
        public byte Precision;
        public byte Scale;
        public bool Nullable = true;

        /// <summary>
        /// True for the string types, which carry a collation.
        /// </summary>
        public bool IsString
        {
            get { return NVARCHAR == TdsType; }
        }

        /// <summary>
        /// True for NOT NULL integer, bit and datetime columns: TDS gives them their fixed-length
        /// types, whose values come without a length.
        /// </summary>
        private bool IsFixed
        {
            get { return !Nullable && (INTN == TdsType || BITN == TdsType || DATETIMEN == TdsType); }
        }

        private bool IsVariable
        {
            get { return NVARCHAR == TdsType || BIGVARBINARY == TdsType || BIGBINARY == TdsType; }
        }

        /// <summary>
        /// A column of the given T-SQL type, such as decimal with the arguments 18 and 4.
        /// </summary>
        public static Column FromSql(string name, string type, int[] arguments)
        {
            Column column = new Column { Name = name };
            int first = arguments.Length > 0 ? arguments[0] : -1;
            switch (type.ToLowerInvariant())
            {
                case "tinyint": column.TdsType = INTN; column.Length = 1; break;
                case "smallint": column.TdsType = INTN; column.Length = 2; break;
                case "int": column.TdsType = INTN; column.Length = 4; break;
                case "bigint": column.TdsType = INTN; column.Length = 8; break;
                case "bit": column.TdsType = BITN; column.Length = 1; break;
                case "datetime": column.TdsType = DATETIMEN; column.Length = 8; break;
                case "uniqueidentifier": column.TdsType = GUIDTYPE; column.Length = 16; break;
                case "nvarchar": column.TdsType = NVARCHAR; column.Length = 2 * Math.Max(first, 1); break;
                case "varbinary": column.TdsType = BIGVARBINARY; column.Length = Math.Max(first, 1); break;
                case "binary": column.TdsType = BIGBINARY; column.Length = Math.Max(first, 1); break;
                case "datetimeoffset": column.TdsType = DATETIMEOFFSETN; column.Scale = (byte)(first < 0 ? 7 : first); break;
                case "decimal":
                case "numeric":
                    column.TdsType = DECIMALN;
                    column.Precision = (byte)(first < 0 ? 18 : first);
                    column.Scale = (byte)(arguments.Length > 1 ? arguments[1] : 0);
                    // SqlClient's bulk copy sends every decimal in 17 bytes, so the column says 17.
                    column.Length = 17;
                    break;
                // In this stub, types that SQL Server has but the switch lacks, such as varchar,
                // float or date, raise error 2715, where SQL Server would create the column.
                default:
                    throw new ServerError(2715, 16, string.Format("Column, parameter, or variable #1: Cannot find data type {0}.", type));
            }
            return column;
        }

        /// <summary>
        /// Writes the column as COLMETADATA describes it: user type, flags, type and name.
        /// </summary>
        public void WriteMetadata(BinaryWriter writer)
        {
            writer.Write(0);
            // Updatable (0x08), and nullable (0x01) where the column takes NULL.
            writer.Write((ushort)(Nullable ? 0x09 : 0x08));
            if (IsFixed)
            {
                writer.Write(BITN == TdsType ? BIT : DATETIMEN == TdsType ? DATETIME : 1 == Length ? INT1 : 2 == Length ? INT2 : 4 == Length ? INT4 : INT8);
                TokenWriter.WriteByteString(writer, Name);
                return;
            }
            writer.Write(TdsType);
            switch (TdsType)
            {
                case DECIMALN:
                    // SQL Server gives a decimal column 5, 9, 13 or 17 bytes according to its
                    // precision. This stub gives 17 bytes at every precision, both in the metadata
                    // and in each value that WriteValue sends.
                    writer.Write((byte)Length);
                    writer.Write(Precision);
                    writer.Write(Scale);
                    break;
                case NVARCHAR:
                    writer.Write((ushort)Length);
                    // Every nvarchar column is sent with this one fixed collation, whereas SQL
                    // Server sends the collation that each column has.
                    writer.Write(Collation);
                    break;
                case BIGVARBINARY:
                case BIGBINARY:
                    writer.Write((ushort)Length);
                    break;
                case DATETIMEOFFSETN:
                    writer.Write(Scale);
                    break;
                default:
                    writer.Write((byte)Length);
                    break;
            }
            TokenWriter.WriteByteString(writer, Name);
        }

        /// <summary>
        /// Reads a column as COLMETADATA describes it.
        /// </summary>
        public static Column ReadMetadata(BinaryReader reader)
        {
            Column column = new Column();
            reader.ReadUInt32();
            column.Nullable = 0 != (reader.ReadUInt16() & 0x01);
            column.TdsType = reader.ReadByte();
            switch (column.TdsType)
            {
                case INTN:
                case BITN:
                case DATETIMEN:
                case GUIDTYPE:
                    column.Length = reader.ReadByte();
                    break;
                case DECIMALN:
                case NUMERICN:
                    column.TdsType = DECIMALN;
                    column.Length = reader.ReadByte();
                    column.Precision = reader.ReadByte();
                    column.Scale = reader.ReadByte();
                    break;
                case NVARCHAR:
                    column.Length = reader.ReadUInt16();
                    reader.ReadBytes(5);
                    break;
                case BIGVARBINARY:
                case BIGBINARY:
                    column.Length = reader.ReadUInt16();
                    break;
                case DATETIMEOFFSETN:
                    column.Scale = reader.ReadByte();
                    break;
                case INT1:
                case INT2:
                case INT4:
                case INT8:
                    column.Length = INT1 == column.TdsType ? 1 : INT2 == column.TdsType ? 2 : INT4 == column.TdsType ? 4 : 8;
                    column.TdsType = INTN;
                    column.Nullable = false;
                    break;
                case BIT:
                    column.Length = 1;
                    column.TdsType = BITN;
                    column.Nullable = false;
                    break;
                case DATETIME:
                    column.Length = 8;
                    column.TdsType = DATETIMEN;
                    column.Nullable = false;
                    break;
                default:
                    // Column types that SQL Server takes from a bulk-copy client but the switch
                    // lacks, such as float or varchar, raise error 4815 in this stub.
                    throw new ServerError(4815, 16, string.Format("Received an invalid column type 0x{0:X2} from the bcp client.", column.TdsType));
            }
            column.Name = TokenWriter.ReadByteString(reader);
            return column;
        }

        /// <summary>
        /// Writes a value of this column as a ROW token carries it; null is NULL.
        /// </summary>
        public void WriteValue(BinaryWriter writer, object value)
        {
            if (null == value)
            {
                if (IsVariable)
                {
                    writer.Write((ushort)0xFFFF);
                }
                else
                {
                    writer.Write((byte)0);
                }
                return;
            }
            switch (TdsType)
            {
                case INTN:
                    WriteLength(writer, Length);
                    WriteLittleEndian(writer, Convert.ToInt64(value), Length);
                    break;
                case BITN:
                    WriteLength(writer, 1);
                    writer.Write((bool)value);
                    break;
                case DECIMALN:
                    SqlDecimal number = SqlDecimal.ConvertToPrecScale(new SqlDecimal((decimal)value), Precision, Scale);
                    writer.Write((byte)Length);
                    writer.Write(number.IsPositive);
                    for (int i = 0; i < (Length - 1) / 4; i++)
                    {
                        writer.Write(number.Data[i]);
                    }
                    break;
                case NVARCHAR:
                case BIGVARBINARY:
                case BIGBINARY:
                    byte[] bytes = IsString ? Encoding.Unicode.GetBytes((string)value) : (byte[])value;
                    writer.Write((ushort)bytes.Length);
                    writer.Write(bytes);
                    break;
                case DATETIMEN:
                    SqlDateTime dateTime = new SqlDateTime((DateTime)value);
                    WriteLength(writer, 8);
                    writer.Write(dateTime.DayTicks);
                    writer.Write(dateTime.TimeTicks);
                    break;
                case DATETIMEOFFSETN:
                    DateTimeOffset offsetValue = (DateTimeOffset)value;
                    DateTime utc = offsetValue.UtcDateTime;
                    writer.Write((byte)(TimeLength + 5));
                    WriteLittleEndian(writer, utc.TimeOfDay.Ticks / TimeUnit, TimeLength);
                    WriteLittleEndian(writer, (utc.Date - DateTime.MinValue).Days, 3);
                    writer.Write((short)offsetValue.Offset.TotalMinutes);
                    break;
                case GUIDTYPE:
                    writer.Write((byte)16);
                    writer.Write(((Guid)value).ToByteArray());
                    break;
            }
        }

        /// <summary>
        /// Reads a value of this column as a ROW token carries it; NULL is null.
        /// </summary>
        public object ReadValue(BinaryReader reader)
        {
            if (IsVariable)
            {
                ushort size = reader.ReadUInt16();
                if (0xFFFF == size)
                {
                    return null;
                }
                byte[] bytes = reader.ReadBytes(size);
                return IsString ? (object)Encoding.Unicode.GetString(bytes) : bytes;
            }
            int length = IsFixed ? Length : reader.ReadByte();
            if (0 == length)
            {
                return null;
            }
            switch (TdsType)
            {
                case INTN:
                    long integer = ReadLittleEndian(reader, length);
                    return 1 == length ? (object)(byte)integer : 2 == length ? (object)(short)integer : 4 == length ? (object)(int)integer : integer;
                case BITN:
                    return 0 != reader.ReadByte();
                case DECIMALN:
                    bool positive = 0 != reader.ReadByte();
                    int[] data = new int[4];
                    for (int i = 0; i < (length - 1) / 4; i++)
                    {
                        data[i] = reader.ReadInt32();
                    }
                    return new SqlDecimal(Precision, Scale, positive, data).Value;
                case DATETIMEN:
                    return new SqlDateTime(reader.ReadInt32(), reader.ReadInt32()).Value;
                case DATETIMEOFFSETN:
                    long time = ReadLittleEndian(reader, length - 5) * TimeUnit;
                    long days = ReadLittleEndian(reader, 3);
                    TimeSpan offset = TimeSpan.FromMinutes(reader.ReadInt16());
                    DateTime utc = DateTime.MinValue.AddDays(days).AddTicks(time);
                    return new DateTimeOffset(utc.Add(offset).Ticks, offset);
                default:
                    return new Guid(reader.ReadBytes(16));
            }
        }

        /// <summary>
        /// The bytes of a datetimeoffset's time of day at this column's scale.
        /// </summary>
        private int TimeLength
        {
            get { return Scale <= 2 ? 3 : Scale <= 4 ? 4 : 5; }
        }

        /// <summary>
        /// The ticks in one unit of a datetimeoffset's time of day at this column's scale.
        /// </summary>
        private long TimeUnit
        {
            get { return (long)Math.Pow(10, 7 - Scale); }
        }

        /// <summary>
        /// Writes a value's length, which fixed-length types leave out.
        /// </summary>
        private void WriteLength(BinaryWriter writer, int length)
        {
            if (!IsFixed)
            {
                writer.Write((byte)length);
            }
        }

        private static void WriteLittleEndian(BinaryWriter writer, long value, int length)
        {
            for (int i = 0; i < length; i++)
            {
                writer.Write((byte)(value >> (8 * i)));
            }
        }

        private static long ReadLittleEndian(BinaryReader reader, int length)
        {
            long value = 0;
            for (int i = 0; i < length; i++)
            {
                value |= (long)reader.ReadByte() << (8 * i);
            }
            return value;
        }
    }
}
