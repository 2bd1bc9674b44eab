using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The simple first-come, first-served intersection.
/// </summary>
[Intersection.ShowAlgorithm]
class StopSignIntersection : Intersection
{
    /// <inheritdoc/>
    protected override void RegisterDriverInternally(ArtificialDriver driver)
    {
        // Queue to achieve FCFS.
        drivers.Enqueue(driver);
        // If not queue leader, stop before next waypoint
        if (drivers.Count > 1)
        {
            // Every driver behind the leader stops at the waypoint that ends its current edge.
            driver.StopPoint = driver.CurrentEdge.TargetWaypoint.transform.position;
        }
        else
        {
            // The leading driver needs to be handled differently to make it leave continue driving
            // It is released at once if its leaving edge has room, else it stops and retries.
            if (!MoveQueue())
            {
                driver.StopPoint = driver.CurrentEdge.TargetWaypoint.transform.position;
                StartCoroutine(RepeatAttempt());
            }
        }
    }

    /// <inheritdoc/>
    public override void PreunregisterDriver(ArtificialDriver driver)
    {
        // The leaving driver is assumed to be the queue head, since Dequeue removes the head
        // regardless of which driver is passed in.
        base.PreunregisterDriver(driver);
        // Driver that is leaving to remove from the queue.
        drivers.Dequeue();
        // If there are any remaining vehicles
        if (drivers.Count > 0)
        {
            // Try to move the queue immediately
            if (!MoveQueue())
            {
                // If failed, run a coroutine for returning attempt
                StartCoroutine(RepeatAttempt());
            }
        }
    }

    /// <summary>
    /// Perform attempts to make queue moving.
    /// </summary>
    /// <returns>Coroutine enumerator.</returns>
    private IEnumerator RepeatAttempt()
    {
        // Add a couroutine for an effective loop
        do
        {
            // Retries on the fixed timestep until the leaving edge frees a slot.
            yield return Utility.WaitForSecondsFixed(WaitTimeBeforeNextAttempt);
        }
        // Repeat until success
        while (!MoveQueue());
    }

    /// <summary>
    /// Attempts to move the queue.
    /// </summary>
    /// <returns><c>true</c> if the leading driver was released.</returns>
    private bool MoveQueue()
    {
        // Peek the leading driver
        ArtificialDriver driver = drivers.Peek();
        // Only the head is ever released, which keeps service first-come first-served.
        Edge leavingEdge = driver.NextEdge.TargetWaypoint.FollowingEdge;
        // If its leaving edge has room for another vehicle
        if (leavingVehicles[leavingEdge] < MaxDriversToLeaveSameLane)
        {
            // Stop point is set to none
            driver.StopPoint = null;
            // Vehicle to leave counter increase
            leavingVehicles[leavingEdge]++;
            // No point in loop anymore
            return true;
        }
        // Nothing changes on failure, so a retry repeats the same check.
        return false;
    }

    /// <inheritdoc/>
    protected override void ResetStateInternally()
    {
        // Coroutines will not be reset elsewhere, so do it manually.
        StopAllCoroutines();
        // Clear queue
        drivers.Clear();
    }

    /// <summary>
    /// Represents drivers that are currently stopped at this intersection waiting to enter it.
    /// </summary>
    private readonly Queue<ArtificialDriver> drivers = new Queue<ArtificialDriver>();

    /// <summary>
    /// Saved config value, sec.
    /// </summary>
    private static readonly float WaitTimeBeforeNextAttempt = Config.GetSettings().StopSignIntersectionSettings.WaitTimeBeforeNextAttempt;

    /// <summary>
    /// Maximum vehicles to model a simple FIFO queue. Calculated based on <c>RoadSettings.DistanceBeforeIntersection</c>, <c>VehicleSettings.SafetyGap</c> and <c>VehicleSettings.VehicleLength</c> values.
    /// </summary>
    private static readonly int MaxDriversToLeaveSameLane = Mathf.RoundToInt(Config.GetSettings().RoadSettings.DistanceBeforeIntersection / (Config.GetSettings().VehicleSettings.SafetyGap + Config.GetSettings().VehicleSettings.VehicleLength));
}
