using System;

namespace Dapper
{
    /// <summary>
    /// Связанная сущность: свойство внешнего ключа этой сущности и свойство первичного ключа
    /// связанной.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class NavigationAttribute : Attribute
    {
        public string ForeignKey { get; private set; }
        public string PrimaryKey { get; private set; }

        public NavigationAttribute(string foreignKey, string primaryKey)
        {
            ForeignKey = foreignKey;
            PrimaryKey = primaryKey;
        }
    }
}
