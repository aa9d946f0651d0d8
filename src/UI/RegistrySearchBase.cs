/*
 * Builds a generic filter panel for the case registry, where each filter produces editable
 * conditions and a WPF editor template. A RegistrySearchBase collects FilterInfo objects, and each
 * FilterInfo creates one ConditionInfo per operation code. Each ConditionInfo points back to its
 * filter for the column name and holds the user's value in RValue. Bindings in the generated
 * template write into RValue, converting text through TypeConverter when there is no lookup list.
 * GetCriterions then returns only the conditions that have a value, so clearing a value removes it
 * from the search.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Ambulance.BaseClasses;
using System.Windows.Input;
using Xceed.Wpf.DataGrid;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Globalization;

namespace Ambulance.UI
{
    /// <summary>
    /// Holds the filters of one search form and flattens their filled-in conditions into criteria.
    /// </summary>
    class RegistrySearchBase
    {
         /// <summary>
         /// Filters are kept in the order they were added, which is also the order GetCriterions
         /// yields their conditions.
         /// </summary>
         List<FilterInfo> _filterInfos;
        public Type DataType
        {
            // Fixed to the case entity regardless of which filters were added.
            get { return typeof(Case); }
        }

        public IEnumerable<FilterInfo> FilterInfos 
        {
          get { return _filterInfos; }
        }
       

        public RegistrySearchBase()
           
        {
            _filterInfos = new List<FilterInfo>();
        }

        /// <summary>
        /// Yields lazily, filter by filter and then condition by condition. A condition whose
        /// RValue is null counts as unset and is skipped, so an empty form yields no criteria at
        /// all.
        /// </summary>
        public IEnumerable<ICriterion<string,OpCode,object>> GetCriterions()
        {
            foreach (var fi in _filterInfos)
            {
                foreach (var cond in fi.Conditions)
                {
                    if (cond.RValue != null)
                        yield return cond;
                }
            }
        }

        public void AddFilter(FilterInfo filterInfo)
        {
            _filterInfos.Add(filterInfo);
        }
    }

    class FilterInfo
    {
        List<ConditionInfo> _conditions;

        string _lvalue;
        Type _dataType;
        string _title;
         DataGridForeignKeyDescription _foreignKeyDescription;
        

        public string Lvalue 
        {
            get { return _lvalue; }
        }
        public Type DataType
        {
            get { return _dataType; }
        }
        public string Title
        {
            get { return _title; }
        }

        public DataGridForeignKeyDescription ForeignKeyDescription 
        {
            get { return _foreignKeyDescription; }
        }
        public ICollection<ConditionInfo> Conditions 
        {
            get { return _conditions; }
        }
        public DataTemplate ItemTemplate { get; private set; }
       
       

        public ICommand ResetCommand
        {
            get { return new DelegateCommand(Reset); }
        }

        public FilterInfo(string lvalue, string title, Type dataType, params OpCode[] opCodes)
            : this(lvalue,title,dataType,null,opCodes)
        {
           
        }

        /// <summary>
        /// The other constructor passes a null foreign-key description here, which makes the
        /// template use a text box. Every op code given produces its own condition. For example,
        /// two codes give two editors that both filter on the same Lvalue.
        /// </summary>
        public FilterInfo(string lvalue, string title, Type dataType, DataGridForeignKeyDescription foreignKeyDescription, params OpCode[] opCodes)
        {
            _lvalue = lvalue;
            _dataType = dataType;
            _title = title;
            _foreignKeyDescription = foreignKeyDescription;
              // Each condition gets a back-reference to this filter because ConditionInfo.LValue
              // reads the column name through it.
              _conditions = new List<ConditionInfo>(opCodes.Select(t => new ConditionInfo() { Operation = t, FilterInfo = this }));
              // Must come after the fields are assigned, because GetTemplate reads
              // _foreignKeyDescription and DataType to choose and configure the editor.
              ItemTemplate = GetTemplate();
        }

        /// <summary>
        /// Setting every RValue to null raises change notifications so the bound editors clear, and
        /// it drops these conditions from GetCriterions. The parameter is ignored.
        /// </summary>
        public void Reset(object parameter)
        {
            foreach (var c in _conditions)              
            {
                c.RValue = null;             
            }
           
        }

        
        /// <summary>
        /// One template is shared by all conditions of this filter. Each instance binds to its own
        /// ConditionInfo through the relative path RValue.
        /// </summary>
        private DataTemplate GetTemplate()
        {
            
            DataTemplate template = new DataTemplate(typeof(ConditionInfo));
            FrameworkElementFactory factory = new FrameworkElementFactory();
           
            // A foreign-key description switches the editor to a drop-down of allowed values;
            // otherwise free text is typed and converted.
            if (_foreignKeyDescription != null)
            {
                factory.Type = typeof(ComboBox);
                factory.SetBinding(ComboBox.SelectedValueProperty, new Binding("RValue"));
                factory.SetValue(ComboBox.ItemsSourceProperty, _foreignKeyDescription.ItemsSource);
                factory.SetValue(ComboBox.SelectedValuePathProperty, _foreignKeyDescription.ValuePath);
                // The display column comes from the converter's ValuePath, so the description's
                // converter is expected to be a ForeignKeyConverterWithPath.
                var converter = _foreignKeyDescription.ForeignKeyConverter as ForeignKeyConverterWithPath;
                var path = converter.ValuePath;
                factory.SetValue(ComboBox.DisplayMemberPathProperty, path);        
            }
            else 
            {
                factory.Type = typeof(TextBox);
                // DataType is handed to the converter so typed text is parsed into that type.
                // TargetNullValue shows a null RValue as empty text, and the Russian culture
                // governs how numbers and dates are parsed back.
                var binding = new Binding("RValue") { Converter = new Ambulance.UI.TypeConverter(),
                    ConverterParameter = DataType, TargetNullValue = "", ConverterCulture = CultureInfo.GetCultureInfo("ru-RU") };
                factory.SetBinding(TextBox.TextProperty, binding);
            }
            template.VisualTree = factory;
            return template;
        }

      


    }

    /// <summary>
    /// Converts in one direction only: values go to the screen unchanged, and text coming back is
    /// parsed into the type passed as the converter parameter.
    /// </summary>
    class TypeConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // A null value stays null, which leaves the condition unset.
            if (value == null)
                return null;
            var t = (Type)parameter;
            if (t == typeof(String))
                return value.ToString();
            if (t == typeof(DateTime))
            {
                // Parsing uses the culture given by the binding. Text that is not a valid date or
                // integer under that culture makes Parse throw rather than return null.
                return DateTime.Parse(value.ToString(), culture);
            }
            if (t == typeof(int))
                return int.Parse(value.ToString(), culture);
            // Types other than string, DateTime and int produce null, so such a condition never
            // becomes active.
            return null;
        }
    }
    /// <summary>
    /// A single filter condition: the column name comes from the owning filter, the operator is
    /// fixed at creation, and the value is user-set.
    /// </summary>
    class ConditionInfo: Notifier, ICriterion<string,OpCode,object>
    {
        public FilterInfo FilterInfo { get; set; }
        object _value;
        public object RValue 
        {
            get { return _value; }
            set
            {
                _value = value;
                OnPropertyChanged("RValue");
            }
        }

        public OpCode Operation { get; set; }

        public string LValue 
        {
            get 
            {
                // Needs FilterInfo to be assigned first; FilterInfo's constructor does this for
                // every condition it creates.
                return FilterInfo.Lvalue;
            }
        }
    
    }



}
