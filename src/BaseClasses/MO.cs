/*
 * Extends OMSCompany with a pos1-mapped field and a path. It formats Code as six digits (12345
 * gives "012345") and accepts codes from 10000 through 999999.
 */
using System.ComponentModel.DataAnnotations;

namespace Ambulance.BaseClasses
{
    public class MO : OMSCompany
{
    [Dapper.Column("pos1", false)]
    public int Pos1 { get; set; }

    public string rep_path { get; set; }

    public override string FormattedCode { get { return Code.ToString("000000"); } }

    public static bool IsValidMOCode(int code)
    {
        return code >= 10000 && code <= 999999;
    }
}
}
