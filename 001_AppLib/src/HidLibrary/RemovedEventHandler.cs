/*
 * Parameterless handler type for the IHidDevice Removed event.
 */
namespace HidLibrary
{
    public delegate void RemovedEventHandler();
}
