using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

/// <summary>
/// Represents an intersection. Can provide access to real agents location etc.
/// </summary>
public abstract class Intersection : MonoBehaviour
{
    /// <summary>
    /// Vehicles whose next leaving edge is a certain edge.
    /// </summary>
    protected readonly Dictionary<Edge, int> leavingVehicles = new Dictionary<Edge, int>();
    /// <summary>
    /// Each outer list is one approach and each inner list is its lanes; the shapes are reported in
    /// GetIntersectionData.
    /// </summary>
    protected IReadOnlyList<IReadOnlyList<Waypoint>> entryWaypointWays, leaveWaypointWays;

    /// <summary>
    /// Counters accumulate from ResetState onward.
    /// </summary>
    private int vehiclesPassed;
    private float totalPassageTime;
    private float idealTotalPassageTime;
    private int collisions;
    /// <summary>
    /// Holds the registration time and the ideal time over the current and next edge for each
    /// driver still in the intersection.
    /// </summary>
    private Dictionary<ArtificialDriver, (float, float)> vehiclePassages = new Dictionary<ArtificialDriver, (float, float)>();

    /// <summary>
    /// Parameter used for potential collisions and their counting.
    /// Setter available for the lower-level classes.
    /// </summary>
    public int Collisions { get { return collisions; } set { collisions = value; } }

    /// <summary>
    /// Sets the links for the intersection.
    /// </summary>
    /// <param name="entryWaypointWays">Entry waypoints of the intersection.</param>
    /// <param name="leaveWaypointWays">Leave waypoints of the intersection.</param>
    public void Configure(IReadOnlyList<IReadOnlyList<Waypoint>> entryWaypointWays, IReadOnlyList<IReadOnlyList<Waypoint>> leaveWaypointWays)
    {
        this.entryWaypointWays = entryWaypointWays;
        for (int i = 0; i < entryWaypointWays.Count; i++)
        {
            for (int j = 0; j < entryWaypointWays[i].Count; j++)
            {
                // Every entry waypoint refers back to this intersection so arriving drivers can
                // register.
                entryWaypointWays[i][j].EnteringIntersection = this;
            }
        }
        this.leaveWaypointWays = leaveWaypointWays;
        for (int i = 0; i < leaveWaypointWays.Count; i++)
        {
            for (int j = 0; j < leaveWaypointWays[i].Count; j++)
            {
                leaveWaypointWays[i][j].LeavingIntersection = this;
                // Counters are keyed by the edge after each leave waypoint; UnregisterDriver
                // decrements them by the driver's CurrentEdge.
                leavingVehicles[leaveWaypointWays[i][j].FollowingEdge] = 0;
            }
        }
        // Subclasses run after the base links and counters are in place.
        ConfigureInternally(entryWaypointWays, leaveWaypointWays);
    }

    /// <summary>
    /// Configures additional settings for the intersection.
    /// </summary>
    /// <param name="entryWaypointWays">Entry waypoints of the intersection.</param>
    /// <param name="leaveWaypointWays">Leave waypoints of the intersection.</param>
    protected virtual void ConfigureInternally(IReadOnlyList<IReadOnlyList<Waypoint>> entryWaypointWays, IReadOnlyList<IReadOnlyList<Waypoint>> leaveWaypointWays)
    {
    }

    /// <summary>
    /// Connects a driver to the intersection.
    /// </summary>
    /// <param name="driver">Driver to connect.</param>
    public void RegisterDriver(ArtificialDriver driver)
    {
        driver.CurrentIntersection = this;
        // Ideal time to travel the current and the next edge.
        float idealTime = driver.CurrentEdge.Length / Mathf.Min(driver.CurrentEdge.MaxSpeed, driver.Controller.MaxSpeed) + driver.NextEdge.Length / Mathf.Min(driver.NextEdge.MaxSpeed, driver.Controller.MaxSpeed);
        // Fixed time keeps measurements in the physics time base.
        vehiclePassages[driver] = (Time.fixedTime, idealTime);
        RegisterDriverInternally(driver);
    }

    /// <summary>
    /// Sets up the driver inside.
    /// </summary>
    /// <param name="driver">Driver to register.</param>
    protected virtual void RegisterDriverInternally(ArtificialDriver driver)
    {
    }

    /// <summary>
    /// Notifies the intersection use that the driver is about to start leaving the edge.
    /// </summary>
    /// <param name="driver">Driver to notify.</param>
    public virtual void PreunregisterDriver(ArtificialDriver driver)
    {
    }

    /// <summary>
    /// Disconnects a driver from the intersection.
    /// </summary>
    /// <param name="driver">Driver to disconnect.</param>
    public void UnregisterDriver(ArtificialDriver driver)
    {
        driver.CurrentIntersection = null;
        vehiclesPassed++;
        (float registerTime, float idealTime) = vehiclePassages[driver];
        // Actual time in the intersection since registration.
        totalPassageTime += Time.fixedTime - registerTime;
        // The leaving edge is added here because it is only known at unregistration.
        idealTotalPassageTime += idealTime + driver.CurrentEdge.Length / Mathf.Min(driver.CurrentEdge.MaxSpeed, driver.Controller.MaxSpeed);
        // Throws KeyNotFoundException if the driver never registered or registered before a reset.
        vehiclePassages.Remove(driver);
        // The subclass that released the driver must have incremented this edge, or the count
        // drops below zero.
        leavingVehicles[driver.CurrentEdge]--;
        UnregisterDriverInternally(driver);
    }

