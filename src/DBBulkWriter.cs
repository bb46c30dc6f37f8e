#region Using Directives

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Threading;
using System.Reflection;

#endregion

namespace Calvirio.Api
{
    /// <summary>
    /// A class to encapsulate all the required behaviour for a class that wishes to
    /// write to an SQL database in bulk using the SQL Server 2005 native bulk-copy capability.
    /// </summary>
    public abstract class DBBulkWriter
    {
        private static log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// The schema of each type is built once and then cloned for every writer. The
        /// dictionaries may be read without a lock; cacheLockObj keeps each type from being built twice.
        /// </summary>
        private static ConcurrentDictionary<Type, DataTable> cachedDataTables = new ConcurrentDictionary<Type, DataTable>();
        private static ConcurrentDictionary<Type, Dictionary<string, string>> columnsNamesCache = new ConcurrentDictionary<Type, Dictionary<string, string>>();
        private static object cacheLockObj = new object();

        protected DBApiConfiguration.Configuration.ApiSettingsCollection.ApiSetting apiSettings;
        protected DBApiConfiguration dbAPIConfigurations = DBApiConfiguration.GetInstance();

        #region Private Fields

        private DataTable _dataTable;
        private SqlBulkCopy _sqlBulkCopier;

        /// <summary>
        /// Without settings there is a single attempt and no retry.
        /// </summary>
        private int maxAttempts = 1;
        private SqlConnection _connection;
       
        private bool _useExternalConnection;
        private SqlTransaction _transaction;
        private Dictionary<string, string> _columnNames;
        private int minRetryWaitMilliseconds;
        private int maxRetryWaitMilliseconds;
        private ReturnCode _returnCode;
        /// <summary>
        /// On by default: duplicate-key errors count as success.
        /// </summary>
        private bool _ignoreDuplicatKeyExceptions = true;

        #endregion
        
        #region Constructors

        /// <summary>
        /// Base constructor to initialise the member variables.
        /// </summary>
        /// <param name="destinationTable"></param>
        protected DBBulkWriter(string destinationTable)
            : this(null, destinationTable, null, null)
        {
        }

        /// <summary>
        /// Base constructor to initialise the member variables.
        /// </summary>
        /// <param name="type"></param>
        /// <param name="destinationTable"></param>
        protected DBBulkWriter(Type type, string destinationTable)
            : this(type, destinationTable, null, null)
        {
        }

        /// <summary>
        /// Base constructor to initialise the member variables.
        /// </summary>
        /// <param name="type"></param>
        protected DBBulkWriter(Type type)
            : this(type, null, null, null)
        {
        }

        /// <summary>
        /// Base constructor to initialise the member variables.
        /// </summary>
        /// <param name="type"></param>
        /// <param name="destinationTable"></param>
        /// <param name="conn">
        /// The <see cref="SqlConnection"/> to be used. Note, it should be Open.
        /// </param>
        /// <param name="tran">
        /// An optional <see cref="SqlTransaction"/> object to be used. If a
        /// valid object is delivered, it should be OPEN. 
        /// </param>
        protected DBBulkWriter(Type type, string destinationTable, SqlConnection conn, SqlTransaction tran)
        {
            // When an external connection is given, it is never opened or closed here and its
            // lifetime belongs to the caller.
            if (conn != null)
            {
                _connection = conn;
                _useExternalConnection = true;
            }

            if (tran != null)
            {
                _transaction = tran;
            }


            if (null == type)
            {
                // With no type, the table name becomes the bulk-copy destination and the columns
                // have to come from AddColumn.
                _dataTable = new DataTable(destinationTable);
            }
            else
            {
                PopulateDataTableFromCache(type);
            }
        }

