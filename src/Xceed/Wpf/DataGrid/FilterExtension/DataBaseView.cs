/*
 * Adds per-column filtering to an Xceed DataGridControl. Each FilterableColumn holds two
 * FilterInfo conditions and a ColumnTitle whose command opens FilterManagerWindow on the column.
 * On confirmation, the conditions that have values become the FilterCriterion of the column's item
 * property, joined by AND when both are set, and the column joins the grid's AppliedFilters, whose
 * count drives vis. ExDataGridControl builds the item properties when a DataGridCollectionViewBase
 * becomes ItemsSource. SetFilter and the template selector read ItemProperty, which is assigned
 * only there.
 */
using Ambulance.BaseClasses;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using Xceed.Wpf.DataGrid.FilterCriteria;

namespace Xceed.Wpf.DataGrid.FilterExtension
{
	/// <summary>
	/// Serves as the column's Title object, so that the title template can bind to SetFilterCommand
	/// and reach the column.
	/// </summary>
	class ColumnTitle
	{
		public FilterableColumn Column { get; set; }
		public ICommand SetFilterCommand
		{
			get { return new DelegateCommand(SetFilter); }
		}

		private void SetFilter(object parameter)
		{
			var wnd = new Ambulance.FilterManagerWindow() { DataContext = Column };
			if (wnd.ShowDialog() == true)
			{
				// The confirmed values are saved as oldValue, so a later cancel restores the last
				// applied values. For example, after applying 5, typing 7 and cancelling, Value
				// goes back to 5.
				Column.FilterInfo1.oldValue = Column.FilterInfo1.Value;
				Column.FilterInfo2.oldValue = Column.FilterInfo2.Value;
				// With condition 1 "greater than 3" and condition 2 "less than 10", the result is
				// an AndFilterCriterion. With only condition 2 set, its criterion is used alone.
				// With neither set, the filter is cleared.
				if (Column.FilterInfo1.Value != null)
				{
					if (Column.FilterInfo2.Value != null)
						Column.ItemProperty.FilterCriterion = new AndFilterCriterion(Column.FilterInfo1.GetFilterObject(), Column.FilterInfo2.GetFilterObject());
					else
						Column.ItemProperty.FilterCriterion = Column.FilterInfo1.GetFilterObject();
				}
				else if (Column.FilterInfo2.Value != null)
					Column.ItemProperty.FilterCriterion = Column.FilterInfo2.GetFilterObject();
				else
					Column.ItemProperty.FilterCriterion = null;
				
				// Removing the column first keeps it from appearing twice when a filter is edited
				// again.
				Column.ExDataGridControl.AppliedFilters.Remove(Column);
				if (Column.FilterInfo1.Value != null || Column.FilterInfo2.Value != null)
					Column.ExDataGridControl.AppliedFilters.Add(Column);
				// vis is computed, so it has to be raised after AppliedFilters changes for bound
				// elements to update.
				Column.ExDataGridControl.RaiseVisChanged();
			}
			else
			{
				Column.FilterInfo1.Value = Column.FilterInfo1.oldValue;
				Column.FilterInfo2.Value = Column.FilterInfo2.oldValue;
			}
		}
	}

	/// <summary>
	/// One filter condition: a criterion type and a value. The typed properties are views of Value
	/// that the template selector uses as binding paths.
	/// </summary>
	class FilterInfo
	{
		public FilterableColumn Column { get; set; }
		public object oldValue { get; set; }
		public Type FilterType { get; set; }
		public object Value { get; set; }


		public int? IntegerValue
		{
			get { return (int?)Value; }
			set { Value = value; }
		}

		public string StringValue
		{
			get { return (string)Value; }
			set { Value = value; }
		}

		public string DateTimeValue
		{
			// A null Value formats as an empty string, so an unset date shows as an empty box.
			get { return string.Format("{0:dd.MM.yyyy HH:mm}", Value); }
			set
			{
				if (value == null)
				{
					Value = null;
					return;
				}
				DateTime res;
				// Text that fails to parse under the current culture, or a time later than now,
				// throws before Value is assigned, so Value keeps its previous content.
				if (!DateTime.TryParse(value, out res))
					throw new ArgumentException("Неверный формат даты");
				if (res > DateTime.Now)
					throw new Exception("Введенная дата больше текущей даты");
				Value = res;
			}
		}

		public RelationalFilterCriterion GetFilterObject()
		{
			// FilterType must be a RelationalFilterCriterion type with a public parameterless
			// constructor. Each call returns a new criterion that carries the current Value.
			var res = (RelationalFilterCriterion)Activator.CreateInstance(FilterType);
			res.Value = Value;
			return res;
		}
	}

	static class FilterDescriptions
	{
		/// <summary>
		/// Display phrases for the supported criterion types. FilterText indexes this map by
		/// FilterType, so a type missing here throws KeyNotFoundException.
		/// </summary>
		public static Dictionary<Type, string> FilterMap;

