using UnityEngine;

/// <summary>
/// Class which handles the vehicle transformation (rotation angle based on its vehicle driver class)
/// and speed (based on acceleration and brake deceleration).
/// For collision detection and prevention it is using its VehicleDriver class property.
/// </summary>
public class VehicleController : MonoBehaviour
{
    public float MaxSpeed { get; } = Config.GetSettings().VehicleSettings.MaxSpeed;
    public float Acceleration { get; } = Config.GetSettings().VehicleSettings.Acceleration;
    public float BrakeDeceleration { get; } = Config.GetSettings().VehicleSettings.BrakeDeceleration;

    public static float MaxRotationAngle { get; } = Config.GetSettings().VehicleSettings.MaxRotationAngle;
    
    private float vehicleLength;
    private float halfVehicleLength;
    private float vehicleWidth;
    private float halfVehicleWidth;
    
    public float VehicleLength
    {
        get => vehicleLength;
        set
        {
            vehicleLength = value;
            // The half length is cached because the following and spawning checks use it every
            // step.
            halfVehicleLength = vehicleLength / 2;
        }
    }
    
    public float HalfVehicleLength => halfVehicleLength;

    public float VehicleWidth
    {
        get => vehicleWidth;
        set
        {
            vehicleWidth = value;
            halfVehicleWidth = vehicleWidth / 2;
        }
    }

    public float HalfVehicleWidth => halfVehicleWidth;
    #region visible Fields

    [Header("Mostly for readonly purposes")]
    /// <summary>
    /// Current speed of the vehicle in m/s.
    /// </summary>
    [SerializeField]
    private float currentSpeed = 0f;

    public float CurrentSpeed => currentSpeed;

    /// <summary>
    /// Current speed of the vehicle in km/h. Purpose only readonly, not used in calculation.
    /// </summary>
    [SerializeField]
    [Utility.ReadOnly]
    private float currentSpeedKMH = 0f;

    /// <summary>
    /// Current rotation angle of the vehicle in degrees.
    /// </summary>
    [SerializeField]
    private float currentRotationAngle = 0f;

    public float CurrentRotationAngle => currentRotationAngle;
    
    #endregion visible Fields

    /// <summary>
    /// VehicleDriver class to send and receive information from (for the determination of 3 control factors, vehicle position and more).
    /// </summary>
    private VehicleDriver driver;

    public VehicleDriver Driver
    {
        get => driver;
        set => driver = value;
    }

    private void OnEnable()
    {
        // Any vehicle reactivated for reuse starts from rest.
        currentSpeed = 0;
    }

    private void FixedUpdate()
    {
        // Ask driver for the control factors.
        float accelerationFactor = 0f;
        float brakingFactor = 0f;
        float rotationAngle = 0f;
        driver.GetControls(ref accelerationFactor, ref brakingFactor, ref rotationAngle);
        // Calculate forward move.
        currentSpeed += Mathf.Clamp01(accelerationFactor) * Acceleration * Time.deltaTime;
        if (currentSpeed > MaxSpeed)
        {
            currentSpeed = MaxSpeed;
        }
        currentSpeed -= Mathf.Clamp01(brakingFactor) * BrakeDeceleration * Time.deltaTime;
        if (currentSpeed < 0)
        {
            currentSpeed = 0;
        }
        // Max rotation angle is clamped for 3 reasons:
        // 1. So the vehicle can not have so a high rotation angle it will immediately perform 360 degree spins
        // if you hold the left or right button for just a little too long
        // 2. to make wheel steering mechanism more believable
        // 3. So the circle radius is never excessively small based on the current speed
        // but stays on the opposite side of the edge (mainly human controls).
        currentRotationAngle = Mathf.Clamp(rotationAngle, -MaxRotationAngle, MaxRotationAngle);
        // Move the vehicle and handle turning.
        transform.Rotate(Vector3.up, currentRotationAngle * currentSpeed * Time.deltaTime);
        transform.Translate(new Vector3(0, 0, currentSpeed * Time.deltaTime));
        // Update currentSpeedKMH for Editor purpose only.
        currentSpeedKMH = currentSpeed * 3.6f;
    }
}
