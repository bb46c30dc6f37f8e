// SQL Server stand-in (stubs/SqlServer): one client connection. It answers the TDS messages that
// SqlClient sends: PRELOGIN, LOGIN7, SQL batches, bulk loads and transaction requests.

#region Using Directives

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

#endregion

namespace Calvirio.Stubs.SqlServer
{
    /// <summary>
    /// The state of one connection, and the answers to its messages.
    /// </summary>
    public class Session
    {
        private const byte SQL_BATCH = 0x01;
        private const byte ATTENTION = 0x06;
        private const byte BULK_LOAD = 0x07;
        private const byte TRANSACTION_MANAGER = 0x0E;
        private const byte LOGIN7 = 0x10;
        private const byte PRELOGIN = 0x12;
        private const byte RESET_CONNECTION = 0x08;

        private static long lastTransactionId;

        private readonly Database database;
        /// <summary>
        /// The open transaction's id, 0 where there is none, and the rows it inserted.
        /// </summary>
        private long transactionId;
        private readonly List<KeyValuePair<Table, object[]>> transactionRows = new List<KeyValuePair<Table, object[]>>();
        /// <summary>
        /// The table and columns that the last insert bulk statement named for the next bulk load.
        /// </summary>
        private Table bulkTable;
        private List<int> bulkColumns;
        private bool formatOnly;
        private List<string> tokens;
        private int position;

        public Session(Database database)
        {
            this.database = database;
        }

        /// <summary>
        /// The packet size agreed at login.
        /// </summary>
        public int PacketSize = 4096;

        /// <summary>
        /// Answers one message; an error SQL Server would raise becomes an ERROR token.
        /// </summary>
        public byte[] Handle(byte type, byte status, byte[] payload)
        {
            if (PRELOGIN == type)
            {
                return PreLogin();
            }
            TokenWriter response = new TokenWriter();
            lock (database)
            {
                try
                {
                    // A pooled connection's reuse: its transaction and options end.
                    if (0 != (status & RESET_CONNECTION))
                    {
                        // Only the open transaction and FMTONLY are reset here, while SQL Server's
                        // connection reset also restores every other session setting and drops the
                        // session's temporary objects.
                        Rollback();
                        formatOnly = false;
                    }
                    switch (type)
                    {
                        case LOGIN7: Login(payload, response); break;
                        case SQL_BATCH: RunBatch(Encoding.Unicode.GetString(payload, BitConverter.ToInt32(payload, 0), payload.Length - BitConverter.ToInt32(payload, 0)), response); break;
                        case BULK_LOAD: BulkLoad(payload, response); break;
                        case TRANSACTION_MANAGER: Transaction(payload, response); break;
                        case ATTENTION: response.Done(TokenWriter.DONE_ATTN, 0); break;
                        default: throw new ServerError(0, 20, string.Format("The message type 0x{0:X2} is not supported.", type));
                    }
                }
                catch (ServerError error)
                {
                    response.Error(error);
                }
            }
            return response.ToArray();
        }

        /// <summary>
        /// Ends the connection; its open transaction rolls back.
        /// </summary>
        public void Close()
        {
            lock (database)
            {
                Rollback();
            }
        }

        /// <summary>
        /// The PRELOGIN answer: version 15.0, encryption not supported, no instance, no MARS.
        /// </summary>
        private static byte[] PreLogin()
        {
            return new byte[]
            {
                0x00, 0, 26, 0, 6,
                0x01, 0, 32, 0, 1,
                0x02, 0, 33, 0, 1,
                0x03, 0, 34, 0, 0,
                0x04, 0, 34, 0, 1,
                0xFF,
                15, 0, 0, 1, 0, 0,
                0x02,
                0x00,
                0x00
            };
        }

        /// <summary>
        /// Any login succeeds in this stub, because the user name, the password and whether the
        /// named database exists are never checked. SQL Server rejects a bad login or an unknown
        /// database with an error.
        /// </summary>
        private void Login(byte[] payload, TokenWriter response)
        {
            PacketSize = BitConverter.ToInt32(payload, 8);
            string databaseName = Encoding.Unicode.GetString(payload, BitConverter.ToUInt16(payload, 68), 2 * BitConverter.ToUInt16(payload, 70));
            response.EnvironmentChange(1, string.IsNullOrEmpty(databaseName) ? "master" : databaseName, "master");
            response.EnvironmentChange(7, Column.Collation, new byte[0]);
            response.EnvironmentChange(4, PacketSize.ToString(), "4096");
            response.LoginAcknowledgement();
            response.Done(TokenWriter.DONE_FINAL, 0);
        }

