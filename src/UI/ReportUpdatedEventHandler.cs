/*
 * Declares a callback type that receives a ReportView as its sender.
 */
namespace Ambulance.UI
{
    internal delegate void ReportUpdatedEventHandler(ReportView sender);
}
