using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;

namespace Ambulance.BaseClasses
{
    /// <summary>
    /// Работа с базой данных через одно открытое подключение.
    /// </summary>
    public class DbWorker : IDisposable
    {
        public DbConnection Connection { get; private set; }

        public DbWorker(DbBase db)
        {
            Connection = db.CreateConnection();
            Connection.Open();
        }

        public DbCommand CreateCommand()
        {
            return Connection.CreateCommand();
        }

        public IEnumerable<IDataRecord> Select(string sql)
        {
            return Select(sql, new DbParameter[] { });
        }

        /// <summary>
        /// The query runs when the result is enumerated, and each row is the live reader, so a
        /// caller that keeps values copies them out before the next row.
        /// </summary>
        public IEnumerable<IDataRecord> Select(string sql, DbParameter[] parameters)
        {
            using (var command = CreateCommand())
            {
                command.CommandText = sql;
                command.Parameters.AddRange(parameters);
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        yield return reader;
                    }
                }
            }
        }

        public IEnumerable<T> Select<T>(string sql, Func<IDataRecord, T> map)
        {
            return Select(sql).Select(map);
        }

        /// <summary>
        /// Runs a batch of ';'-separated queries; the reader gives their result sets in order.
        /// </summary>
        public MultipleResultReader SelectMultiple(string sql)
        {
            var command = CreateCommand();
            command.CommandText = sql;
            return new MultipleResultReader(command);
        }

        public SqlTable<T> Set<T>()
        {
            return new SqlTable<T>(this);
        }

        public void Dispose()
        {
            Connection.Dispose();
        }
    }
}
