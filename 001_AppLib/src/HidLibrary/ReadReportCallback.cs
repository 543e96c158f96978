/*
 * Receives the HidReport from an asynchronous IHidDevice ReadReport.
 */
namespace HidLibrary
{
    public delegate void ReadReportCallback(HidReport report);
}
