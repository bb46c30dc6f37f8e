namespace Calvirio.Api
{
    /// <summary>
    /// Base of the database APIs. It keeps what each API was built with for its subclasses, and
    /// the return code that a subclass sets and its caller reads.
    /// </summary>
    public abstract class DBApi
    {
        /// <summary>
        /// The stored procedure that the API calls.
        /// </summary>
        protected readonly string storedProcedureName;
        /// <summary>
        /// The user the call is made for; may be null.
        /// </summary>
        protected readonly string username;
        /// <summary>
        /// The API that started this one; may be null.
        /// </summary>
        protected readonly DBApi parentApi;
        /// <summary>
        /// The name of the database connection to use; may be null.
        /// </summary>
        protected readonly string dbConnectionName;

        /// <summary>
        /// Constructor for APIs that name no database connection.
        /// </summary>
        protected DBApi(string storedProcedureName, string username, DBApi parentApi)
            : this(storedProcedureName, username, parentApi, null)
        {
        }

        /// <summary>
        /// Constructor that keeps every argument for the subclass.
        /// </summary>
        protected DBApi(string storedProcedureName, string username, DBApi parentApi, string dbConnectionName)
        {
            this.storedProcedureName = storedProcedureName;
            this.username = username;
            this.parentApi = parentApi;
            this.dbConnectionName = dbConnectionName;
        }

        /// <summary>
        /// The result of the API's last execution; Success until a subclass sets it.
        /// </summary>
        public ReturnCode APIReturnCode { get; protected set; }
    }
}