        private void PopulateDataTableFromCache(Type t)
        {
            DataTable cachedTable;
            // This read takes no lock, which the concurrent dictionary allows. The second check, made
            // under the lock, keeps each type from being added twice.
            if (!cachedDataTables.TryGetValue(t, out cachedTable))
            {
                //this is slightly inefficient in a race condition, but is thread safe
                lock (cacheLockObj)
                {
                    if (!cachedDataTables.TryGetValue(t, out cachedTable))
                    {
                        cachedTable = CreateDataTableFromType(t, out _columnNames);
                        //remeber that columnNames are in a different map to avoid infecting getDataTableFromType signature
                        //adding the dictonary to the cache here avoids having the fake double lock above
                        columnsNamesCache.TryAdd(t, _columnNames);
                        cachedDataTables.TryAdd(t, cachedTable);
                    }
                }
            }
            // Clones the schema only, with no rows, so writers never share row data.
            _dataTable = cachedTable.Clone();
        
            // Column names are normally cached alongside the table. This fallback covers a table
            // cached without names.
            if (!columnsNamesCache.TryGetValue(t, out _columnNames))
            {
                //this is why we double lock columnnames, it should never happen anyway
                lock (cacheLockObj)
                {
                    if (!columnsNamesCache.TryGetValue(t, out _columnNames))
                    {
                        _columnNames = GetColumnNamesForType(t);
                        columnsNamesCache.TryAdd(t, _columnNames);
                    }
                }
            }

            
        }

        public ReturnCode ReturnCode { get { return _returnCode; } }