		static FilterDescriptions()
		{
			FilterMap = new Dictionary<Type, string>();
			FilterMap.Add(typeof(EqualToFilterCriterion), "равно");
			FilterMap.Add(typeof(GreaterThanFilterCriterion), "больше");
			FilterMap.Add(typeof(GreaterThanOrEqualToFilterCriterion), "больше или равно");
			FilterMap.Add(typeof(LessThanFilterCriterion), "меньше");
			FilterMap.Add(typeof(LessThanOrEqualToFilterCriterion), "меньше или равно");
			FilterMap.Add(typeof(ContainsFilterCriterion), "содержит");
			FilterMap.Add(typeof(StartsWithFilterCriterion), "начинается с");
			FilterMap.Add(typeof(EndsWithFilterCriterion), "заканчивается на");
		}
	}

	class FilterableColumn : Column
	{
		public Type DataType { get; set; }
		public DataGridItemPropertyBase ItemProperty { get; set; }
		public FilterInfo FilterInfo1 { get; set; }
		public FilterInfo FilterInfo2 { get; set; }
		public ExDataGridControl ExDataGridControl { get { return (ExDataGridControl)DataGridControl; } }
		public bool HasFilter { get { return FilterInfo1.Value != null; } }
		public string HeaderText { get; set; }
		public string FilterText
		{
			get 
			{
				// For example, header Age with condition 1 "greater than 30" and no condition 2
				// gives 'Age' больше '30'.
				string res = "'" + HeaderText + "'";
				if (FilterInfo1.Value != null)
					res += " " + FilterDescriptions.FilterMap[FilterInfo1.FilterType] + " '" + FilterInfo1.Value.ToString() + "'";
				if (FilterInfo2.Value != null)
					res += " " + FilterDescriptions.FilterMap[FilterInfo2.FilterType] + " '" + FilterInfo2.Value.ToString() + "'";
				return res;
			}
		}
		public FilterableColumn()
		{
			Title = new ColumnTitle() { Column = this };
			// Both conditions start as equality with no value, so a new column has no filter.
			FilterInfo1 = new FilterInfo() { Column = this, FilterType = typeof(EqualToFilterCriterion) };
			FilterInfo2 = new FilterInfo() { Column = this, FilterType = typeof(EqualToFilterCriterion) };
			// TryFindResource returns null when the resource is absent, so the default title
			// template is optional.
			var titleTemplate = System.Windows.Application.Current.TryFindResource("DefTitleTemplate");
			if (titleTemplate != null)
				this.TitleTemplate = (System.Windows.DataTemplate)titleTemplate;
		}

	}

	class ExDataGridControl : DataGridControl
	{
		public Type ItemType { get; private set; }

		public ObservableCollection<FilterableColumn> AppliedFilters { get; set; }
		public System.Windows.Visibility vis
		{
			get
			{
				// Collapsed when no column is filtered and Visible otherwise. Bindings learn of
				// changes only through RaiseVisChanged.
				if (AppliedFilters.Count == 0)
					return System.Windows.Visibility.Collapsed;
				else
					return System.Windows.Visibility.Visible;
			}
		}
		public ExDataGridControl()
		{
			AppliedFilters = new ObservableCollection<FilterableColumn>();
		}
		public System.Windows.Input.ICommand RemoveFilterCommand
		{
			get { return new DelegateCommand(RemoveFilter); }
		}
		private void RemoveFilter(object parameter)
		{
			var column = (FilterableColumn)parameter;
			// oldValue is cleared as well, so a later cancelled dialog cannot restore the removed
			// values.
			column.FilterInfo1.Value = column.FilterInfo1.oldValue = null;
			column.FilterInfo2.Value = column.FilterInfo2.oldValue = null;
			column.ItemProperty.FilterCriterion = null;
			AppliedFilters.Remove(column);
			RaiseVisChanged();
		}
		public void RaiseVisChanged()
		{
			OnNotifyPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs("vis"));
		}
		public System.Windows.Input.ICommand DeleteFiltersCommand
		{
			get { return new DelegateCommand(DeleteFilters); }
		}
		private void DeleteFilters(object parameter)
		{
			// Only FilterableColumn instances are reset, and AppliedFilters is emptied afterwards
			// in one step.
			foreach (var column in Columns.OfType<FilterableColumn>())
			{
				column.FilterInfo1.Value = column.FilterInfo1.oldValue = null;
				column.FilterInfo2.Value = column.FilterInfo2.oldValue = null;
				column.ItemProperty.FilterCriterion = null;
			}
			AppliedFilters.Clear();
			RaiseVisChanged();
		}

