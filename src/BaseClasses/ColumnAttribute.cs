using System;

namespace Dapper
{
    /// <summary>
    /// Столбец таблицы, в котором хранится свойство; ключ - столбец identity.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class ColumnAttribute : Attribute
    {
        public string Name { get; private set; }
        public bool IsKey { get; private set; }

        public ColumnAttribute(string name, bool isKey)
        {
            Name = name;
            IsKey = isKey;
        }
    }
}
