/// <summary>
/// Base of the classes that decide how a vehicle is driven; the vehicle asks its driver for the
/// three control factors on each physics step.
/// </summary>
public abstract class VehicleDriver
{
    protected readonly VehicleController controller;

    public VehicleController Controller => controller;

    protected VehicleDriver(VehicleController controller)
    {
        this.controller = controller;
    }

    /// <summary>
    /// Sets the factors for the current step.
    /// </summary>
    /// <param name="accelerationFactor">Share of the full acceleration, 0 to 1.</param>
    /// <param name="brakingFactor">Share of the full braking, 0 to 1.</param>
    /// <param name="turningAngle">Angle of the wheels in degrees.</param>
    public abstract void GetControls(ref float accelerationFactor, ref float brakingFactor, ref float turningAngle);
}
