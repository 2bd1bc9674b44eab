using UnityEngine;

/// <summary>
/// Special version of the conflict point that allows for a single first reservation to allow the leaving driver to overtake others.
/// Only applies for single edge conflict points and higher speed state.
/// </summary>
public class FirstConflictPoint : ConflictPoint
{
    /// <summary>
    /// Speed of approach.
    /// </summary>
    private float initialSpeed;
    /// <summary>
    /// Holds the most recently registered driver: its speed before the point, final speed, wait
    /// after the change, arrival time, acceleration and half length. Later drivers are checked
    /// against it.
    /// </summary>
    private (float, float, float, float, float, float)? savedInfo;

    /// <summary>
    /// Gets the special slow down speed. If <c>null</c>, then no additional slow down will be used.
    /// </summary>
    public float? SavedSpecialSlowDownSpeed { get; private set; }

    /// <summary>
    /// Constructor.
    /// </summary>
    /// <param name="additionalVehicleLengthBuffer">Multiplier for the buffer in ArtificialDriver.SafetyGap.</param>
    public FirstConflictPoint(float additionalVehicleLengthBuffer) : base(true, additionalVehicleLengthBuffer)
    {
    }

    /// <summary>
    /// Finds a window for arrival - a time of arrival and a speed needed to do it.
    /// Also determines if the additional speed change will be used.
    /// </summary>
    /// <param name="initialSpeed">Speed at start.</param>
    /// <param name="initialTime">Time at start.</param>
    /// <param name="minSpeed">Minimum speed allowed in the intersection. Only have effect when slowing down for a conflict.</param>
    /// <param name="maxSpeed">Maximum speed allowed in the intersection. Limits the speed of an accelerating vehicle. Can not exceed the intersection limit.</param>
    /// <param name="controller">Vehicle controller.</param>
    /// <param name="distanceFromPreviousPoint">Distance needed to travel from previous point to this point (the start point for the first conflict point).</param>
    /// <param name="previousHalfVehicleBufferLength">The numbers that should have been subtracted from the distance if we ignored slowing down.
    /// Without this the driver would have to slow down even though the conflict point is quite far and it is possible to either accelerate or pass at constant speed,
    /// and it perceives a collapsed 0 or 1 length slow down as impossible to do, even though we are at a very very end of previous conflict point/entry/edge.</param>
    /// <returns>A <c>WindowFoundInfo</c> that represents arrival info if a window was found, else it returns <c>WindowNotFoundInfo</c> with time that needs to be added to <c>initialTime</c> for another attempt.</returns>
    public override WindowInfo FindWindow(float initialSpeed, float initialTime, float minSpeed, float maxSpeed, VehicleController controller, float distanceFromPreviousPoint, float previousHalfVehicleBufferLength)
    {
        // Kept so AddDriver can store the approach speed of the driver that registers next.
        this.initialSpeed = initialSpeed;
        // The plain window path never plans a special slowdown, so any earlier value is cleared.
        SavedSpecialSlowDownSpeed = null;
        // Just find the window, do not bother with special slow down
        WindowInfo conflictPointInfo = base.FindWindow(initialSpeed, initialTime, minSpeed, maxSpeed, controller, distanceFromPreviousPoint, previousHalfVehicleBufferLength);
        // If there is a window, check that it is fine, else return unchanged
        if (!(conflictPointInfo is WindowFoundInfo info && !IsPathWithoutCollisions(info, distanceFromPreviousPoint, initialSpeed, initialTime, controller)))
        {
            // Also returns windows that were not found, unchanged.
            return conflictPointInfo;
        }
        // Zero delay leaves the choice of the next attempt time to the caller.
        return new WindowNotFoundInfo(0);
    }

