// Stands in for Xceed's DataGrid for WPF: foreign-key lookups of columns and item properties.
using System.Collections;

namespace Xceed.Wpf.DataGrid
{
    /// <summary>
    /// Turns a key stored in an item into the value shown, and back.
    /// </summary>
    public abstract class ForeignKeyConverter
    {
        public virtual object GetKeyFromValue(object value, ForeignKeyConfiguration configuration)
        {
            return value;
        }

        public virtual object GetValueFromKey(object key, ForeignKeyConfiguration configuration)
        {
            return key;
        }
    }

    /// <summary>
    /// A column's lookup: the keyed items, the converter that shows a key, and the paths of key and
    /// shown text within the items.
    /// </summary>
    public class ForeignKeyConfiguration
    {
        public IEnumerable ItemsSource { get; set; }
        public ForeignKeyConverter ForeignKeyConverter { get; set; }
        public string ValuePath { get; set; }
        public string DisplayMemberPath { get; set; }
    }

    /// <summary>
    /// An item property's lookup, copied from its column's configuration.
    /// </summary>
    public class DataGridForeignKeyDescription
    {
        public IEnumerable ItemsSource { get; set; }
        public ForeignKeyConverter ForeignKeyConverter { get; set; }
        public string ValuePath { get; set; }
    }
}