        /// <summary>
        /// Begins, commits or rolls back the connection's transaction.
        /// </summary>
        private void Transaction(byte[] payload, TokenWriter response)
        {
            byte[] current = BitConverter.GetBytes(transactionId);
            // Only three request types are taken here. Savepoints and the other transaction
            // manager requests that SQL Server supports end in an error.
            switch (BitConverter.ToUInt16(payload, BitConverter.ToInt32(payload, 0)))
            {
                case 5:
                    transactionId = Interlocked.Increment(ref lastTransactionId);
                    response.EnvironmentChange(8, BitConverter.GetBytes(transactionId), new byte[0]);
                    break;
                case 7:
                    transactionRows.Clear();
                    transactionId = 0;
                    response.EnvironmentChange(9, new byte[0], current);
                    break;
                case 8:
                    Rollback();
                    response.EnvironmentChange(10, new byte[0], current);
                    break;
                default:
                    throw new ServerError(0, 16, "The transaction request is not supported.");
            }
            response.Done(TokenWriter.DONE_FINAL, 0);
        }

        /// <summary>
        /// Only inserted rows are taken back, so a table created inside the transaction stays,
        /// unlike in SQL Server, which rolls back CREATE TABLE too. Rows of an open transaction
        /// also sit in table.Rows, where every other connection's SELECT reads them at once; SQL
        /// Server's default isolation hides them until commit.
        /// </summary>
        private void Rollback()
        {
            foreach (KeyValuePair<Table, object[]> inserted in transactionRows)
            {
                inserted.Key.Rows.Remove(inserted.Value);
            }
            transactionRows.Clear();
            transactionId = 0;
        }

        /// <summary>
        /// Stores the rows of a bulk load into the table the insert bulk statement named.
        /// </summary>
        private void BulkLoad(byte[] payload, TokenWriter response)
        {
            Table table = bulkTable;
            bulkTable = null;
            BinaryReader reader = new BinaryReader(new MemoryStream(payload), Encoding.Unicode);
            if (null == table || 0x81 != reader.ReadByte())
            {
                throw new ServerError(4804, 16, "A bulk load came without its insert bulk statement or its column metadata.");
            }
            List<Column> columns = new List<Column>();
            for (int count = reader.ReadUInt16(); columns.Count < count;)
            {
                columns.Add(Column.ReadMetadata(reader));
            }
            List<object[]> rows = new List<object[]>();
            while (0xD1 == reader.ReadByte())
            {
                object[] row = new object[table.Columns.Count];
                for (int i = 0; i < columns.Count; i++)
                {
                    row[bulkColumns[i]] = columns[i].ReadValue(reader);
                }
                rows.Add(row);
            }
            Insert(table, rows);
            response.Done(TokenWriter.DONE_COUNT, rows.Count);
        }

        private void Insert(Table table, List<object[]> rows)
        {
            database.Insert(table, rows);
            if (0 != transactionId)
            {
                transactionRows.AddRange(rows.Select(r => new KeyValuePair<Table, object[]>(table, r)));
            }
        }

        /// <summary>
        /// Runs the statements of a batch in order; the first error ends the batch.
        /// </summary>
        private void RunBatch(string sql, TokenWriter response)
        {
            tokens = Lex(sql);
            position = 0;
            while (position < tokens.Count)
            {
                string keyword = Next().ToUpperInvariant();
                switch (keyword)
                {
                    case ";": break;
                    case "SELECT": Select(response); break;
                    case "SET": Set(); break;
                    case "EXEC":
                    case "EXECUTE": Execute(response); break;
                    case "CREATE": CreateTable(response); break;
                    case "INSERT": InsertBulk(response); break;
                    default: throw Syntax(keyword);
                }
            }
            response.Done(TokenWriter.DONE_FINAL, 0);
        }

        /// <summary>
        /// SET FMTONLY ON or OFF; other options are taken and have no effect.
        /// </summary>
        private void Set()
        {
            string option = Next();
            string value = Next();
            if ("FMTONLY".Equals(option, StringComparison.OrdinalIgnoreCase))
            {
                formatOnly = "ON".Equals(value, StringComparison.OrdinalIgnoreCase);
            }
        }

