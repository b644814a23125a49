namespace Sirona.Schick.SidexisPlugin.Velocity.Calibration
{
    /// <summary>
    /// Calibration data of a device; VelocityDevice only holds and clears a reference to it.
    /// </summary>
    public class CalibDataHelper
    {
    }
}
