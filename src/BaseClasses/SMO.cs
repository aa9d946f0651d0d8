/*
 * Extends OMSCompany with five-digit formatting (1234 gives "01234") and accepts codes from 1000
 * through 99999. IsLocalCode is true only for 45000 through 45999.
 */
using System.ComponentModel.DataAnnotations;

namespace Ambulance.BaseClasses
{
    public class SMO : OMSCompany
{
    public override string FormattedCode { get { return Code.ToString("00000"); } }

    public static bool IsValidSMOCode(int code)
    {
        return code >= 1000 && code <= 99999;
    }

    public static bool IsLocalCode(int code)
    {
        return code >= 45000 && code <= 45999;
    }
}
}
