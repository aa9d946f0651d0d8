/*
 * Extends SqlQuery with insert, update and delete commands for T's table. Each command is built
 * from SqlMapper's columns and key. Parameters are named after properties, while the SQL uses the
 * mapped column names. Parameters fills one value for every column, key included, so every @name
 * in the SQL finds a value.
 */
using System.Collections.Generic;
using System.Linq;
using Dapper;

namespace Ambulance.BaseClasses
{
    /// <summary>
    /// Таблица сущности: все её строки, добавление, изменение и удаление по ключу.
    /// </summary>
    public class SqlTable<T> : SqlQuery<T>
    {
        public SqlTable(DbWorker worker)
            : base(worker)
        {
        }

        public string InsertSql
        {
            get
            {
                // The key column is left out of the insert and the database supplies it. E.g. with
                // non-key properties A and B, this gives "insert into T (colA, colB) values (@A,
                // @B); select cast(scope_identity() as int)".
                var columns = SqlMapper.GetColumns(typeof(T)).Where(p => p.Name != SqlMapper.GetKey(typeof(T)).Name).ToList();
                return "insert into " + SqlMapper.GetTableName(typeof(T))
                    + " (" + string.Join(", ", columns.Select(SqlMapper.GetColumnName)) + ")"
                    + " values (" + string.Join(", ", columns.Select(p => "@" + p.Name)) + ");"
                    + " select cast(scope_identity() as int)";
            }
        }

        public string UpdateSql
        {
            get
            {
                var key = SqlMapper.GetKey(typeof(T));
                // Every non-key column is overwritten with the item's current value, null values
                // included.
                var columns = SqlMapper.GetColumns(typeof(T)).Where(p => p.Name != key.Name);
                return "update " + SqlMapper.GetTableName(typeof(T))
                    + " set " + string.Join(", ", columns.Select(p => SqlMapper.GetColumnName(p) + "=@" + p.Name))
                    + " where " + SqlMapper.GetColumnName(key) + "=@" + key.Name;
            }
        }

        /// <summary>
        /// Adds the row and returns its new key.
        /// </summary>
        public int Insert(T item)
        {
            // The new key comes from the trailing select in InsertSql; it is returned, but the key
            // property of item is left unchanged.
            return Worker.Connection.ExecuteScalar<int>(InsertSql, Parameters(item));
        }

        public void Update(T item)
        {
            // If no row has the item's key, zero rows change, and the count Execute returns is
            // discarded.
            Worker.Connection.Execute(UpdateSql, Parameters(item));
        }

        /// <summary>
        /// Each item is deleted by its own statement, so items removed before a failure stay
        /// removed.
        /// </summary>
        public void Delete(IEnumerable<T> items)
        {
            foreach (var item in items)
            {
                Remove(item);
            }
        }

        public void Remove(T item)
        {
            var key = SqlMapper.GetKey(typeof(T));
            var parameters = new DynamicParameters();
            // Only the key value is sent, under the key property's name, to match @name in the
            // statement.
            parameters.Add(key.Name, key.GetValue(item));
            Worker.Connection.Execute("delete from " + SqlMapper.GetTableName(typeof(T)) + " where " + SqlMapper.GetColumnName(key) + "=@" + key.Name, parameters);
        }

        private static DynamicParameters Parameters(T item)
        {
            var parameters = new DynamicParameters();
            foreach (var property in SqlMapper.GetColumns(typeof(T)))
            {
                parameters.Add(property.Name, property.GetValue(item));
            }
            return parameters;
        }
    }
}
