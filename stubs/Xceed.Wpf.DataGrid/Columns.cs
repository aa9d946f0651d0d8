// Stands in for Xceed's DataGrid for WPF: the grid's columns, each shown as a WPF DataGrid text column.
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace Xceed.Wpf.DataGrid
{
    /// <summary>
    /// A column showing the item property named by FieldName under Title.
    /// </summary>
    public abstract class ColumnBase
    {
        private object _title;
        private DataTemplate _titleTemplate;
        private string _fieldName;

        internal DataGridTextColumn GridColumn { get; private set; }

        protected ColumnBase()
        {
            // Every column is a WPF text column whatever its kind, so cells show and edit plain
            // text, unlike Xceed, whose columns show their content through cell templates.
            GridColumn = new DataGridTextColumn();
        }

        public DataGridControl DataGridControl { get; internal set; }

        public object Title
        {
            get { return _title; }
            set
            {
                _title = value;
                GridColumn.Header = value;
            }
        }

        public DataTemplate TitleTemplate
        {
            get { return _titleTemplate; }
            set
            {
                _titleTemplate = value;
                GridColumn.HeaderTemplate = value;
            }
        }

        public string FieldName
        {
            get { return _fieldName; }
            set
            {
                _fieldName = value;
                UpdateBinding();
            }
        }

        internal virtual void UpdateBinding()
        {
            GridColumn.Binding = _fieldName == null ? null : new Binding(_fieldName);
        }
    }

    /// <summary>
    /// A column that, given a foreign-key configuration, shows the looked-up value instead of the key.
    /// </summary>
    public class Column : ColumnBase
    {
        private ForeignKeyConfiguration _foreignKeyConfiguration;

        public ForeignKeyConfiguration ForeignKeyConfiguration
        {
            get { return _foreignKeyConfiguration; }
            set
            {
                _foreignKeyConfiguration = value;
                UpdateBinding();
            }
        }

        internal override void UpdateBinding()
        {
            base.UpdateBinding();
            var binding = (Binding)GridColumn.Binding;
            if (binding != null && _foreignKeyConfiguration != null)
            {
                // A foreign-key column is bound one way, so it can't be edited in this stub,
                // unlike Xceed, which edits such a column with a list of the keyed items.
                binding.Mode = BindingMode.OneWay;
                binding.Converter = new ForeignKeyValueConverter(_foreignKeyConfiguration);
            }
        }

        private class ForeignKeyValueConverter : IValueConverter
        {
            private readonly ForeignKeyConfiguration _configuration;

            public ForeignKeyValueConverter(ForeignKeyConfiguration configuration)
            {
                _configuration = configuration;
            }

            public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            {
                if (_configuration.ForeignKeyConverter != null)
                    return _configuration.ForeignKeyConverter.GetValueFromKey(value, _configuration);
                // Without a converter, a key is looked up only when ItemsSource is a dictionary,
                // and ValuePath and DisplayMemberPath go unused.
                var items = _configuration.ItemsSource as System.Collections.IDictionary;
                return value != null && items != null && items.Contains(value) ? items[value] : value;
            }

            public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            {
                return _configuration.ForeignKeyConverter != null ? _configuration.ForeignKeyConverter.GetKeyFromValue(value, _configuration) : value;
            }
        }
    }

    /// <summary>
    /// The columns of a grid; the grid shows them in this order.
    /// </summary>
    public class ColumnCollection : ObservableCollection<ColumnBase>
    {
    }
}