    /// <summary>
    /// Removes a driver from the intersection.
    /// </summary>
    /// <param name="driver">Driver to disconnect.</param>
    protected virtual void UnregisterDriverInternally(ArtificialDriver driver)
    {
    }

    /// <summary>
    /// Used when the system is about to start running or intersection needs to start itself for example in the intersection type changer, when it runs while system is running.
    /// </summary>
    public virtual void StartRunning()
    {
    }

    /// <summary>
    /// Resets the flags and current states of the intersection.
    /// </summary>
    public void ResetState()
    {
        // Keys are copied first because assigning to a dictionary during enumeration of its keys
        // throws.
        foreach (Edge edge in new List<Edge>(leavingVehicles.Keys))
        {
            leavingVehicles[edge] = 0;
        }
        vehiclesPassed = 0;
        totalPassageTime = 0;
        idealTotalPassageTime = 0;
        collisions = 0;
        vehiclePassages = new Dictionary<ArtificialDriver, (float, float)>();
        ResetStateInternally();
    }

    /// <summary>
    /// Resets state of the intersection additionally.
    /// </summary>
    protected virtual void ResetStateInternally()
    {
    }

    /// <summary>
    /// Gets intersection usage data.
    /// </summary>
    /// <returns>Intersection usage data.</returns>
    public IntersectionData GetIntersectionData()
    {
        int[] entrySizes = new int[entryWaypointWays.Count];
        for (int i = 0; i < entryWaypointWays.Count; i++)
        {
            entrySizes[i] = entryWaypointWays[i].Count;
        }
        int[] leaveSizes = new int[leaveWaypointWays.Count];
        for (int i = 0; i < leaveWaypointWays.Count; i++)
        {
            leaveSizes[i] = leaveWaypointWays[i].Count;
        }
        int waitingVehicles = 0;
        float waitingTime = 0;
        // Drivers still present count as waiting, measured up to the current fixed time.
        foreach ((float registerTime, _) in vehiclePassages.Values)
        {
            waitingVehicles++;
            waitingTime += Time.fixedTime - registerTime;
        }
        // Collisions are halved because each contact is counted once by each vehicle involved.
        return new IntersectionData(entrySizes, leaveSizes, GetType(), vehiclesPassed, totalPassageTime, idealTotalPassageTime, collisions / 2, waitingVehicles, waitingTime);
    }

    /// <summary>
    /// Custom attribute telling the type of the intersection should be set as the default in the intersection type changer.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class ShowAlgorithm : Attribute
    {
    }

    /// <summary>
    /// Gets array of all algorithms.
    /// </summary>
    public static Type[] SubTypes { get; }

    /// <summary>
    /// Dictionary to index SubTypes - O(n) -> O(1)
    /// </summary>
    private static readonly Dictionary<Type, int> subTypeLookup;

    /// <summary>
    /// <c>System.Random</c> object instance used for generating random numbers.
    /// </summary>
    protected static System.Random random;

    /// <summary>
    /// Resets value of <c>random</c> using the offset seed from config.
    /// </summary>
    public static void ResetRandom()
    {
        // Seeded from config, so runs reproduce the same random sequence.
        random = new System.Random(Config.GetSettings().TrafficLightIntersectionSettings.OffsetSeed);
        // Use the same settings as Traffic Light Intersection as this is a compound setting for all traffic control mechanisms
    }

    /// <summary>
    /// Initializes static properties (SubTypes value, as well as subTypeLookup value).
    /// </summary>
    static Intersection()
    {
        // Only subclasses marked ShowAlgorithm are listed, in assembly enumeration order.
        SubTypes = Assembly.GetAssembly(typeof(Intersection)).GetTypes().Where(t => t.IsSubclassOf(typeof(Intersection)) && t.CustomAttributes.Any(d => d.AttributeType == typeof(ShowAlgorithm))).ToArray();
        // Setup lookup dictionary
        subTypeLookup = new Dictionary<Type, int>();
        for (int i = 0; i < SubTypes.Length; i++)
        {
            subTypeLookup.Add(SubTypes[i], i);
        }
    }

    /// <summary>
    /// Gets next sub type for the specified type, looping back to the first element after the last one.
    /// </summary>
    /// <param name="type">Type to get next value for.</param>
    /// <returns>Type that follows the <c>type</c> in <c>SubTypes</c> sequence.</returns>
    public static Type GetNextSubType(Type type)
    {
        // Wraps around to the first type; an unmarked type throws KeyNotFoundException.
        return SubTypes[(subTypeLookup[type] + 1) % SubTypes.Length];
    }
}
