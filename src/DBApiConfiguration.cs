#region Using Directives

using System;
using System.IO;
using System.Xml.Serialization;

#endregion

namespace Calvirio.Api
{
    /// <summary>
    /// The per-API settings, read once from DBApiConfiguration.xml in the running program's base
    /// directory and looked up by the API's name.
    /// </summary>
    public class DBApiConfiguration
    {
        /// <summary>
        /// The settings file's name, beside the running program.
        /// </summary>
        private const string FILE_NAME = "DBApiConfiguration.xml";

        private static readonly object instanceLock = new object();
        private static DBApiConfiguration instance;

        private readonly Configuration configuration;

        private DBApiConfiguration(Configuration configuration)
        {
            this.configuration = configuration;
        }

        /// <summary>
        /// Reads the settings file on the first call and returns the same settings on every later
        /// call. A missing or unreadable file throws, and the next call tries again.
        /// </summary>
        public static DBApiConfiguration GetInstance()
        {
            lock (instanceLock)
            {
                if (null == instance)
                {
                    XmlSerializer serializer = new XmlSerializer(typeof(Configuration));
                    using (FileStream stream = File.OpenRead(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, FILE_NAME)))
                    {
                        instance = new DBApiConfiguration((Configuration)serializer.Deserialize(stream));
                    }
                }
                return instance;
            }
        }

        /// <summary>
        /// The settings of the named API; a name with no entry throws KeyNotFoundException.
        /// </summary>
        public Configuration.ApiSettingsCollection.ApiSetting this[string apiName]
        {
            get { return configuration.ApiSettings[apiName]; }
        }

        /// <summary>
        /// The settings file's contents.
        /// </summary>
        [XmlRoot("DBApiConfiguration")]
        public class Configuration
        {
            /// <summary>
            /// Every API's settings, keyed by the API's name.
            /// </summary>
            [XmlElement("ApiSettings")]
            public ApiSettingsCollection ApiSettings = new ApiSettingsCollection();

            /// <summary>
            /// The API settings keyed by their names; a name given twice throws when read.
            /// </summary>
            public class ApiSettingsCollection : NamedCollection<ApiSettingsCollection.ApiSetting>
            {
                /// <summary>
                /// The settings as XmlSerializer reads and writes them.
                /// </summary>
                [XmlElement("ApiSetting")]
                public ApiSetting[] Settings
                {
                    get { return ToArray(); }
                    set { FromArray(value); }
                }

                /// <summary>
                /// Replaces the contents with the given settings, each under its own name.
                /// </summary>
                public override void FromArray(ApiSetting[] values)
                {
                    Clear();
                    if (null != values)
                    {
                        foreach (ApiSetting setting in values)
                        {
                            Add(setting.Name, setting);
                        }
                    }
                }

                /// <summary>
                /// One API's settings.
                /// </summary>
                public class ApiSetting
                {
                    /// <summary>
                    /// The API's name: a writer's full type name.
                    /// </summary>
                    [XmlAttribute]
                    public string Name;

                    /// <summary>
                    /// The database the API connects to.
                    /// </summary>
                    public DBConnectionSetting DBConnection = new DBConnectionSetting();

                    /// <summary>
                    /// How the API's commands run and retry.
                    /// </summary>
                    public ApiTypeSetting ApiType = new ApiTypeSetting();
                }
            }

            /// <summary>
            /// A database connection.
            /// </summary>
            public class DBConnectionSetting
            {
                /// <summary>
                /// The SqlClient connection string.
                /// </summary>
                [XmlAttribute]
                public string ConnectionString;
            }

            /// <summary>
            /// How an API's commands run and retry. A value the file leaves out keeps its default.
            /// </summary>
            public class ApiTypeSetting
            {
                private bool retryOnAllExceptions;
                private bool retryOnTimeout;

                /// <summary>
                /// Seconds before a command times out.
                /// </summary>
                [XmlAttribute]
                public int CommandTimeoutInSeconds = 30;

                /// <summary>
                /// Rows sent in one batch; 0 sends them all at once.
                /// </summary>
                [XmlAttribute]
                public int BatchSize;

                /// <summary>
                /// Attempts in all, the first one included.
                /// </summary>
                [XmlAttribute]
                public int MaxDBApiRetryAttempts = 1;

                /// <summary>
                /// The shortest pause before a retry.
                /// </summary>
                [XmlAttribute]
                public int MinDBApiRetryWaitMilliseconds;

                /// <summary>
                /// The longest pause before a retry.
                /// </summary>
                [XmlAttribute]
                public int MaxDBApiRetryWaitMilliseconds;

                /// <summary>
                /// Whether every exception is retried.
                /// </summary>
                [XmlAttribute]
                public bool RetryOnAllExceptions
                {
                    get { return retryOnAllExceptions; }
                    set { retryOnAllExceptions = value; IsRetryOnAllExceptionsSpecified = true; }
                }

                /// <summary>
                /// True where the file gives RetryOnAllExceptions.
                /// </summary>
                [XmlIgnore]
                public bool IsRetryOnAllExceptionsSpecified { get; private set; }

                /// <summary>
                /// Whether a timeout is retried.
                /// </summary>
                [XmlAttribute]
                public bool RetryOnTimeout
                {
                    get { return retryOnTimeout; }
                    set { retryOnTimeout = value; IsRetryOnTimeoutSpecified = true; }
                }

                /// <summary>
                /// True where the file gives RetryOnTimeout.
                /// </summary>
                [XmlIgnore]
                public bool IsRetryOnTimeoutSpecified { get; private set; }
            }
        }
    }
}