        private void Select(TokenWriter response)
        {
            if (Accept("@@trancount"))
            {
                List<Column> count = new List<Column> { Column.FromSql("", "int", new int[0]) };
                response.ColumnMetadata(count);
                // @@trancount is only ever 0 or 1 here, while SQL Server counts nested BEGIN
                // TRANSACTION levels.
                response.Row(count, new object[] { 0 == transactionId ? 0 : 1 });
                response.Done(TokenWriter.DONE_MORE | TokenWriter.DONE_COUNT, 1);
                return;
            }
            List<string> names = new List<string>();
            if (!Accept("*"))
            {
                do
                {
                    names.Add(Next());
                }
                while (Accept(","));
            }
            // Only a column list or * from one table is taken, with no WHERE, ORDER BY or
            // expressions, which SQL Server would run. A token after the table name is read as the
            // next statement and fails unless RunBatch knows it.
            Expect("FROM");
            Table table = database.Find(ObjectName());
            List<int> indices = 0 == names.Count ? Enumerable.Range(0, table.Columns.Count).ToList() : names.Select(table.IndexOf).ToList();
            List<Column> columns = indices.Select(i => table.Columns[i]).ToList();
            response.ColumnMetadata(columns);
            if (formatOnly)
            {
                response.Done(TokenWriter.DONE_MORE, 0);
                return;
            }
            foreach (object[] row in table.Rows)
            {
                response.Row(columns, indices.Select(i => row[i]).ToList());
            }
            response.Done(TokenWriter.DONE_MORE | TokenWriter.DONE_COUNT, table.Rows.Count);
        }

        /// <summary>
        /// Runs sp_tablecollations_100, the one procedure SqlBulkCopy calls: a row a column, whose
        /// fourth value is the column's collation name, null for columns that are not strings.
        /// </summary>
        private void Execute(TokenWriter response)
        {
            string procedure = ObjectName();
            if (!procedure.StartsWith("sp_tablecollations", StringComparison.OrdinalIgnoreCase))
            {
                throw new ServerError(2812, 16, string.Format("Could not find stored procedure '{0}'.", procedure));
            }
            Table table = database.Find(Lex(Next().Substring(1)).Last());
            List<Column> columns = new List<Column>
            {
                Column.FromSql("colid", "int", new int[0]),
                Column.FromSql("name", "nvarchar", new[] { 128 }),
                Column.FromSql("tds_collation_100", "binary", new[] { 5 }),
                Column.FromSql("collation_name", "nvarchar", new[] { 128 })
            };
            response.ColumnMetadata(columns);
            for (int i = 0; i < table.Columns.Count; i++)
            {
                bool isString = table.Columns[i].IsString;
                response.Row(columns, new object[] { i + 1, table.Columns[i].Name, isString ? Column.Collation : null, isString ? Column.COLLATION_NAME : null });
            }
            response.Done(TokenWriter.DONE_MORE | TokenWriter.DONE_COUNT, table.Columns.Count);
        }

        /// <summary>
        /// CREATE TABLE with typed columns, NULL or NOT NULL, and a primary key on a column or
        /// over a list of columns.
        /// </summary>
        private void CreateTable(TokenWriter response)
        {
            Expect("TABLE");
            Table table = new Table { Name = ObjectName() };
            Expect("(");
            do
            {
                if (Accept("CONSTRAINT"))
                {
                    Next();
                }
                if (PrimaryKey())
                {
                    Expect("(");
                    do
                    {
                        table.PrimaryKey.Add(table.IndexOf(Next()));
                    }
                    while (Accept("ASC") || Accept("DESC") || Accept(","));
                    Expect(")");
                    continue;
                }
                string name = Next();
                string type = Next();
                List<int> arguments = new List<int>();
                if (Accept("("))
                {
                    do
                    {
                        int argument;
                        if (!int.TryParse(Next(), out argument))
                        {
                            throw Syntax(tokens[position - 1]);
                        }
                        arguments.Add(argument);
                    }
                    while (Accept(","));
                    Expect(")");
                }
                Column column = Column.FromSql(name, type, arguments.ToArray());
                while (true)
                {
                    if (Accept("NOT"))
                    {
                        Expect("NULL");
                        column.Nullable = false;
                    }
                    else if (!Accept("NULL"))
                    {
                        if (!PrimaryKey())
                        {
                            break;
                        }
                        table.PrimaryKey.Add(table.Columns.Count);
                    }
                }
                table.Columns.Add(column);
            }
            while (Accept(","));
            Expect(")");
            foreach (int key in table.PrimaryKey)
            {
                table.Columns[key].Nullable = false;
            }
            database.Create(table);
            response.Done(TokenWriter.DONE_MORE, 0);
        }

