using System;

namespace Ambulance.UI
{
    /// <summary>
    /// Values of Reports.State: Completed is the bit every loaded report gets, Closed adds the
    /// lock to it.
    /// </summary>
    [Flags]
    public enum ReportState
    {
        Completed = 2,
        Closed = 3
    }
}
