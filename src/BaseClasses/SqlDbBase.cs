using System;
using System.Data.Common;
using System.Data.SqlClient;

namespace Ambulance.BaseClasses
{
    /// <summary>
    /// База данных на SQL Server.
    /// </summary>
    public abstract class SqlDbBase : DbBase
    {
        public override DbConnection CreateConnection()
        {
            return new SqlConnection(ConnectionString);
        }

        /// <summary>
        /// True when the Data Source names this machine: ".", "(local)", "localhost", 127.0.0.1 or
        /// the machine name, with or without an instance name or port.
        /// </summary>
        public bool IsLocal()
        {
            var server = new SqlConnectionStringBuilder(ConnectionString).DataSource;
            var host = server.Split('\\', ',')[0].Trim();
            return host == "."
                || host == "127.0.0.1"
                || string.Equals(host, "(local)", StringComparison.OrdinalIgnoreCase)
                || string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase)
                || string.Equals(host, Environment.MachineName, StringComparison.OrdinalIgnoreCase);
        }
    }
}
