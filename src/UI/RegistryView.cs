/*
 * Shows a list of cases as a filterable Xceed grid whose filters the user builds in a dialog.
 * Filter definitions are created lazily from the grid's own item properties, and Apply turns the
 * chosen criteria into per-column filter criteria.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xceed.Wpf.DataGrid;
using Xceed.Wpf.DataGrid.FilterCriteria;
using Ambulance.BaseClasses;
using System.Windows.Input;
using System.Windows;

namespace Ambulance.UI
{
	/// <summary>
	/// Отображает список вызовов.
	/// </summary>
	class RegistryView : RegistryViewBase
	{
		public ICommand OpenSearchWindowCommand
		{
			get
			{
				return new ParameterlessCommand(OpenSearchWindow);
			}
		}

		public RegistryView(IEnumerable<Case> items)
		{
			// Each Case is wrapped in a CaseRegistryView, whose property names become the column
			// names the filters refer to.
			Items = new DataGridCollectionView(items.Select(c => new CaseRegistryView(c)).ToList(), typeof(CaseRegistryView), false, false);
		}

		public void OpenSearchWindow()
		{
			// The filter set is built on first use and then kept, so values entered earlier
			// reappear when the dialog opens again.
			if (Search == null)
				SetFilters();

			var w = new SelectFiltersWindow();
			w.DataContext = Search;
			var dr = w.ShowDialog();
			// A null dialog result counts as cancel; Count is re-raised either way.
			if (dr??false)
				Apply();
			OnPropertyChanged("Count");
		}

		protected override void SetFilters()
		{
			Search = new RegistrySearchBase();
			AddFilter("TmResultId", OpCodes.Contains);
			AddFilter("HistoryNumber", OpCodes.Equal);
			AddFilter("CallResultId", OpCodes.Equal);
			AddFilter("LastName", OpCodes.Contains);
			AddFilter("FirstName", OpCodes.Contains);
			AddFilter("SecondName", OpCodes.Contains);
			AddFilter("DiagCode", OpCodes.GreaterOrEqual, OpCodes.LessOrEqual);
			AddFilter("StartDate", OpCodes.GreaterOrEqual, OpCodes.LessOrEqual);
		}

		public void Apply()
		{
			var b = new XDataGridCriterionBuilder(Search.GetCriterions());
			var cs = b.Make();

			foreach (DataGridItemPropertyBase d in Items.ItemProperties)
			{
				// Columns without a criterion are reset to null, so filters cleared in the dialog
				// stop applying.
				if (cs.ContainsKey(d.Name))
					d.FilterCriterion = cs[d.Name];
				else
					d.FilterCriterion = null;
			}
		}

		void AddFilter(string name, params OpCode[] opCodes)
		{
			// Single throws unless exactly one grid property has this name, so every name used in
			// SetFilters must match a CaseRegistryView property.
			var prop = Items.ItemProperties.Single(i => i.Name == name);
			FilterInfo f = new FilterInfo(name, prop.Title, prop.DataType, prop.ForeignKeyDescription, opCodes);
			Search.AddFilter(f);
		}
	}
}
