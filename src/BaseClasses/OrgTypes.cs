namespace Ambulance.BaseClasses
{
    /// <summary>
    /// MO comes first, so it is the default value: MO rows are read from the MO table without an
    /// OrgType column.
    /// </summary>
    public enum OrgTypes
    {
        MO,
        SMO,
        TFOMS
    }
}
