/*
 * Two shared instances are built once in the static constructor: Current with Code 45 and Zero
 * with Code 0, both with OrgType TFOMS. Codes format to two digits (5 gives "05") and are valid
 * from 0 through 99.
 */
using System.ComponentModel.DataAnnotations;

namespace Ambulance.BaseClasses
{
    public class TFOMS : OMSCompany
{
    public static TFOMS Current { get; private set; }
    public static TFOMS Zero { get; private set; }

    static TFOMS()
    {
        Current = new TFOMS { Code = 45, ShortName = "ТФОМС", OrgType = OrgTypes.TFOMS };
        Zero = new TFOMS { Code = 0, ShortName = "Zero", OrgType = OrgTypes.TFOMS };
    }

    public override string FormattedCode { get { return Code.ToString("00"); } }

    public static bool IsValidTFOMSCode(int code)
    {
        return code >= 0 && code <= 99;
    }
    
}
}
