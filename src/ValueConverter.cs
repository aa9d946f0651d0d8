/*
 * Foreign-key converters for Xceed grid columns that map a stored key to a display value through a
 * dictionary held in the column configuration's ItemsSource. Both keep the key unchanged when
 * converting back; KeyConverter shows the dictionary entry itself, and TypedForeignKeyConverter
 * reads one property of it through a compiled getter.
 */
using System;
using System.Collections.Generic;
using Xceed.Wpf.DataGrid;
using System.Reflection;
using System.Collections;
using Xceed.Wpf.DataGrid.FilterCriteria;
using System.Windows;
using Expression = System.Linq.Expressions.Expression;

namespace Ambulance
{
    public abstract class ForeignKeyConverterWithPath : ForeignKeyConverter
    {
        private string _valuePath;
        /// <summary>
        /// Path of the shown value under a dictionary entry, set once by the constructor.
        /// </summary>
        public string ValuePath { get { return _valuePath; } }
        protected ForeignKeyConverterWithPath(string valuePath)
        {
            _valuePath = valuePath;
        }
    }

    public class KeyConverter : ForeignKeyConverterWithPath
    {
        /// <summary>
        /// A shared instance; the public constructor still allows others.
        /// </summary>
        private static KeyConverter _instance = new KeyConverter();
        public static KeyConverter Instance
        {
            get { return _instance; }
        }

        public KeyConverter() : base("Value")
        {
        }

        public override object GetKeyFromValue(object value, ForeignKeyConfiguration configuration)
        {
            return value;
        }

        public override object GetValueFromKey(object key, ForeignKeyConfiguration configuration)
        {
            if (key == null)
                return null;

            // ItemsSource must be an IDictionary; otherwise the as-cast gives null and the lookup
            // throws NullReferenceException.
            var itemsSource = configuration.ItemsSource as IDictionary;
            return itemsSource[key];
        }
    }

    public class TypedForeignKeyConverter<T> : ForeignKeyConverterWithPath
    {
        private Func<T, object> _getValueFromKey;
        /// <summary>
        /// valuePath "Name" gives the display path "Value.Name".
        /// </summary>
        public TypedForeignKeyConverter(string valuePath) : base("Value." + valuePath)
        {
            //getter функции
            var DeclareType = typeof(T);
            var Property = DeclareType.GetProperty(valuePath);
            var Getter = Property.GetGetMethod();
            // The getter delegate is built once per converter, so GetValueFromKey avoids
            // reflection on each call; valuePath must name a public readable property of T. The
            // value is boxed in the delegate, so value-type properties bind as well.
            var Item = Expression.Parameter(DeclareType);
            _getValueFromKey = Expression.Lambda<Func<T, object>>(Expression.Convert(Expression.Call(Item, Getter), typeof(object)), Item).Compile();
        }
        
        public override object GetKeyFromValue(object value, ForeignKeyConfiguration configuration)
        {
            return value;
        }

        public override object GetValueFromKey(object key, ForeignKeyConfiguration configuration)
        {
            if (key == null)
                return null;

            // This cast sits outside the try, so an ItemsSource that is not an IDictionary throws
            // to the caller.
            var itemsSource = (IDictionary)configuration.ItemsSource;
            object res=null;
            try
            {
                 // A failed cast to T or a null entry throws inside the getter call; the message
                 // is shown in a box and null is returned.
                 res= _getValueFromKey((T)itemsSource[key]);
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message);
            }
            return res;
        }
    }
 

}
