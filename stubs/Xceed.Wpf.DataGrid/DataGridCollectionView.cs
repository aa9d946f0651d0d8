// Stands in for Xceed's DataGrid for WPF: the collection view whose item properties filter its items.
using System;
using System.Collections;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Data;
using Xceed.Wpf.DataGrid.FilterCriteria;

namespace Xceed.Wpf.DataGrid
{
    /// <summary>
    /// One property of the items, by name (a dotted path is followed); its filter criterion hides the
    /// items whose value fails it.
    /// </summary>
    public abstract class DataGridItemPropertyBase
    {
        private FilterCriterion _filterCriterion;

        internal DataGridCollectionViewBase View { get; set; }

        public string Name { get; protected set; }
        public string Title { get; set; }
        public Type DataType { get; protected set; }
        public DataGridForeignKeyDescription ForeignKeyDescription { get; set; }

        public FilterCriterion FilterCriterion
        {
            get { return _filterCriterion; }
            set
            {
                _filterCriterion = value;
                if (View != null)
                    View.Refresh();
            }
        }

        internal object GetValue(object item)
        {
            foreach (string name in Name.Split('.'))
            {
                if (item == null)
                    return null;
                var property = item.GetType().GetProperty(name);
                if (property == null)
                    return null;
                item = property.GetValue(item, null);
            }
            return item;
        }
    }

    public class DataGridItemProperty : DataGridItemPropertyBase
    {
        public DataGridItemProperty(string name, Type dataType)
        {
            Name = name;
            DataType = dataType;
        }
    }

    /// <summary>
    /// The view's item properties; adding or removing one refilters the view.
    /// </summary>
    public class DataGridItemPropertyCollection : Collection<DataGridItemPropertyBase>
    {
        private readonly DataGridCollectionViewBase _view;

        internal DataGridItemPropertyCollection(DataGridCollectionViewBase view)
        {
            _view = view;
        }

        protected override void InsertItem(int index, DataGridItemPropertyBase item)
        {
            base.InsertItem(index, item);
            item.View = _view;
            if (item.FilterCriterion != null)
                _view.Refresh();
        }

        protected override void RemoveItem(int index)
        {
            var item = this[index];
            base.RemoveItem(index);
            item.View = null;
            if (item.FilterCriterion != null)
                _view.Refresh();
        }

        protected override void ClearItems()
        {
            bool filtered = this.Any(p => p.FilterCriterion != null);
            foreach (var item in this)
                item.View = null;
            base.ClearItems();
            if (filtered)
                _view.Refresh();
        }
    }

    /// <summary>
    /// A list view over the items that shows only those passing every item property's filter
    /// criterion.
    /// </summary>
    public abstract class DataGridCollectionViewBase : ListCollectionView
    {
        public DataGridItemPropertyCollection ItemProperties { get; private set; }
        public Type ItemType { get; private set; }

        protected DataGridCollectionViewBase(IEnumerable collection, Type itemType)
            : base(collection as IList ?? collection.Cast<object>().ToList())
        {
            ItemType = itemType;
            ItemProperties = new DataGridItemPropertyCollection(this);
            Filter = PassesItemProperties;
        }

        private bool PassesItemProperties(object item)
        {
            foreach (var property in ItemProperties)
            {
                if (property.FilterCriterion != null && !property.FilterCriterion.IsSatisfiedBy(property.GetValue(item)))
                    return false;
            }
            return true;
        }
    }

    public class DataGridCollectionView : DataGridCollectionViewBase
    {
        /// <summary>
        /// Item properties are added by the caller (the grid's filterable columns), so the two flags
        /// create nothing here.
        /// </summary>
        public DataGridCollectionView(IEnumerable collection, Type itemType, bool autoCreateItemProperties, bool autoCreateForeignKeyDescriptions)
            : base(collection, itemType)
        {
        }
    }
}
