/*
 * Adds deletion of selected rows to the case registry, refusing the whole batch if any case in it
 * is frozen.
 */
using System.Linq;
using System.Windows;
using Ambulance.BaseClasses;
using System.Collections.Generic;
using Xceed.Wpf.DataGrid;

namespace Ambulance.UI
{
	internal class RegistryViewMO : RegistryView
	{
		public RegistryViewMO(IEnumerable<Case> items)
			: base(items)
		{
		}

		public void RemoveItems(IEnumerable<CaseRegistryView> items)
		{
			List<CaseRegistryView> cs = items.ToList();
			if (cs.Exists(c => c.Case.IsFrozen))
			{
				MessageBox.Show("Одна или несколько строк не могут быть удалены");
				return;
			}
			using (var w = new AmbWorker())
				w.Cases.Delete(cs.Select(i => i.Case));
			foreach (var c in cs)
				Items.Remove(c);
		}
	}
}
