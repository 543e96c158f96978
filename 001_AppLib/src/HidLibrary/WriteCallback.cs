/*
 * Receives whether an asynchronous IHidDevice write succeeded.
 */
namespace HidLibrary
{
    public delegate void WriteCallback(bool success);
}