		protected override void OnItemsSourceChanged(System.Collections.IEnumerable oldValue, System.Collections.IEnumerable newValue)
		{
			base.OnItemsSourceChanged(oldValue, newValue);
			var dataGridCollectionView = newValue as DataGridCollectionViewBase;
			if (dataGridCollectionView != null)
			{
				// All item properties are discarded and rebuilt, so only FilterableColumns whose
				// FieldName resolves get one.
				dataGridCollectionView.ItemProperties.Clear();
				foreach (var column in this.Columns.OfType<FilterableColumn>())
				{
					var type = dataGridCollectionView.ItemType;
					bool pathResolved = true;
					// FieldName is walked as a dotted path of public properties. For example,
					// "Doctor.FullName" on an item type with a Doctor property ends at the type of
					// FullName. A missing segment skips the column and leaves its ItemProperty
					// unchanged.
					foreach (string pName in column.FieldName.Split('.'))
					{
						var prop = type.GetProperty(pName);
						if (prop == null)
						{
							pathResolved = false;
							break;
						}
						type = prop.PropertyType;
					}
					if (pathResolved)
					{
						var dataGridItemProperty = new DataGridItemProperty(column.FieldName, type);
						// The foreign key settings are copied so that the view maps key values
						// through the same source, converter and value path as the column.
						if (column.ForeignKeyConfiguration != null)
						{
							var foreignKeyDescription = new DataGridForeignKeyDescription();
							foreignKeyDescription.ItemsSource = column.ForeignKeyConfiguration.ItemsSource;
							foreignKeyDescription.ForeignKeyConverter = column.ForeignKeyConfiguration.ForeignKeyConverter;
							foreignKeyDescription.ValuePath = column.ForeignKeyConfiguration.ValuePath;
							dataGridItemProperty.ForeignKeyDescription = foreignKeyDescription;
						}
						dataGridItemProperty.Title = column.HeaderText;
						dataGridCollectionView.ItemProperties.Add(dataGridItemProperty);
						// Storing the item property on the column lets SetFilter set its criterion
						// and lets the template selector read its data type.
						column.ItemProperty = dataGridItemProperty;
					}
				}
			}
		}
	}


	/// <summary>
	/// Builds a filter condition's value editor in code. Foreign key columns get a ComboBox whose
	/// SelectedValue is bound to Value. Other columns get a TextBox whose binding path follows the
	/// item property's data type.
	/// </summary>
	class FilterValueTemplateSelector : System.Windows.Controls.DataTemplateSelector
	{
		public override System.Windows.DataTemplate SelectTemplate(object item, System.Windows.DependencyObject container)
		{
			if (item == null) return null;

			FilterInfo filterInfo = (FilterInfo)item;
			var factory = new System.Windows.FrameworkElementFactory();

			var foreignKeyConfiguration = filterInfo.Column.ForeignKeyConfiguration;
			if (foreignKeyConfiguration != null)
			{
				factory.Type = typeof(System.Windows.Controls.ComboBox);
				factory.SetValue(System.Windows.Controls.ComboBox.SelectedValuePathProperty, foreignKeyConfiguration.ValuePath);
				factory.SetValue(System.Windows.Controls.ComboBox.DisplayMemberPathProperty, foreignKeyConfiguration.DisplayMemberPath);
				factory.SetValue(System.Windows.Controls.ComboBox.ItemsSourceProperty, foreignKeyConfiguration.ItemsSource);
				factory.SetValue(System.Windows.Controls.ComboBox.HeightProperty, 23D);
				factory.SetBinding(System.Windows.Controls.ComboBox.SelectedValueProperty, new System.Windows.Data.Binding("Value"));
				factory.SetValue(System.Windows.Controls.ComboBox.WidthProperty, 200D);
			}
			else
			{
				factory.Type = typeof(System.Windows.Controls.TextBox);
				factory.SetValue(System.Windows.Controls.TextBox.HeightProperty, 23D);
				factory.SetValue(System.Windows.Controls.TextBox.WidthProperty, 200D);
				string valuePath = "Value";
				// An int column binds to IntegerValue, so typing 42 stores a boxed int in Value.
				// DateTime and DateTime? columns go through DateTimeValue's parsing. Any other
				// type binds to Value directly.
				if (filterInfo.Column.ItemProperty.DataType == typeof(int))
					valuePath = "IntegerValue";
				else if (filterInfo.Column.ItemProperty.DataType == typeof(string))
					valuePath = "StringValue";
				else if (filterInfo.Column.ItemProperty.DataType == typeof(DateTime) || filterInfo.Column.ItemProperty.DataType == typeof(DateTime?))
					valuePath = "DateTimeValue";
				var binding = new System.Windows.Data.Binding(valuePath);
				// A null value shows as an empty box, and emptying the box writes null back, which
				// clears that condition.
				binding.TargetNullValue = "";
				factory.SetBinding(System.Windows.Controls.TextBox.TextProperty, binding);
			}
			// A new template is built on every call, so each condition gets an editor matched to
			// its own column.
			var result = new System.Windows.DataTemplate(typeof(FilterInfo));
			result.VisualTree = factory;
			return result;
		}
	}
}
