/*
 * Choices for what the device shows and who drives its LEDs.
 */
namespace Quabetia.SimHub.Settings
{
    public enum OutputMode
    {
        TelemetryOnly,
        RenderedScreen
    }

    public enum LedSource
    {
        SimHub,
        DeviceLogic
    }
}
