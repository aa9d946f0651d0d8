using System;
using System.Data.Common;

namespace Ambulance.BaseClasses
{
    /// <summary>
    /// База данных программы: строка подключения и проверка связи.
    /// </summary>
    public abstract class DbBase
    {
        public string ConnectionString { get; set; }

        public abstract DbConnection CreateConnection();

        /// <summary>
        /// Returns null when a connection opens, otherwise the error text to show.
        /// </summary>
        public string TestConnection()
        {
            try
            {
                using (var connection = CreateConnection())
                {
                    connection.Open();
                }
                return null;
            }
            catch (Exception e)
            {
                return e.Message;
            }
        }
    }
}
