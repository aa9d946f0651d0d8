/*
 * Items control whose item containers are FilterControlItem instances, each styled by default
 * through the FilterControlItem type key.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;


namespace Ambulance.UI
{
    public class FilterControl : ItemsControl
    {
        /// <summary>
        /// An item that already is a FilterControlItem serves as its own container; any other item
        /// gets a new one from GetContainerForItemOverride.
        /// </summary>
        protected override bool IsItemItsOwnContainerOverride(object item)
        {
            return item is FilterControlItem;
        }

        protected override DependencyObject GetContainerForItemOverride()
        {
            FilterControlItem container = new FilterControlItem();
            // When ItemContainerStyle is set it replaces the default style on each new container;
            // when it is null the type-keyed default style stays.
            if (this.ItemContainerStyle != null) container.Style = this.ItemContainerStyle;
            return container;
        }

        protected override void PrepareContainerForItemOverride(DependencyObject element, object item)
        {
            base.PrepareContainerForItemOverride(element, item);
        }
    }

    public class FilterControlItem : ContentControl
    {
        public FilterControlItem()
        {
            this.DefaultStyleKey = typeof(FilterControlItem);
        }
    }
}
