/*
 * Named comparison codes shared by the criterion builders; OpCode has no equality override, so
 * dictionary lookups match only these exact static instances, not new OpCode objects with the same
 * text.
 */
namespace Ambulance.BaseClasses
{
    public static class OpCodes
    {
        public static OpCode Equal =new OpCode("=");
        public static OpCode Less = new OpCode("<");
        public static OpCode Greater = new OpCode(">");
        public static OpCode GreaterOrEqual = new OpCode(">=");
        public static OpCode LessOrEqual = new OpCode("<=");
        public static OpCode NotEqual = new OpCode("<>");
        public static OpCode Contains = new OpCode("cnt");
    }
    public class OpCode
    {
        private string _desc;
        public OpCode(string desc) 
        {
            _desc = desc;
        }
    }
}