    /// <summary>
    /// Finds a window for arrival - a time of arrival and a speed needed to do it.
    /// Also determines if the additional speed change will be used.
    /// Notable differences is that it calculates the window for arrival after a speed change, which might contradict to where the car is now,
    /// or what is it approaching.
    /// </summary>
    /// <param name="initialSpeed">Speed at start.</param>
    /// <param name="initialTime">Time at start.</param>
    /// <param name="minSpeed">Minimum speed allowed in the intersection. Only have effect when slowing down for a conflict.</param>
    /// <param name="maxSpeed">Maximum speed allowed in the intersection. Limits the speed of an accelerating vehicle. Can not exceed the intersection limit.</param>
    /// <param name="controller">Vehicle controller.</param>
    /// <param name="distanceFromPreviousPoint">Distance needed to travel from previous point to this point (the start point for the first conflict point).</param>
    /// <param name="arrivalStartTime">Time after which the vehicle must have arrived at this point.</param>
    /// <param name="previousHalfVehicleBufferLength">The numbers that should have been subtracted from the distance if we ignored slowing down.
    /// Without this the driver would have to slow down even though the conflict point is quite far and it is possible to either accelerate or pass at constant speed,
    /// and it perceives a collapsed 0 or 1 length slow down as impossible to do, even though we are at a very very end of previous conflict point/entry/edge.</param>
    /// <returns>A <c>WindowFoundInfo</c> that represents arrival info if a window was found, else it returns <c>WindowNotFoundInfo</c> with time that needs to be added to <c>initialTime</c> for another attempt.</returns>
    public override WindowInfo FindWindowForTime(float initialSpeed, float initialTime, float minSpeed, float maxSpeed, VehicleController controller, float distanceFromPreviousPoint, float arrivalStartTime, float previousHalfVehicleBufferLength)
    {
        // The stored approach speed belongs to whichever call ran last, so AddDriver must follow
        // the matching call.
        this.initialSpeed = initialSpeed;
        // Cleared so a failed base search doesn't leave an earlier driver's slowdown speed.
        SavedSpecialSlowDownSpeed = null;
        // Just find the window, do not bother with special slow down
        WindowInfo conflictPointInfo = base.FindWindowForTime(initialSpeed, initialTime, minSpeed, maxSpeed, controller, distanceFromPreviousPoint, arrivalStartTime, previousHalfVehicleBufferLength);
        // If there is no window, return it
        if (conflictPointInfo is WindowNotFoundInfo)
        {
            // The special slowdown is only worked out on top of a window that was found.
            return conflictPointInfo;
        }
        // Detailed calculation for additional slow down
        // Constant speed distance
        float speedFreeDistance = controller.HalfVehicleLength * vehicleLengthBuffer;
        // Distance traveled using speed change mechanics
        float speedDistance = distanceFromPreviousPoint - speedFreeDistance;
        // The cast can't fail because the not-found case returned above.
        WindowFoundInfo windowInfo = (WindowFoundInfo) conflictPointInfo;
        // Arrival time
        arrivalStartTime = windowInfo.ArrivalTime - speedFreeDistance / windowInfo.FinalSpeed;
        // Total time
        float cumulativeTime = arrivalStartTime - initialTime;
        // Acceleration in mps
        float acceleration = controller.Acceleration;
        // Brake Decleration in mps
        float brakeDeceleration = controller.BrakeDeceleration;
        // Highest speed reachable by accelerating over the distance, capped at the intersection max speed
        float alternativeFinalSpeed = Mathf.Min(Mathf.Sqrt(initialSpeed * initialSpeed + 2 * speedDistance * acceleration), maxSpeed);
        // Root coefficients
        float squareCoefficient = acceleration + brakeDeceleration,
               linearCoefficient = -2 * alternativeFinalSpeed * (acceleration + brakeDeceleration),
                constantCoefficient = brakeDeceleration * alternativeFinalSpeed * alternativeFinalSpeed +
                    acceleration * (-initialSpeed * initialSpeed + 2 * (alternativeFinalSpeed * initialSpeed + brakeDeceleration * (speedDistance - cumulativeTime * alternativeFinalSpeed)));
        // The same equation is solved again below; a non-empty result means a
        // brake-then-accelerate profile reaching alternativeFinalSpeed on time exists.
        if (Utility.SolveQuadraticEquation(squareCoefficient, linearCoefficient, constantCoefficient).Length != 0)
        {
            // Apply the larger solution - the speed to slow down to
            float[] roots = Utility.SolveQuadraticEquation(squareCoefficient, linearCoefficient, constantCoefficient);
            // Takes the larger root, assuming ascending root order.
            float slowDownSpeed = roots[roots.Length - 1];
            // A negative solution means the vehicle has to come to a full stop
            if (slowDownSpeed < 0)
            {
                // Slow down to a stop
                slowDownSpeed = 0;
                // Spent time braking
                float timeForSpeedChange = initialSpeed / brakeDeceleration;
                // Distance traveled when braking
                float slowDownDistance = initialSpeed / 2 * timeForSpeedChange;
                // Left distance after braking
                float leftOverDistance = speedDistance - slowDownDistance;
                // Braking to a stop would overrun the point, so the base window stands.
                if (leftOverDistance < 0)
                {
                    return IsPathWithoutCollisions(windowInfo, distanceFromPreviousPoint, initialSpeed, initialTime, controller) ? windowInfo : new WindowNotFoundInfo(0);
                }
                float leftOverSpeed = Mathf.Sqrt(2 * leftOverDistance * acceleration);
                // Cap speed at max speed of intersection;
                if (leftOverSpeed > alternativeFinalSpeed)
                {
                    // Capped so the restart never exceeds the speed reachable in the first place.
                    leftOverSpeed = alternativeFinalSpeed;
                }
                // Time spent speeding up again
                float speedChangeWait = leftOverSpeed / acceleration;
                // Distance traveled during this new speed change
                float speedUpDistance = leftOverSpeed / 2 * speedChangeWait;
                // New left over distance
                leftOverDistance -= speedUpDistance;
                // Keeps the time after the speed change separate from the whole time to arrival.
                float totalTimeSpentTravelingToConflict;
                float timeToArrival;
                // Positive means a cruise remains after speeding up again; otherwise only the
                // half-buffer is crossed.
                if (leftOverDistance > 0)
                {
                    // Using time formula with final speed being the reached one
                    totalTimeSpentTravelingToConflict = (leftOverDistance + speedFreeDistance) / leftOverSpeed;
                    timeToArrival = cumulativeTime + speedFreeDistance / leftOverSpeed;
                }
                else
                {
                    totalTimeSpentTravelingToConflict = speedFreeDistance / leftOverSpeed;
                    timeToArrival = cumulativeTime + totalTimeSpentTravelingToConflict;
                }
                // Wait before the slow down is what remains of the time to arrival
                float waitTimeBeforeSpeedChange = timeToArrival - timeForSpeedChange - speedChangeWait - totalTimeSpentTravelingToConflict;
                // A slowdown speed of zero marks a full stop before speeding up again.
                SavedSpecialSlowDownSpeed = slowDownSpeed;
                // Create final window
                conflictPointInfo = new WindowFoundInfo(leftOverSpeed, waitTimeBeforeSpeedChange, totalTimeSpentTravelingToConflict, initialTime + timeToArrival);
            }
            else
            {
                // Time spent slowing down
                float timeForSpeedChange = (initialSpeed - slowDownSpeed) / brakeDeceleration;
                // Time we will spend going back from window final speed
                float waitTimeToGetBackToMaxSpeed = ((alternativeFinalSpeed - slowDownSpeed) / acceleration);
                // Slow down wait - without change as we are slowing down
                float waitTimeBeforeSpeedChange = 0;
                // Time to arrival, relative to the initial time
                float timeToArrival = cumulativeTime + speedFreeDistance / alternativeFinalSpeed;
                // Time left after both speed changes
                float totalTimeSpent = timeToArrival - timeForSpeedChange - waitTimeToGetBackToMaxSpeed;
                // Stored for the path check below and for AddDriver, which uses it as the saved
                // approach speed.
                SavedSpecialSlowDownSpeed = slowDownSpeed;
                // Arrival is at alternativeFinalSpeed, reached after braking to the slowdown speed
                // and accelerating again.
                conflictPointInfo = new WindowFoundInfo(alternativeFinalSpeed, waitTimeBeforeSpeedChange, totalTimeSpent, initialTime + timeToArrival);
            }
        }
        else
        {
            // No solution leaves the base window unchanged.
            SavedSpecialSlowDownSpeed = null;
        }
        // Every found window, adjusted or not, is checked against the previous driver.
        if (!IsPathWithoutCollisions((WindowFoundInfo)conflictPointInfo, distanceFromPreviousPoint, initialSpeed, initialTime, controller))
        {
            // Zero delay signals a rejection without a suggested time shift.
            return new WindowNotFoundInfo(0);
        }
        return conflictPointInfo;
    }

