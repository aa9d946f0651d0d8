/*
 * Builds one select over T's table as SQL text and runs it through Dapper each time the query is
 * enumerated. Include and Where only record navigation properties, conditions and parameters, and
 * return the same object so calls chain. Sql assembles them into one statement. GetEnumerator runs
 * that statement, splits each row among T and the included types, and sets each included object on
 * its navigation property.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using Dapper;

namespace Ambulance.BaseClasses
{
    /// <summary>
    /// Запрос к таблице сущности; выполняется при перечислении. Include присоединяет таблицу
    /// связанной сущности и заполняет её свойство, Where добавляет условие на языке SQL (таблицы
    /// называются своими именами, например Cases.MOCode).
    /// </summary>
    public class SqlQuery<T> : IEnumerable<T>
    {
        /// <summary>
        /// Protected so that SqlTable runs its insert, update and delete commands on the same
        /// connection.
        /// </summary>
        protected readonly DbWorker Worker;
        /// <summary>
        /// Kept in the order Include was called; that order fixes the selected columns, the joins,
        /// splitOn and each object's index in the mapping callback, so all four stay aligned.
        /// </summary>
        private readonly List<PropertyInfo> _includes = new List<PropertyInfo>();
        private readonly List<string> _conditions = new List<string>();
        /// <summary>
        /// Stays null until a Where call brings parameters; after that, every such call adds into
        /// this one set, which goes with the query.
        /// </summary>
        private DynamicParameters _parameters;

        public SqlQuery(DbWorker worker)
        {
            Worker = worker;
        }

        public SqlQuery<T> Include<TNav>()
        {
            // Single throws unless exactly one property of T has type TNav and carries a
            // Navigation attribute.
            _includes.Add(typeof(T).GetProperties().Single(p => p.PropertyType == typeof(TNav) && p.GetCustomAttribute<NavigationAttribute>() != null));
            return this;
        }

        public SqlQuery<T> Where(string sql, object param = null)
        {
            // The text goes into the query as it is; Sql wraps each condition in parentheses
            // before joining them with "and", so an "or" inside one condition stays local to it.
            _conditions.Add(sql);
            if (param != null)
            {
                if (_parameters == null)
                {
                    _parameters = new DynamicParameters();
                }
                _parameters.AddDynamicParams(param);
            }
            return this;
        }

        public string Sql
        {
            get
            {
                var table = SqlMapper.GetTableName(typeof(T));
                var sql = new StringBuilder("select " + table + ".*");
                foreach (var include in _includes)
                {
                    sql.Append(", " + SqlMapper.GetTableName(include.PropertyType) + ".*");
                }
                sql.Append(" from " + table);
                foreach (var include in _includes)
                {
                    var navigation = include.GetCustomAttribute<NavigationAttribute>();
                    var navigationTable = SqlMapper.GetTableName(include.PropertyType);
                    // This is an inner join, so rows of T with no matching row in the navigation
                    // table drop out of the result. Both keys are property names mapped to column
                    // names, e.g. "join X on X.Code=Cases.MOCode".
                    sql.Append(" join " + navigationTable + " on " + navigationTable + "." + ColumnName(include.PropertyType, navigation.PrimaryKey)
                        + "=" + table + "." + ColumnName(typeof(T), navigation.ForeignKey));
                }
                if (_conditions.Count > 0)
                {
                    sql.Append(" where " + string.Join(" and ", _conditions.Select(c => "(" + c + ")")));
                }
                return sql.ToString();
            }
        }

        public IEnumerator<T> GetEnumerator()
        {
            SqlMapper.MapColumns(typeof(T));
            if (_includes.Count == 0)
            {
                // The statement runs anew on every enumeration; Dapper's default buffered Query
                // reads all rows before the enumerator is returned.
                return Worker.Connection.Query<T>(Sql, _parameters).GetEnumerator();
            }
            var types = new List<System.Type> { typeof(T) };
            foreach (var include in _includes)
            {
                SqlMapper.MapColumns(include.PropertyType);
                types.Add(include.PropertyType);
            }
            // Each joined table's columns start at its key column.
            var splitOn = string.Join(",", _includes.Select(p => ColumnName(p.PropertyType, p.GetCustomAttribute<NavigationAttribute>().PrimaryKey)));
            // Dapper cuts each row at the splitOn columns, so T's columns must come first and each
            // include's columns follow in list order, which is the order of the select in Sql.
            return Worker.Connection.Query<T>(Sql, types.ToArray(), objects =>
            {
                var item = (T)objects[0];
                for (int i = 0; i < _includes.Count; i++)
                {
                    // objects[0] is the T; objects[i + 1] belongs to _includes[i], because types
                    // was filled in the same order.
                    _includes[i].SetValue(item, objects[i + 1]);
                }
                return item;
            }, _parameters, splitOn: splitOn).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        private static string ColumnName(System.Type type, string property)
        {
            return SqlMapper.GetColumnName(type.GetProperty(property));
        }
    }
}
