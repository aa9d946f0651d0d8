/*
 * Lets an int code be checked with SMO.IsLocalCode as an extension call.
 */
namespace Ambulance.BaseClasses
{
    public static class CodeExtensions
    {
        public static bool IsLocalCode(this int code)
        {
            return SMO.IsLocalCode(code);
        }
    }
}
