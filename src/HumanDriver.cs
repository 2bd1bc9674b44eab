using UnityEngine;

/// <summary>
/// Class which drives a vehicle with keyboard input and only handles vehicle accelerating, decelerating and rotating,
/// but no crash protection nor autopilot.
/// </summary>
public class HumanDriver : VehicleDriver
{
    /// <summary>
    /// Rotation speed in degrees per second.
    /// </summary>
    private const float rotationSpeed = 30f;

    /// <summary>
    /// Creates a driver for the given vehicle.
    /// </summary>
    /// <param name="controller"></param>
    public HumanDriver(VehicleController controller) : base(controller)
    {
    }

    public override void GetControls(ref float accelerationFactor, ref float brakingFactor, ref float turningAngle)
    {
        if (Input.GetKey(KeyCode.W)) accelerationFactor = 1;
        if (Input.GetKey(KeyCode.S)) brakingFactor = 1;
        // Starts from the angle currently applied, so steering builds up over time.
        // VehicleController clamps it to MaxRotationAngle.
        turningAngle = controller.CurrentRotationAngle;
        bool rotating = false;
        if (Input.GetKey(KeyCode.D))
        {
            rotating = true;
            turningAngle += rotationSpeed * Time.deltaTime;
        }
        if (Input.GetKey(KeyCode.A))
        {
            rotating = true;
            turningAngle -= rotationSpeed * Time.deltaTime;
        }
        // Holding both A and D cancels out, and the wheels keep their angle without centring.
        if (!rotating)
        {
            // Gradually return wheels to straight positions.
            if (turningAngle > 0)
            {
                turningAngle -= rotationSpeed * Time.deltaTime;
                // Stops at zero so the return to centre does not swing past it and oscillate.
                if (turningAngle < 0)
                {
                    turningAngle = 0;
                }
            }
            else if (turningAngle < 0)
            {
                turningAngle += rotationSpeed * Time.deltaTime;
                if (turningAngle > 0)
                {
                    turningAngle = 0;
                }
            }
        }
    }
}