    /// <summary>
    /// Checks if there is no collision on an arrival window.
    /// </summary>
    /// <param name="info">Information about arrival (speed, speed change wait, constant speed wait).</param>
    /// <param name="distanceFromPreviousPoint">Total distance from previous point.</param>
    /// <param name="initialSpeed">Initial speed before the previous distance.</param>
    /// <param name="initialTime">Time at start.</param>
    /// <param name="controller">Controller to calculate half vehicle length.</param>
    /// <returns><c>true</c> if there are no collisions. <c>false</c> if there are.</returns>
    private bool IsPathWithoutCollisions(WindowFoundInfo info, float distanceFromPreviousPoint, float initialSpeed, float initialTime, VehicleController controller)
    {
        // Nobody has registered since the last reset, so there is no one to overtake.
        if (savedInfo is null)
        {
            // The first driver after a reset is always accepted.
            return true;
        }
        (float savedInitialSpeed, float savedFinalSpeed, float savedWaitAfterSpeedChange, float savedArrivalTime, float acceleration, float passTime) = savedInfo.Value;
        // If this driver arrives no slower than the saved one, or no faster than the saved
        // approach speed, it can't catch up on the shared edge.
        bool noSpeedUpSituation = info.FinalSpeed >= savedFinalSpeed;
        if (noSpeedUpSituation || info.FinalSpeed <= savedInitialSpeed)
        {
            return true;
        }
        // Time for the saved driver to speed up from this driver's final speed to its own final
        // speed.
        float timeForNoSpeedUp = (savedFinalSpeed - info.FinalSpeed) / acceleration;
        float timeForInitialSpeed = savedArrivalTime - savedWaitAfterSpeedChange - timeForNoSpeedUp;
        // The saved driver has already passed the stretch where it could be caught by the time
        // this driver starts.
        if (initialTime > timeForInitialSpeed)
        {
            return true;
        }
        // Distance the saved driver covers in its acceleration and after-change phases, subtracted
        // to leave the stretch it travels at its initial speed.
        float distanceForNoSpeedUp = savedFinalSpeed * savedWaitAfterSpeedChange + (savedFinalSpeed + info.FinalSpeed) / 2 * timeForNoSpeedUp;
        // The gap also leaves room for the saved half length, the safety gap and this vehicle's
        // half length.
        float distanceForInitialSpeed = distanceFromPreviousPoint - distanceForNoSpeedUp - passTime - ArtificialDriver.SafetyGap - controller.HalfVehicleLength;
        float timeLeftForInitialSpeed = timeForInitialSpeed - initialTime;
        float travelledDistance = 0, currentSpeed = initialSpeed, reachedSpeed = initialSpeed;
        float waitInTime, waitOverrun;
        // Use saves for leaving driver
        if (SavedSpecialSlowDownSpeed.HasValue)
        {
            // Time spent slowing down
            float slowDownWait = (initialSpeed - SavedSpecialSlowDownSpeed.Value) / controller.BrakeDeceleration;
            // Braking alone would outlast the window, so no catch-up is possible.
            if (slowDownWait > timeLeftForInitialSpeed)
            {
                // Accepted without further checks.
                return true;
            }
            timeLeftForInitialSpeed -= slowDownWait;
            // Speed during slow down is average of the speeds
            float slowDownSpeed = (initialSpeed + SavedSpecialSlowDownSpeed.Value) / 2;
            travelledDistance += slowDownSpeed * slowDownWait;
            // Set values for distance tracking
            currentSpeed = SavedSpecialSlowDownSpeed.Value;
            reachedSpeed = currentSpeed;
        }
        // The initial-speed cruise is split at the end of the remaining time; whatever overruns it
        // moves into waitOverrun.
        waitInTime = info.WaitBeforeSpeedChange;
        waitOverrun = 0;
        if (info.WaitBeforeSpeedChange > timeLeftForInitialSpeed)
        {
            waitInTime = timeLeftForInitialSpeed;
            timeLeftForInitialSpeed = 0;
            waitOverrun = info.WaitBeforeSpeedChange - waitInTime;
        }
        else
        {
            timeLeftForInitialSpeed -= waitInTime;
        }
        // Distance covered while cruising at the tracked speed.
        travelledDistance += waitInTime * currentSpeed;
        // If some time is left over
        if (timeLeftForInitialSpeed > 0)
        {
            // The speed change toward the conflict speed is clipped to the time left.
            float speedDifference = info.FinalSpeed - currentSpeed;
            float speedChangeTime;
            // Accelerate if the conflict speed is higher, else slow down
            if (speedDifference > 0)
            {
                // Acceleration time required to reach the speed of the conflict
                speedChangeTime = speedDifference / controller.Acceleration;
            }
            else
            {
                // Slow down time required to reach the expected speed
                speedChangeTime = -speedDifference / controller.BrakeDeceleration;

            }
            // The target speed is only reached if the change fits in the remaining time.
            float speedAfterSpeedChange = info.FinalSpeed;
            // arrival wait will be done when the vehicle is still located in this edge
            if (speedChangeTime > timeLeftForInitialSpeed)
            {
                speedChangeTime = timeLeftForInitialSpeed;
                timeLeftForInitialSpeed = 0;
                // Left over speed - if the car does not reach desired speed
                if (speedDifference > 0)
                {
                    // Partial acceleration: the speed reached when time runs out.
                    speedAfterSpeedChange = currentSpeed + speedChangeTime * controller.Acceleration;
                }
                else
                {
                    // Partial braking: the speed reached when time runs out.
                    speedAfterSpeedChange = currentSpeed - speedChangeTime * controller.BrakeDeceleration;
                }
            }
            else
            {
                // The change completes inside the remaining time.
                timeLeftForInitialSpeed -= speedChangeTime;
            }
            // A linear speed change covers distance at the mean of its two speeds.
            float averageSpeed = (currentSpeed + speedAfterSpeedChange) / 2;
            travelledDistance += averageSpeed * speedChangeTime;
            // The speed actually reached becomes the starting point for the closing check.
            reachedSpeed = speedAfterSpeedChange;
            if (timeLeftForInitialSpeed > 0)
            {
                // Travel at constant speed while waiting for transit
                travelledDistance += timeLeftForInitialSpeed * info.FinalSpeed;
            }
        }
        // Approaching speed check.
        if (reachedSpeed > info.FinalSpeed)
        {
            // If faster than the conflict speed, the extra distance gained while the leader
            // accelerates away is compared below.
            float speedChangeTime = (reachedSpeed - info.FinalSpeed) / acceleration;
            if (waitOverrun > speedChangeTime)
            {
                // Both the follower's distance and the leader's allowance grow over the same
                // interval.
                travelledDistance += reachedSpeed * speedChangeTime;
                distanceForInitialSpeed += (info.FinalSpeed + reachedSpeed) / 2 * speedChangeTime;
            }
            else
            {
                // Speed of the leading vehicle after the remaining wait
                float speedSoonAfterInitial = info.FinalSpeed + acceleration * waitOverrun;
                // Keep the reached speed for the rest of the wait
                travelledDistance += reachedSpeed * waitOverrun;
                // Tracked distance
                distanceForInitialSpeed += (info.FinalSpeed + speedSoonAfterInitial) / 2 * waitOverrun;
                // Speed down where it needs to be
                float speedChangeTime2 = (reachedSpeed - speedSoonAfterInitial) / (acceleration + controller.BrakeDeceleration);
                // speed change curve final speed
                float finalSpeedCurve = speedSoonAfterInitial + acceleration * speedChangeTime2;
                // This vehicle brakes while the leader accelerates, and the two meet at a common
                // speed.
                travelledDistance += (reachedSpeed + finalSpeedCurve) / 2 * speedChangeTime2;
                // The leader's distance over the same meeting interval.
                distanceForInitialSpeed += (speedSoonAfterInitial + finalSpeedCurve) / 2 * speedChangeTime2;
            }
        }
        // Accepted only if this vehicle's distance never exceeds the leader's allowance.
        return travelledDistance <= distanceForInitialSpeed;
    }

    /// <summary>
    /// Registers a driver at a transit window.
    /// </summary>
    /// <param name="driver">Driver to register.</param>
    /// <param name="info">Info about its transit window.</param>
    public override void AddDriver(ArtificialDriver driver, WindowFoundInfo info)
    {
        // Registered in the base reservations first, then its profile is saved for later checks.
        base.AddDriver(driver, info);
        // The first field is the special slowdown speed when one was planned, otherwise the
        // recorded approach speed, taken from the latest FindWindow or FindWindowForTime call.
        savedInfo = (SavedSpecialSlowDownSpeed ?? initialSpeed, info.FinalSpeed, info.WaitAfterSpeedChange, info.ArrivalTime, driver.Controller.Acceleration, driver.Controller.HalfVehicleLength);
        // This will be used by other vehicles later.
    }

    /// <summary>
    /// Resets the point to initial state.
    /// </summary>
    public override void Reset()
    {
        base.Reset();
        // Clearing it makes the next driver skip the overtaking check.
        savedInfo = null;
    }
}
