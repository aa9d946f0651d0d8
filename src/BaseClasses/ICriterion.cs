/*
 * Read-only triple of left value, operation and right value, each separately typed.
 */
namespace Ambulance.BaseClasses
{
    public interface ICriterion<LValueType, OperationType, RValueType>
    {
        LValueType LValue { get; }
        OperationType Operation { get; }
        RValueType RValue { get; }
    }
}
