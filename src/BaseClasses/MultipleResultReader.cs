using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using Dapper;

namespace Ambulance.BaseClasses
{
    /// <summary>
    /// Result sets of a batch of queries, read in order: Read takes the first set, each
    /// ReadNext the next one.
    /// </summary>
    public class MultipleResultReader : IDisposable
    {
        private readonly DbCommand _command;
        private readonly DbDataReader _reader;

        public MultipleResultReader(DbCommand command)
        {
            _command = command;
            _reader = command.ExecuteReader();
        }

        public IEnumerable<T> Read<T>(Func<IDataRecord, T> map)
        {
            var items = new List<T>();
            while (_reader.Read())
            {
                items.Add(map(_reader));
            }
            return items;
        }

        public IEnumerable<IDataRecord> ReadNext()
        {
            _reader.NextResult();
            return _reader.Cast<IDataRecord>().ToList();
        }

        public IEnumerable<T> ReadNext<T>(Func<IDataRecord, T> map)
        {
            _reader.NextResult();
            return Read(map);
        }

        /// <summary>
        /// Maps the next result set's columns to the properties of T by name.
        /// </summary>
        public IEnumerable<T> DapperReadNext<T>()
        {
            _reader.NextResult();
            SqlMapper.MapColumns(typeof(T));
            var parse = _reader.GetRowParser<T>();
            return Read(r => parse(_reader));
        }

        public void Dispose()
        {
            _reader.Dispose();
            _command.Dispose();
        }
    }
}
