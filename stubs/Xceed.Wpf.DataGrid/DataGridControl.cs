// Stands in for Xceed's DataGrid for WPF: the grid control, shown through WPF's own DataGrid.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using Xceed.Wpf.DataGrid.Views;

namespace Xceed.Wpf.DataGrid
{
    /// <summary>
    /// Shows its items in its Columns. With no columns given, it makes one per public property of the
    /// item type.
    /// </summary>
    public class DataGridControl : System.Windows.Controls.DataGrid, INotifyPropertyChanged
    {
        private bool _columnsAutoCreated;

        public event PropertyChangedEventHandler PropertyChanged;

        public new ColumnCollection Columns { get; }

        /// <summary>
        /// View is only stored and the grid always shows as a table, unlike Xceed, where the view
        /// sets how the grid is laid out.
        /// </summary>
        public TableflowView View { get; set; }

        public bool ReadOnly
        {
            get { return IsReadOnly; }
            set { IsReadOnly = value; }
        }

        public DataGridControl()
        {
            AutoGenerateColumns = false;
            CanUserAddRows = false;
            CanUserDeleteRows = false;
            Columns = new ColumnCollection();
            Columns.CollectionChanged += ColumnsChanged;
        }

        private void ColumnsChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            _columnsAutoCreated = false;
            foreach (var column in base.Columns.ToList())
                base.Columns.Remove(column);
            foreach (var column in Columns)
            {
                column.DataGridControl = this;
                base.Columns.Add(column.GridColumn);
            }
            MarkReadOnlyColumns(GetItemType(ItemsSource));
        }

        /// <summary>
        /// A column whose field has no public setter can't be edited.
        /// </summary>
        private void MarkReadOnlyColumns(Type itemType)
        {
            if (itemType == null)
                return;
            foreach (var column in Columns)
            {
                var type = itemType;
                PropertyInfo property = null;
                foreach (string name in (column.FieldName ?? "").Split('.'))
                {
                    property = type.GetProperty(name);
                    if (property == null)
                        break;
                    type = property.PropertyType;
                }
                column.GridColumn.IsReadOnly = property == null || property.GetSetMethod() == null;
            }
        }

        protected override void OnItemsSourceChanged(IEnumerable oldValue, IEnumerable newValue)
        {
            if (Columns.Count == 0 || _columnsAutoCreated)
                CreateColumns(newValue);
            MarkReadOnlyColumns(GetItemType(newValue));
            base.OnItemsSourceChanged(oldValue, newValue);
        }

        private void CreateColumns(IEnumerable items)
        {
            var itemType = GetItemType(items);
            var columns = itemType == null ? new List<Column>() : itemType.GetProperties()
                .Where(p => p.CanRead && p.GetIndexParameters().Length == 0)
                .Select(p => new Column() { FieldName = p.Name, Title = p.Name })
                .ToList();
            Columns.CollectionChanged -= ColumnsChanged;
            Columns.Clear();
            foreach (var column in columns)
                Columns.Add(column);
            Columns.CollectionChanged += ColumnsChanged;
            ColumnsChanged(Columns, null);
            _columnsAutoCreated = true;
        }

        private static Type GetItemType(IEnumerable items)
        {
            var view = items as DataGridCollectionViewBase;
            if (view != null)
                return view.ItemType;
            var collectionView = items as ICollectionView;
            if (collectionView != null)
                items = collectionView.SourceCollection;
            if (items == null)
                return null;
            var enumerable = items.GetType().GetInterfaces().Concat(new[] { items.GetType() })
                .FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IEnumerable<>));
            if (enumerable != null && enumerable.GetGenericArguments()[0] != typeof(object))
                return enumerable.GetGenericArguments()[0];
            var first = items.Cast<object>().FirstOrDefault();
            return first == null ? null : first.GetType();
        }

        protected void OnNotifyPropertyChanged(PropertyChangedEventArgs e)
        {
            var handler = PropertyChanged;
            if (handler != null)
                handler(this, e);
        }
    }
}