        private bool PrimaryKey()
        {
            if (!Accept("PRIMARY"))
            {
                return false;
            }
            Expect("KEY");
            if (!Accept("CLUSTERED"))
            {
                Accept("NONCLUSTERED");
            }
            return true;
        }

        /// <summary>
        /// INSERT BULK: names the table and columns whose values the next bulk load carries.
        /// </summary>
        private void InsertBulk(TokenWriter response)
        {
            Expect("BULK");
            bulkTable = database.Find(ObjectName());
            bulkColumns = new List<int>();
            Expect("(");
            do
            {
                bulkColumns.Add(bulkTable.IndexOf(Next()));
                // Skips the column's type, its arguments and its collation.
                for (int depth = 0; depth > 0 || ("," != Peek() && ")" != Peek());)
                {
                    string token = Next();
                    depth += "(" == token ? 1 : ")" == token ? -1 : 0;
                }
            }
            while (Accept(","));
            Expect(")");
            // Options such as CHECK_CONSTRAINTS, FIRE_TRIGGERS or TABLOCK are skipped and have no
            // effect, whereas SQL Server applies them.
            if (Accept("WITH"))
            {
                while (")" != Next())
                {
                }
            }
            response.Done(TokenWriter.DONE_MORE, 0);
        }

        /// <summary>
        /// A multi-part name's last part: T of [db].[dbo].[T], or of db..T.
        /// </summary>
        private string ObjectName()
        {
            string name = null;
            do
            {
                if ("." != Peek())
                {
                    name = Next();
                }
            }
            while (Accept("."));
            return name;
        }

        private string Next()
        {
            if (position >= tokens.Count)
            {
                throw new ServerError(102, 15, "Incorrect syntax near the end of the batch.");
            }
            return tokens[position++];
        }

        private string Peek()
        {
            return position < tokens.Count ? tokens[position] : "";
        }

        private bool Accept(string keyword)
        {
            if (string.Equals(Peek(), keyword, StringComparison.OrdinalIgnoreCase))
            {
                position++;
                return true;
            }
            return false;
        }

        private void Expect(string keyword)
        {
            if (!Accept(keyword))
            {
                throw Syntax(Peek());
            }
        }

        private static ServerError Syntax(string near)
        {
            return new ServerError(102, 15, string.Format("Incorrect syntax near '{0}'.", near));
        }

        /// <summary>
        /// Splits T-SQL into words, names without their brackets or quotes, string literals
        /// (kept behind a leading quote) and single punctuation characters.
        /// </summary>
        private static List<string> Lex(string sql)
        {
            List<string> result = new List<string>();
            int i = 0;
            while (i < sql.Length)
            {
                char c = sql[i];
                bool literal = '\'' == c || (('N' == c || 'n' == c) && i + 1 < sql.Length && '\'' == sql[i + 1]);
                if (char.IsWhiteSpace(c))
                {
                    i++;
                }
                else if (literal || '[' == c || '"' == c)
                {
                    i += '\'' == c || '[' == c || '"' == c ? 1 : 2;
                    char close = '[' == c ? ']' : literal ? '\'' : '"';
                    StringBuilder text = new StringBuilder(literal ? "'" : "");
                    // A doubled closing character stands for itself.
                    while (i < sql.Length && (close != sql[i] || (i + 1 < sql.Length && close == sql[i + 1])))
                    {
                        i += close == sql[i] ? 1 : 0;
                        text.Append(sql[i++]);
                    }
                    i++;
                    result.Add(text.ToString());
                }
                else if (char.IsLetterOrDigit(c) || "_@#$".IndexOf(c) >= 0)
                {
                    int start = i;
                    while (i < sql.Length && (char.IsLetterOrDigit(sql[i]) || "_@#$".IndexOf(sql[i]) >= 0))
                    {
                        i++;
                    }
                    result.Add(sql.Substring(start, i - start));
                }
                else
                {
                    result.Add(c.ToString());
                    i++;
                }
            }
            return result;
        }
    }
}
