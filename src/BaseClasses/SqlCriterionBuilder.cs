/*
 * Turns a sequence of string/OpCode/object criteria into a SQL WHERE fragment plus Dapper
 * parameters. Make walks the criteria in order, and Process appends one comparison per criterion
 * joined by " and ", binding each right value to a numbered parameter rather than writing it into
 * the text.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Text;
using Dapper;

namespace Ambulance.BaseClasses
{
    public class SqlCriterionBuilder
    {
        /// <summary>
        /// Keyed by the static OpCodes instances; an operation without an entry makes Process throw
        /// KeyNotFoundException.
        /// </summary>
        private static Dictionary<OpCode, string> _opMap;

        private DynamicParameters dynamicParameters;
        private StringBuilder _whereStringBuilder;
        private IEnumerable<ICriterion<string, OpCode, object>> _criterions;

        static SqlCriterionBuilder()
        {
            _opMap = new Dictionary<OpCode, string>();
            _opMap.Add(OpCodes.Equal, "=");
            _opMap.Add(OpCodes.Greater, ">");
            _opMap.Add(OpCodes.Less, "<");
            _opMap.Add(OpCodes.Contains, "LIKE");
            _opMap.Add(OpCodes.GreaterOrEqual, ">=");
            _opMap.Add(OpCodes.LessOrEqual, "<=");
            _opMap.Add(OpCodes.NotEqual, "<>");
        }

        public SqlCriterionBuilder(IEnumerable<ICriterion<string, OpCode, object>> criterions)
        {
            _criterions = criterions;
            this.dynamicParameters = new DynamicParameters();
            this._whereStringBuilder = new StringBuilder();
        }

        public Tuple<string, DynamicParameters> Make()
        {
            int i = 0;
            foreach (ICriterion<string, OpCode, object> criterion in _criterions)
            {
                Process(criterion, ++i);
            }
            return Tuple.Create(_whereStringBuilder.ToString(), dynamicParameters);
        }

        private void Process(ICriterion<string, OpCode, object> criterion, int paramnum)
        {
            // The right value goes to LIKE unchanged, so any wildcards must already be in RValue.
            dynamicParameters.Add("@par" + paramnum, criterion.RValue);
            if (_whereStringBuilder.Length != 0)
                _whereStringBuilder.Append(" and ");
            _whereStringBuilder.Append(criterion.LValue + " " + _opMap[criterion.Operation] + " @par" + paramnum);
        }

    }
}