        /// <summary>
        /// When true, SQL errors 2601 and 2627 are logged as warnings and PersistData reports
        /// Success.
        /// </summary>
        protected bool IgnoreDuplicatKeyExceptions
        {
            get { return _ignoreDuplicatKeyExceptions; }
            set { _ignoreDuplicatKeyExceptions = value; }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Adding a column to the data table that is eventually written out in bulk. It is assumed
        /// that the destination table merely has the same column name, otherwise you should call the
        /// AddColumn() version of a method that allows the specification of the destination table
        /// column name.
        /// </summary>
        /// <param name="name">
        /// The name of the column.
        /// </param>
        /// <param name="type">
        /// The type of the column.
        /// </param>
        public void AddColumn(string name, Type type)
        {
            // Once the bulk copier has its mappings, a new column needs its own or it is left out.
            if (null != _sqlBulkCopier && !_dataTable.Columns.Contains(name))
            {
                _sqlBulkCopier.ColumnMappings.Add(name, name);
            }
            AddDataTableColumn(name, type);
        }

        /// <summary>
        /// Adding a column to the data table that is eventually written out in bulk. Ability to 
        /// define a destination table bulk writing column name that differs from the name of the
        /// data column being added.
        /// </summary>
        /// <param name="dataTableColumnName">
        /// The name of the column within the DataTable. This name is not case sensitive and must be unique.
        /// </param>
        /// <param name="destinationTableColumnName">
        /// The name of the corresponding column in the destination database table.
        /// </param>
        /// <param name="type">
        /// The data type of the column to be added.
        /// </param>
        public void AddColumn(string dataTableColumnName, string destinationTableColumnName, Type type)
        {
            // The bulk copier is created on first use. Its mappings are built from the columns
            // present at that moment, so columns added before this call get identity mappings.
            if (_sqlBulkCopier == null)
            {
                InitialiseSqlBulkCopy();
            }

            AddDataTableColumn(dataTableColumnName, type);
            // Columns added after initialisation get only this explicit mapping.
            _sqlBulkCopier.ColumnMappings.Add(dataTableColumnName, destinationTableColumnName);
        }

        /// <summary>
        /// Add a column to the data table unless one of that name is already present.
        /// </summary>
        /// <param name="name">
        /// The name of the column within the DataTable. This name is not case sensitive and must be unique.
        /// </param>
        /// <param name="type">
        /// The data type of the column to be added.
        /// </param>
        private void AddDataTableColumn(string name, Type type)
        {
            // Adding a name that already exists does nothing, and the type it was first given is
            // kept.
            if (_dataTable.Columns.Contains(name) == false)
            {
                _dataTable.Columns.Add(name, type);
            }
        }

        /// <summary>
        /// Declare the column mappings here. Derived classes should override this method if they wish to also add
        /// their own column mappings to the destination database table. Sample code for derived classes:
        /// <code>
        /// protected override void AddColumnMappings()
        /// {
        ///     // this will happen before base mappings, if you want it the other way round, put this after the base call
        ///     sqlBulkCopier.ColumnMappings.Add("UserID", "CustomerID");
        ///     
        ///     // call base, to use the datatable columns as automatic mappings.
        ///     base.AddColumnMappings();
        /// }
        /// </code>
        /// </summary>
        protected virtual void AddColumnMappings()
        {
            // Every column present at initialisation is mapped to a destination column of the same
            // name.
            foreach (DataColumn dc in _dataTable.Columns)
            {
                _sqlBulkCopier.ColumnMappings.Add(dc.ColumnName,dc.ColumnName);
            }
        }

        /// <summary>
        /// Initialises the _sqlBulkCopier object within the base class.
        /// </summary>
        private void InitialiseSqlBulkCopy()
        {
            try
            {
                // Settings are looked up by the runtime type's full name, so each derived writer
                // needs its own configuration entry.
                apiSettings = dbAPIConfigurations[GetType().FullName];
                if (_connection == null)
                {
                    _connection = new SqlConnection(apiSettings.DBConnection.ConnectionString);
                    _connection.Open();
                }

                if (_transaction != null)
                {
                    _sqlBulkCopier = new SqlBulkCopy(_connection, SqlBulkCopyOptions.Default, _transaction);
                }
                else
                {
                    _sqlBulkCopier = new SqlBulkCopy(_connection);
                }
                // The destination is the DataTable name, taken either from DBDataTableAttribute or
                // from the constructor.
                _sqlBulkCopier.DestinationTableName = _dataTable.TableName;
                _sqlBulkCopier.BulkCopyTimeout = apiSettings.ApiType.CommandTimeoutInSeconds;
                _sqlBulkCopier.BatchSize = apiSettings.ApiType.BatchSize;

                SetRetryProperties();
                // Mappings are added last, after the table schema is in place.
                AddColumnMappings();
            }
            catch (Exception e)
            {
                CloseDBResources();
                throw new ApplicationException("Unable to initialise SqlBulkCopy", e);
            }
        }

        #endregion

        #region Protected Methods

        /// <summary>
        /// Fills the table, then bulk-writes it with retries. The bulk copier and any owned
        /// connection are closed afterwards, so an instance can persist only once.
        /// </summary>
        protected void PersistData()
        {
            AddDataRows();

            // Marks the rows as unchanged. WriteToServer(DataTable) copies all rows whatever their
            // state.
            _dataTable.AcceptChanges();

            // Returns early when there are no rows. No connection is opened, and one that AddColumn
            // opened is closed.
            if (_dataTable.Rows.Count == 0)
            {
                log.Info("No data to insert");
                CloseDBResources();
                return;
            }
            if (_sqlBulkCopier == null)
            {
                InitialiseSqlBulkCopy();
            }

            bool retry = true;
            // At most maxAttempts tries. The loop stops as soon as an attempt does not request a
            // retry.
            for (int count = 0; retry && count < maxAttempts; count++)
            {
                try
                {
                    _returnCode = ReturnCode.Success;
                    retry = false;
                    if (count > 0)
                    {
                        // A random pause between min and max milliseconds before each retry. Max
                        // is exclusive, and if min is greater than max, Next throws.
                        Random random = new Random();
                        Thread.Sleep(random.Next(minRetryWaitMilliseconds, maxRetryWaitMilliseconds));
                    }
                    _sqlBulkCopier.WriteToServer(_dataTable);
                    // The rows are cleared only after a write succeeds, so a retry sends the same
                    // rows again.
                    _dataTable.Clear();
                }
                catch (Exception e)
                {
                    if (_ignoreDuplicatKeyExceptions && IsDuplicateKeyException(e))
                    {
                        _returnCode = ReturnCode.Success;
                        // A duplicate-key error can occur partway through, so some rows may not
                        // have been inserted even though Success is returned.
                        log.Warn("Ignoring primary key violation and returning success", e);
                    }
                    else
                    {
                        _returnCode = ReturnCode.SystemError;
                        if (IsRetryException(e))
                        {
                            retry = true;
                            log.Warn(string.Format("Bulk insert attempt {0} has thrown exception and marked for retry", count), e);
                        }
                        else
                        {
                            log.Error("Bulk Insert has failed", e);
                        }
                    }
                }
                finally
                {
                    // Resources are closed once no retry is pending, whether the attempt succeeded
                    // or failed for good.
                    if (!retry)
                    {
                        CloseDBResources();
                    }
                }
            }
            // Still true here only if the last allowed attempt asked for a retry.
            if (retry)
            {
                log.Error("Max execution retry attempts reached. Bulk Insert has failed");
                CloseDBResources();
            }
        }

        private void CloseDBResources()
        {
            try
            {
                if (_sqlBulkCopier != null)
                {
                    _sqlBulkCopier.Close();
                }
                // An external connection is left open for its owner.
                if (!_useExternalConnection)
                {
                    if (_connection != null)
                    {
                        _connection.Close();
                    }
                }
            }
            catch (Exception err)
            {
                log.Error("Exception thrown closing database resources", err);
            }
        }

        protected virtual void SetRetryProperties()
        {
            if (apiSettings == null)
            {
                return;
            }

            maxAttempts = apiSettings.ApiType.MaxDBApiRetryAttempts;
            minRetryWaitMilliseconds = apiSettings.ApiType.MinDBApiRetryWaitMilliseconds;
            maxRetryWaitMilliseconds = apiSettings.ApiType.MaxDBApiRetryWaitMilliseconds;
        }

        /// <summary>
        /// The checks run in order: retry on every exception, then on timeouts, then always on
        /// deadlocks (1205). apiSettings must be set.
        /// </summary>
        protected virtual bool IsRetryException(Exception e)
        {
            if (apiSettings.ApiType.IsRetryOnAllExceptionsSpecified &&
                apiSettings.ApiType.RetryOnAllExceptions)
            {
                return true;
            }

            if (apiSettings.ApiType.IsRetryOnTimeoutSpecified &&
                apiSettings.ApiType.RetryOnTimeout &&
                IsTimeoutException(e))
            {
                return true;
            }

            return IsDeadlockException(e);
        }

        protected virtual bool IsDuplicateKeyException(Exception e)
        {
            SqlException sqlE = (e as SqlException);
            if (sqlE != null)
            {   // sql exception code 2601 is p-key violation, 2627 is unique constraint violation
                return (sqlE.Number == 2601 || sqlE.Number == 2627);
            }
            return false;
        }

        private static bool IsDeadlockException(Exception e)
        {
            SqlException sqlE = (e as SqlException);
            if (sqlE != null)
            {
                return (sqlE.Number == 1205);
            }
            return false;
        }

        private static bool IsTimeoutException(Exception e)
        {
            SqlException sqlE = e as SqlException;
            // -2 is the SqlClient client-side timeout number.
            return (sqlE != null && sqlE.Number == -2);
        }

        /// <summary>
        /// Create a database table object from a type specification.
        /// </summary>
        /// <param name="type"></param>
        /// <returns></returns>
        private DataTable CreateDataTableFromType(Type type, out Dictionary<string, string> columnNames)
        {
            // The type must carry the custom tag of DBDataTableAttribute
            DBDataTableAttribute[] dataTableList =
                (DBDataTableAttribute[])type.GetCustomAttributes(typeof(DBDataTableAttribute), true);

            if (dataTableList == null || dataTableList.Length == 0)
            {
                throw new ApplicationException("The given type did not contain the custom tags DBDataTableAttribute to create a data table");
            }

            // Only the first attribute is used. Because attributes are inherited, a subclass
            // without its own attribute takes its base's table name.
            DataTable dataTable = new DataTable(dataTableList[0].DestinationTableName);
            columnNames = new Dictionary<string, string>();

            foreach (MemberInfo memberInfo in type.GetMembers())
            {
                // Only members declared on this exact type are included. Decorated members of base
                // types are skipped.
                if (memberInfo.DeclaringType.Equals(type))
                {
                    if (memberInfo.MemberType == MemberTypes.Property ||
                        memberInfo.MemberType == MemberTypes.Field)
                    {
                        DBDataColumnAttribute[] dbDataColumns =
                             (DBDataColumnAttribute[])memberInfo.GetCustomAttributes(typeof(DBDataColumnAttribute), true);

                        if (dbDataColumns != null && dbDataColumns.Length > 0)
                        {
                            // Need to check if the attribute type has been set
                            Type columnType = dbDataColumns[0].T;
                            if (columnType == null)
                            {
                                // None set so assume the type is the property or field type.
                                if (memberInfo.MemberType == MemberTypes.Property)
                                {
                                    columnType = ((PropertyInfo)memberInfo).PropertyType;
                                }
                                else
                                {
                                    columnType = ((FieldInfo)memberInfo).FieldType;
                                }
                            }
                            // Maps the member name to the column name. If two members share a
                            // column name, Columns.Add throws.
                            columnNames[memberInfo.Name] = dbDataColumns[0].ColumnName;
                            dataTable.Columns.Add(dbDataColumns[0].ColumnName, columnType);
                        }
                    }
                }
            }

            return dataTable;
        }

        private Dictionary<string, string> GetColumnNamesForType(Type type)
        {
            var columnNames = new Dictionary<string, string>();
            foreach (MemberInfo memberInfo in type.GetMembers())
            {
                if (memberInfo.DeclaringType.Equals(type))
                {
                    if (memberInfo.GetCustomAttributes(typeof(DBDataColumnAttribute), true) is DBDataColumnAttribute[] dbDataColumns
                        && dbDataColumns.Length > 0)
                    {
                        columnNames[memberInfo.Name] = dbDataColumns[0].ColumnName;
                    }
                }
            }
            return columnNames;
        }

        /// <summary>
        /// If your parent class uses the DBDataTableAttribute to decorate its implementation, then you
        /// can also use the DBDataColumnAttribute to specify the columns which make up the destination
        /// data table. You can then use this method to obtain the column name that you wish to use as
        /// the destination column name prior to copying the data from your parent class to the base class 
        /// and ultimately into the destination data table. This exposes the base-classes column name to
        /// the using class.
        /// </summary>
        /// <param name="propertyName">
        /// The member name to find the column name for.
        /// </param>
        /// <returns>
        /// The column name or the propertyname.
        /// </returns>
        protected string GetColumnName(string propertyName)
        {
            string columnName;
            // Falls back to the member name itself, so a missing attribute is only logged.
            if (!_columnNames.TryGetValue(propertyName, out columnName))
            {
                log.WarnFormat("_columnNames not populated with a property called {0}", propertyName);
                return propertyName;
            }
            return columnName;
        }

        /// <summary>
        /// The row uses this writer's schema and has to be added with AddDataRow to be written.
        /// </summary>
        protected DataRow CreateNewDataRow()
        {
            return _dataTable.NewRow();
        }

        protected void AddDataRow(DataRow row)
        {
            _dataTable.Rows.Add(row);
        }

        /// <summary>
        /// Implement this method to prepare the data for data insertion.
        /// This method is called by PersistData() immediately prior to the write to the database.
        /// </summary>
        protected abstract void AddDataRows();

        #endregion
    }

