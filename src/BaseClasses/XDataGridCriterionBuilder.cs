/*
 * Turns the same criteria into per-column filters for the Xceed DataGrid. Each criterion's
 * operation selects a relational filter type, which is created and given the right value; the
 * result is keyed by the left value as column name, and repeated columns are joined with AND.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dapper;
using System.Dynamic;
using Xceed.Wpf.DataGrid.FilterCriteria;

namespace Ambulance.BaseClasses
{
    public class XDataGridCriterionBuilder
    {
        /// <summary>
        /// Six codes are mapped; NotEqual and any other operation make Process throw
        /// KeyNotFoundException.
        /// </summary>
        private static Dictionary<OpCode, Type> _map;

        private IEnumerable<ICriterion<string, OpCode, object>> _criterions;
        private Dictionary<string, FilterCriterion> filterCriterions;
        static XDataGridCriterionBuilder()
        {
            _map = new Dictionary<OpCode, Type>();
            _map.Add(OpCodes.Equal, typeof(EqualToFilterCriterion));
            _map.Add(OpCodes.Greater, typeof(GreaterThanFilterCriterion));
            _map.Add(OpCodes.Less, typeof(LessThanFilterCriterion));
            _map.Add(OpCodes.GreaterOrEqual, typeof(GreaterThanOrEqualToFilterCriterion));
            _map.Add(OpCodes.LessOrEqual, typeof(LessThanOrEqualToFilterCriterion));
            _map.Add(OpCodes.Contains, typeof(ContainsFilterCriterion));
        }

        public XDataGridCriterionBuilder(IEnumerable<ICriterion<string, OpCode, object>> criterions)
        {
            _criterions = criterions;          
            this.filterCriterions = new Dictionary<string, FilterCriterion>();

        }

        public IDictionary<string, FilterCriterion> Make()
        {
            
            foreach (ICriterion<string, OpCode, object> criterion in _criterions)
            {
                Process(criterion);
            }
            return filterCriterions;
        }

        private void Process(ICriterion<string, OpCode, object> criterion)
        {

            FilterCriterion oldCriterion;
            // The mapped types are built through their parameterless constructors and treated as
            // RelationalFilterCriterion so Value can be set.
            RelationalFilterCriterion currCriterion = (RelationalFilterCriterion)Activator.CreateInstance(_map[criterion.Operation]);
            currCriterion.Value = criterion.RValue;
            // Later criteria nest to the right of earlier ones: Age >= 18 then Age < 65 gives
            // And(>= 18, < 65), and a third adds And(that, third).
            if (filterCriterions.TryGetValue(criterion.LValue, out oldCriterion))
                filterCriterions[criterion.LValue] = new AndFilterCriterion(oldCriterion, currCriterion);
            else
                filterCriterions[criterion.LValue] = currCriterion;
        }


    }

}
