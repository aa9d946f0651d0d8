/*
 * An observable collection that records which items were added, removed or had a property changed
 * since the last commit. The constructor subscribes to PropertyChanged on the initial items. Later
 * additions are subscribed only when CommitChanges runs, and CommitChanges then empties all three
 * sets. An item that is added and then removed before a commit cancels out and ends up in no set.
 */
using Ambulance.BaseClasses;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;

namespace Ambulance.UI
{
	class ChangeTrackedCollection<T> : ObservableCollection<T> where T : INotifyPropertyChanged
	{
		public ICollection<T> AddedItems { get { return _addedItems; } }
		public ICollection<T> ChangedItems { get { return _changedItems; } }
		public ICollection<T> RemovedItems { get { return _removedItems; } }
		
		private HashSet<T> _changedItems = new HashSet<T>();
		private HashSet<T> _addedItems = new HashSet<T>();
		private HashSet<T> _removedItems = new HashSet<T>();
		public ChangeTrackedCollection(IEnumerable<T> list) : base(list)
		{
			foreach (var item in this)
				item.PropertyChanged += ObjectPropertyChanged;
		}

		private void ObjectPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			_changedItems.Add((T)sender);
		}

		protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
		{
			base.OnCollectionChanged(e);
			// A move keeps the item in the list, so it is neither added nor removed.
			if (e.Action == NotifyCollectionChangedAction.Move)
				return;
			if (e.NewItems != null)
			{
				foreach (T item in e.NewItems)
					_addedItems.Add(item);
			}
			if (e.OldItems != null)
			{
				foreach (T item in e.OldItems)
				{
					// An item added since the last commit only leaves the added set. An item that
					// was already committed moves from the changed set to the removed set.
					if (!_addedItems.Remove(item))
					{
						_changedItems.Remove(item);
						_removedItems.Add(item);
					}
				}
			}
		}

		/// <summary>
		/// A Reset carries no OldItems, so Clear removes the items one by one to record them.
		/// </summary>
		protected override void ClearItems()
		{
			while (Count > 0)
				RemoveAt(Count - 1);
		}

		public void CommitChanges()
		{
			// Added items are subscribed only here, so a property change on an uncommitted
			// addition does not also put it in ChangedItems.
			foreach (var item in _addedItems)
				item.PropertyChanged += ObjectPropertyChanged;
			_addedItems.Clear();
			_changedItems.Clear();
			_removedItems.Clear();
		}
	}
}