    /// <summary>
    /// Custom attribute for columns of a class which are to populate a destination database table.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field,
        AllowMultiple = false)]
    public class DBDataColumnAttribute : Attribute
    {
        private string _columnName;
        private Type _t;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="columnName"></param>
        public DBDataColumnAttribute(string columnName)
        {
            _columnName = columnName;
        }

        /// <summary>
        /// Secondary Constructor 
        /// </summary>
        /// <param name="columnName"></param>
        /// <param name="t"></param>
        public DBDataColumnAttribute(string columnName, Type t)
        {
            _columnName = columnName;
            _t = t;
        }

        /// <summary>
        /// Read/Write the name of the destination database table column.
        /// </summary>
        public String ColumnName
        {
            get { return _columnName; }
            set { _columnName = value; }
        }

        /// <summary>
        /// Read destination database type. If the attribute is not set, it will default to the
        /// type of the decorated property or field.
        /// </summary>
        public Type T
        {
            get { return _t; }
        }
    }

    /// <summary>
    /// Custom attribute declaration for a class to define it as the destination database table.
    /// A type used by the writer class without this attribute is rejected.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct,
        AllowMultiple = false)]
    public class DBDataTableAttribute : Attribute
    {
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="destinationTableName"></param>
        public DBDataTableAttribute(string destinationTableName)
        {
            _destinationTableName = destinationTableName;
        }

        private string _destinationTableName;

        /// <summary>
        /// Read/Write the destination database table name.
        /// </summary>
        public String DestinationTableName
        {
            get { return _destinationTableName; }
            set { _destinationTableName = value; }
        }
    }
}
