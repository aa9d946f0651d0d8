using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Ambulance.BaseClasses;

namespace Dapper
{
    /// <summary>
    /// The program's part of Dapper's SqlMapper: the table and columns of each entity for the
    /// typed tables of DbWorker and AmbWorker. The package's SqlMapper (Query, Execute and the
    /// other extension methods) is used beside it.
    /// </summary>
    public static class SqlMapper
    {
        private static readonly ConcurrentDictionary<Type, ISet<string>> _dbColumns = new ConcurrentDictionary<Type, ISet<string>>();
        private static readonly ConcurrentDictionary<Type, bool> _mappedTypes = new ConcurrentDictionary<Type, bool>();

        // The package's SqlMapper.SetTypeMap; this class hides the package's class name.
        private static readonly MethodInfo _setTypeMap = typeof(CustomPropertyTypeMap).Assembly.GetType("Dapper.SqlMapper").GetMethod("SetTypeMap");

        /// <summary>
        /// Records which properties of the entity are columns of its table in the database, so
        /// that inserts and updates write only those.
        /// </summary>
        public static void RegisterDbType(Type type, DbInformationSchema schema)
        {
            _dbColumns[type] = schema.GetColumns(GetTableName(type));
            MapColumns(type);
        }

        internal static string GetTableName(Type type)
        {
            var table = type.GetCustomAttribute<TableAttribute>();
            return table != null ? table.Name : type.Name;
        }

        internal static string GetColumnName(PropertyInfo property)
        {
            var column = property.GetCustomAttribute<ColumnAttribute>();
            return column != null ? column.Name : property.Name;
        }

        internal static PropertyInfo GetKey(Type type)
        {
            return type.GetProperties().Single(p =>
            {
                var column = p.GetCustomAttribute<ColumnAttribute>();
                return column != null && column.IsKey;
            });
        }

        /// <summary>
        /// The properties that Insert and Update write, the key included: writable properties of
        /// simple types; for a registered entity only those that are columns of its table.
        /// </summary>
        internal static IList<PropertyInfo> GetColumns(Type type)
        {
            ISet<string> dbColumns;
            _dbColumns.TryGetValue(type, out dbColumns);
            return type.GetProperties()
                .Where(p => p.CanWrite && p.GetIndexParameters().Length == 0 && IsSimpleType(p.PropertyType))
                .Where(p => dbColumns == null || dbColumns.Contains(GetColumnName(p)))
                .ToList();
        }

        /// <summary>
        /// Lets Dapper fill the properties whose column has another name, such as Report.Count
        /// from csCount.
        /// </summary>
        internal static void MapColumns(Type type)
        {
            if (_mappedTypes.TryAdd(type, true))
            {
                var map = new CustomPropertyTypeMap(type, (t, column) => t.GetProperties()
                    .FirstOrDefault(p => p.CanWrite && string.Equals(GetColumnName(p), column, StringComparison.OrdinalIgnoreCase)));
                _setTypeMap.Invoke(null, new object[] { type, map });
            }
        }

        private static bool IsSimpleType(Type type)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;
            return type.IsPrimitive || type == typeof(string) || type == typeof(DateTime) || type == typeof(decimal);
        }
    }
}
