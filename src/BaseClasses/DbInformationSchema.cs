using System;
using System.Collections.Generic;
using System.Linq;

namespace Ambulance.BaseClasses
{
    /// <summary>
    /// Столбцы таблиц базы данных (INFORMATION_SCHEMA.COLUMNS), читаются при первом обращении.
    /// </summary>
    public class DbInformationSchema
    {
        private readonly AmbDb _db;
        private Dictionary<string, HashSet<string>> _columns;

        public DbInformationSchema(AmbDb db)
        {
            _db = db;
        }

        /// <summary>
        /// The column names of the table, compared without case; empty when there is no such table.
        /// </summary>
        public ISet<string> GetColumns(string table)
        {
            if (_columns == null)
            {
                using (var w = new DbWorker(_db))
                {
                    _columns = w.Select("select TABLE_NAME, COLUMN_NAME from INFORMATION_SCHEMA.COLUMNS")
                        .GroupBy(r => r.GetString(0), r => r.GetString(1), StringComparer.OrdinalIgnoreCase)
                        .ToDictionary(g => g.Key, g => new HashSet<string>(g, StringComparer.OrdinalIgnoreCase), StringComparer.OrdinalIgnoreCase);
                }
            }
            HashSet<string> columns;
            return _columns.TryGetValue(table, out columns) ? columns : new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }
    }
}
