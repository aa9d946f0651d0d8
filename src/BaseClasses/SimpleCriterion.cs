/*
 * Holds one filter condition as left value, operation and right value; the constructor sets only
 * the first two, so RValue is assigned afterwards through its setter.
 */
namespace Ambulance.BaseClasses
{
    public class SimpleCriterion<LValueType, OperationType, RValueType> : ICriterion<LValueType, OperationType, RValueType>
    {
        public LValueType LValue { get; set; }
        public OperationType Operation { get; set; }
        public RValueType RValue { get; set; }

        public SimpleCriterion(LValueType lvalue, OperationType operation)
		: base()
	{
		LValue = lvalue;
        Operation = operation;
	}

    }
}
