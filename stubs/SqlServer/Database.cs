// SQL Server stand-in (stubs/SqlServer): the in-memory tables, their primary keys and the
// errors SQL Server raises for them.

#region Using Directives

using System;
using System.Collections.Generic;
using System.Linq;

#endregion

namespace Calvirio.Stubs.SqlServer
{
    /// <summary>
    /// An error that SQL Server would raise, with its number and severity class.
    /// </summary>
    public class ServerError : Exception
    {
        public readonly int Number;
        public readonly byte Class;

        public ServerError(int number, byte errorClass, string message)
            : base(message)
        {
            Number = number;
            Class = errorClass;
        }
    }

    /// <summary>
    /// A table: its columns, its primary key and its rows in insertion order.
    /// </summary>
    public class Table
    {
        public string Name;
        public List<Column> Columns = new List<Column>();
        public List<int> PrimaryKey = new List<int>();
        public List<object[]> Rows = new List<object[]>();

        /// <summary>
        /// The position of the named column; an unknown name raises error 207.
        /// </summary>
        public int IndexOf(string columnName)
        {
            int index = Columns.FindIndex(c => string.Equals(c.Name, columnName, StringComparison.OrdinalIgnoreCase));
            if (index < 0)
            {
                throw new ServerError(207, 16, string.Format("Invalid column name '{0}'.", columnName));
            }
            return index;
        }

        /// <summary>
        /// True where the two rows hold the same primary key.
        /// </summary>
        public bool SameKey(object[] first, object[] second)
        {
            return PrimaryKey.Count > 0 && PrimaryKey.All(i => SameValue(first[i], second[i]));
        }

        private static bool SameValue(object first, object second)
        {
            if (first is string && second is string)
            {
                return string.Equals((string)first, (string)second, StringComparison.OrdinalIgnoreCase);
            }
            if (first is byte[] && second is byte[])
            {
                return ((byte[])first).SequenceEqual((byte[])second);
            }
            return Equals(first, second);
        }
    }

    /// <summary>
    /// The tables of the one database every connection shares. Callers lock the database while
    /// they use it.
    /// </summary>
    public class Database
    {
        private readonly Dictionary<string, Table> tables = new Dictionary<string, Table>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The named table; an unknown name raises error 208.
        /// </summary>
        public Table Find(string name)
        {
            Table table;
            if (!tables.TryGetValue(name, out table))
            {
                throw new ServerError(208, 16, string.Format("Invalid object name '{0}'.", name));
            }
            return table;
        }

        /// <summary>
        /// Adds a table; a name already taken raises error 2714.
        /// </summary>
        public void Create(Table table)
        {
            if (tables.ContainsKey(table.Name))
            {
                throw new ServerError(2714, 16, string.Format("There is already an object named '{0}' in the database.", table.Name));
            }
            tables.Add(table.Name, table);
        }

        /// <summary>
        /// Appends the rows, all or none: a primary key already present, or given twice, raises
        /// error 2627 and stores none of them.
        /// </summary>
        public void Insert(Table table, List<object[]> rows)
        {
            for (int i = 0; i < rows.Count; i++)
            {
                object[] row = rows[i];
                if (table.Rows.Any(r => table.SameKey(r, row)) || rows.Take(i).Any(r => table.SameKey(r, row)))
                {
                    throw new ServerError(2627, 14, string.Format(
                        "Violation of PRIMARY KEY constraint 'PK_{0}'. Cannot insert duplicate key in object 'dbo.{0}'. The duplicate key value is ({1}).",
                        table.Name, string.Join(", ", table.PrimaryKey.Select(k => row[k]))));
                }
            }
            table.Rows.AddRange(rows);
        }
    }
}
