// SQL Server stand-in (stubs/SqlServer): a small TDS server with in-memory tables, for running
// the library here, where no SQL Server can be had. Start: mono SqlServer.exe PORT

#region Using Directives

using System;
using System.Threading;

#endregion

namespace Calvirio.Stubs.SqlServer
{
    /// <summary>
    /// Starts the stand-in on 127.0.0.1 at the port given, and serves until it is stopped.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// The server's name in its login acknowledgement and its errors.
        /// </summary>
        public const string NAME = "SqlServer";

        public static void Main(string[] args)
        {
            TdsServer server = new TdsServer(int.Parse(args[0]));
            server.Start();
            Console.WriteLine("SQL Server stand-in listening on 127.0.0.1:{0}", server.Port);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
