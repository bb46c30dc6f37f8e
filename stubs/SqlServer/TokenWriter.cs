// SQL Server stand-in (stubs/SqlServer): writes the tokens of a TDS tabular response.

#region Using Directives

using System.Collections.Generic;
using System.IO;
using System.Text;

#endregion

namespace Calvirio.Stubs.SqlServer
{
    /// <summary>
    /// Collects the tokens of one response: column metadata, rows, errors, environment changes,
    /// the login acknowledgement and DONE.
    /// </summary>
    public class TokenWriter
    {
        public const ushort DONE_FINAL = 0x00;
        public const ushort DONE_MORE = 0x01;
        public const ushort DONE_ERROR = 0x02;
        public const ushort DONE_COUNT = 0x10;
        public const ushort DONE_ATTN = 0x20;

        private readonly MemoryStream stream = new MemoryStream();
        private readonly BinaryWriter writer;

        public TokenWriter()
        {
            writer = new BinaryWriter(stream, Encoding.Unicode);
        }

        /// <summary>
        /// The response written so far.
        /// </summary>
        public byte[] ToArray()
        {
            writer.Flush();
            return stream.ToArray();
        }

        /// <summary>
        /// A COLMETADATA token.
        /// </summary>
        public void ColumnMetadata(IList<Column> columns)
        {
            writer.Write((byte)0x81);
            writer.Write((ushort)columns.Count);
            foreach (Column column in columns)
            {
                column.WriteMetadata(writer);
            }
        }

        /// <summary>
        /// A ROW token holding the given values of the given columns.
        /// </summary>
        public void Row(IList<Column> columns, IList<object> values)
        {
            writer.Write((byte)0xD1);
            for (int i = 0; i < columns.Count; i++)
            {
                columns[i].WriteValue(writer, values[i]);
            }
        }

        /// <summary>
        /// A DONE token.
        /// </summary>
        public void Done(ushort status, long rowCount)
        {
            writer.Write((byte)0xFD);
            writer.Write(status);
            writer.Write((ushort)0);
            writer.Write(rowCount);
        }

        /// <summary>
        /// An ERROR token, followed by DONE with the error bit.
        /// </summary>
        public void Error(ServerError error)
        {
            byte[] message = Encoding.Unicode.GetBytes(error.Message);
            writer.Write((byte)0xAA);
            writer.Write((ushort)(4 + 1 + 1 + 2 + message.Length + 1 + 2 * Program.NAME.Length + 1 + 4));
            writer.Write(error.Number);
            writer.Write((byte)1);
            writer.Write(error.Class);
            writer.Write((ushort)error.Message.Length);
            writer.Write(message);
            WriteByteString(writer, Program.NAME);
            writer.Write((byte)0);
            writer.Write(1);
            Done(DONE_ERROR, 0);
        }

        /// <summary>
        /// An ENVCHANGE token whose values are byte strings with a one-byte length.
        /// </summary>
        public void EnvironmentChange(byte type, byte[] newValue, byte[] oldValue)
        {
            writer.Write((byte)0xE3);
            writer.Write((ushort)(3 + newValue.Length + oldValue.Length));
            writer.Write(type);
            writer.Write((byte)newValue.Length);
            writer.Write(newValue);
            writer.Write((byte)oldValue.Length);
            writer.Write(oldValue);
        }

        /// <summary>
        /// An ENVCHANGE token whose values are strings.
        /// </summary>
        public void EnvironmentChange(byte type, string newValue, string oldValue)
        {
            writer.Write((byte)0xE3);
            writer.Write((ushort)(3 + 2 * (newValue.Length + oldValue.Length)));
            writer.Write(type);
            WriteByteString(writer, newValue);
            WriteByteString(writer, oldValue);
        }

        /// <summary>
        /// A LOGINACK token for TDS 7.4.
        /// </summary>
        public void LoginAcknowledgement()
        {
            writer.Write((byte)0xAD);
            writer.Write((ushort)(1 + 4 + 1 + 2 * Program.NAME.Length + 4));
            writer.Write((byte)1);
            writer.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
            WriteByteString(writer, Program.NAME);
            writer.Write(new byte[] { 15, 0, 0, 1 });
        }

        /// <summary>
        /// Writes a string as its length in characters, in one byte, and its UTF-16 characters.
        /// </summary>
        public static void WriteByteString(BinaryWriter writer, string value)
        {
            writer.Write((byte)value.Length);
            writer.Write(Encoding.Unicode.GetBytes(value));
        }

        /// <summary>
        /// Reads a string written by WriteByteString.
        /// </summary>
        public static string ReadByteString(BinaryReader reader)
        {
            return Encoding.Unicode.GetString(reader.ReadBytes(2 * reader.ReadByte()));
        }
    }
}
