using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Represents a point where movement paths intersect and the approach to it.
/// As this is implemented with reservations, the window for passage depends on the arrival speed.
/// </summary>
public class ConflictPoint
{
    /// <summary>
    /// When set, any reservation that begins after this vehicle's begin time also counts as a
    /// conflict, so on single-lane approaches a vehicle can't be placed ahead of one already booked
    /// to arrive later.
    /// </summary>
    private readonly bool afterSingleEdge;
    /// <summary>
    /// Stored as 1 plus the extra buffer, so it multiplies the half vehicle length directly; an
    /// extra buffer of 0.5 makes a 4 m half length occupy 6 m on each side of the point.
    /// </summary>
    protected readonly float vehicleLengthBuffer;
    public float VehicleLengthBuffer => vehicleLengthBuffer;
    /// <summary>
    /// Keyed by entering edge; GetDistanceFromPreviousPoint throws for an edge that was never added
    /// through AddPath.
    /// </summary>
    private readonly Dictionary<Edge, float> travelDistances = new Dictionary<Edge, float>();
    /// <summary>
    /// Each entry is a (begin, end) time interval of occupation; entries are appended in
    /// registration order and are not sorted by time.
    /// </summary>
    private readonly LinkedList<(float, float)> reservations = new LinkedList<(float, float)>();
    /// <summary>
    /// Maps each driver to its own list node so removal needs no search; a driver holds at most one
    /// reservation here, and adding it again overwrites the lookup while the earlier node stays in
    /// the list.
    /// </summary>
    private readonly Dictionary<ArtificialDriver, LinkedListNode<(float, float)>> reservationLookup = new Dictionary<ArtificialDriver, LinkedListNode<(float, float)>>();

    /// <summary>
    /// Constructor.
    /// </summary>
    /// <param name="afterSingleEdge">Set to true of all participating edges are single lane.</param>
    /// <param name="additionalVehicleLengthBuffer">Multiplier for the buffer in ArtificialDriver.SafetyGap.</param>
    public ConflictPoint(bool afterSingleEdge, float additionalVehicleLengthBuffer)
    {
        this.afterSingleEdge = afterSingleEdge;
        vehicleLengthBuffer = 1 + additionalVehicleLengthBuffer;
    }

    /// <summary>
    /// Gets the distance before the conflict point on a given single route.
    /// </summary>
    /// <param name="path">The edge to query against.</param>
    /// <returns>The distance needed to travel on the path before the conflict point.</returns>
    public float GetDistanceFromPreviousPoint(Edge path)
    {
        // Throws KeyNotFoundException when the edge does not pass through this point.
        return travelDistances[path];
    }

    /// <summary>
    /// Adds a path to the conflict point.
    /// </summary>
    /// <param name="path">The edge that enters this conflict point.</param>
    /// <param name="distance">The distance from the conflict point to the intersection entry.</param>
    public void AddPath(Edge path, float distance)
    {
        // Adding the same edge again replaces its distance rather than adding a second one.
        travelDistances[path] = distance;
    }

    /// <summary>
    /// This method finds the minimum speed to reach a certain position in a certain time.
    /// In case the vehicle can't make it arrive with that time, it fails and returns <c>false</c>.
    /// </summary>
    /// <param name="targetSpeed">Speed used.</param>
    /// <param name="controller">Controller used for calculations.</param>
    /// <param name="travelDistance">Distance left in the intersection.</param>
    /// <param name="travelTime">Time left to arrive.</param>
    /// <param name="initialSpeed">Initial speed of the vehicle.</param>
    /// There are two reasons why half of the vehicle length precreated at the start, not the end.
    /// First, the vehicle is placed with the center of the transform at the end of the edge, so by the time the function is called,
    /// we already progressed for length / 2.
    /// Second and more importantly it allows for a slow down to stop even if we are at the very end of the edge.
    /// As that slow down length is very tiny, then if we did not add the half we would be at the end,
    /// but on a conflict point, meaning that we just stop there which would be wrong.
    /// <param name="previousHalfVehicleBufferLength"><c>vehicleLength * vehicleLengthBuffer / 2</c> - will not be subtracted when the vehicle has to come to a complete stop anyways.</param>
    /// <returns><c>true</c> if it was possible to find speed for the specified conditions. <c>false</c> otherwise.</returns>
    private bool CalculateSpeed(out float targetSpeed, VehicleController controller, float travelDistance, float travelTime, float initialSpeed, float previousHalfVehicleBufferLength)
    {
        // First try to check if it is possible to speed up enough to make it in time.
        float acceleration = controller.Acceleration, brakeDeceleration = controller.BrakeDeceleration;
        // First pass solves for the end speed of constant acceleration followed by cruising at
        // that speed, so the distance is covered in exactly travelTime.
        float squareCoefficient, linearCoefficient, constantCoefficient;
        float[] solutions;
        // speed * speed / (2 * acceleration) + speed * time - travelTime * initialSpeed - initialSpeed * initialSpeed / (2 * acceleration) - travelDistance = 0
        squareCoefficient = 1 / (2 * acceleration);
        // Worked example: acceleration 2, travelTime 5, initialSpeed 4 gives linear coefficient
        // -7.
        linearCoefficient = -1 * (travelTime + initialSpeed / acceleration);
        constantCoefficient = initialSpeed * initialSpeed / (2 * acceleration) + travelDistance;
        // Solutions are used in order, the last being the larger, so SolveQuadraticEquation is
        // taken to return roots in ascending order.
        solutions = Utility.SolveQuadraticEquation(squareCoefficient, linearCoefficient, constantCoefficient);
        // In case there are solutions (0 = no solution, 1 = tangent, 2 = 2 solutions)
        if (solutions.Length != 0)
        {
            // Take the larger solution, pick the larger value if there are two
            targetSpeed = solutions[solutions.Length - 1];
            // A root below the initial speed means speeding up can't meet the time, so the braking
            // branch is tried next.
            if (targetSpeed >= initialSpeed)
            {
                // A speed above the intersection limit can still be returned; the caller caps it.
                return true;
            }
        }
        // OtherwiseIf slowing down will be required, just subtract the buffer because we do not need the buffer while slowing down
        travelDistance -= previousHalfVehicleBufferLength;
        // If the distance left is lesser than half the vehicle length, but speed should be lowered (because the previous check failed)
        if (travelDistance < 0)
        {
            // Impossible to calculate speed, notify and return NaN
            targetSpeed = float.NaN;
            // The half-buffer length already exceeds the remaining distance, so no braking profile
            // fits.
            return false;
        }
        // Subtract the vehicle length part (number) from the time left
        travelTime -= previousHalfVehicleBufferLength / initialSpeed;
        // Since the time will change, do the same as just above.
        squareCoefficient = 1 / (2 * brakeDeceleration);
        // Second pass models braking to targetSpeed and then cruising, with the half-buffer
        // already covered at initial speed.
        linearCoefficient = travelTime - initialSpeed / brakeDeceleration;
        constantCoefficient = initialSpeed * initialSpeed / (2 * brakeDeceleration) - travelDistance;
        // Dividing by initialSpeed above yields infinity or NaN when the vehicle stands still, and
        // the solve then finds no valid root.
        solutions = Utility.SolveQuadraticEquation(squareCoefficient, linearCoefficient, constantCoefficient);
        // then the stopping time is irrelevant
        if (solutions.Length != 0)
        {
            // Pick the smaller solution. There can not be any greater than zero solutions.
            targetSpeed = solutions[0];
            // But it must be lesser that initial speed and greater than zero.
            if (targetSpeed < initialSpeed && targetSpeed > 0)
            {
                // Zero is excluded, so a profile that needs a full stop is reported as a failure.
                return true;
            }
        }
        // If this point is reached, the speed could not be calculated, notify it.
        targetSpeed = float.NaN;
        // Callers must handle NaN whenever false is returned.
        return false;
    }

    /// <summary>
    /// Finds a window for arrival - a time of arrival and a speed needed to do it.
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
    public virtual WindowInfo FindWindow(float initialSpeed, float initialTime, float minSpeed, float maxSpeed, VehicleController controller, float distanceFromPreviousPoint, float previousHalfVehicleBufferLength)
    {
        // Speed change location is if the speed change, speed change happens exactly at the beginning of linear speed change function
        float waitBeforeSpeedChange, speed, timeToArrival, time;
        // Case 1: if desired speed equals initial speed, no speed changes are required
        if (initialSpeed == maxSpeed)
        {
            // No changes are needed.
            waitBeforeSpeedChange = 0;
            // With zero initial speed the division below yields infinity, so a stationary vehicle
            // reaches no finite time here when maxSpeed is also zero.
            speed = maxSpeed;
            // The whole distance is covered at unchanged speed.
            timeToArrival = distanceFromPreviousPoint / initialSpeed;
            time = timeToArrival;
        }
        // Case 2: Initial speed is smaller than destination's - speed up
        // This also works for configured car that can't speed up because it might be able to cross the intersection without speeding
        else if (initialSpeed < maxSpeed)
        {
            // No changes before are needed
            waitBeforeSpeedChange = 0;
            // Distance to travel using speed change
            float distance = distanceFromPreviousPoint - controller.HalfVehicleLength * vehicleLengthBuffer;
            // In case the vehicle is very few centimeters, or arrives in the conflict point
            if (distance < 0)
            {
                // Standard behaviour
                speed = initialSpeed;
                // Remaining distance is shorter than the half-buffer, so no speed change is
                // planned and the current speed is kept.
                timeToArrival = distanceFromPreviousPoint / speed;
                // Here time equals the full travel time, whereas in the other branches it is only
                // the post-change part.
                time = timeToArrival;
            }
            else
            {
                // Standard behaviour
                // 0 = t*t*initialSpeed*initialSpeed/(2*acceleration) + 2*initialSpeed*t - distanceFromPreviousPoint
                float speedUpTime = Utility.SolveQuadraticEquation(controller.Acceleration, 2 * initialSpeed, -2 * distance)[0];
                // Speed = initial speed + acceleration * t
                speed = initialSpeed + controller.Acceleration * speedUpTime;
                // Intersection's speed limit overstepped
                if (speed > maxSpeed)
                {
                    // End speed is equal to destination speed
                    speed = maxSpeed;
                    // Time spent speeding up
                    speedUpTime = (speed - initialSpeed) / controller.Acceleration;
                    // Distance traveled during speeding up
                    float distanceTraveled = (initialSpeed + speed) / 2 * speedUpTime;
                    // Remaining distance calculated
                    float remainingDistance = distanceFromPreviousPoint - distanceTraveled;
                    // Time added after speed change after converting to seconds
                    float timeAfterSpeedChange = remainingDistance / speed;
                    // Total time since start based on accelerating time and remaining time
                    timeToArrival = speedUpTime + timeAfterSpeedChange;
                    // Total time (absolute)
                    time = timeAfterSpeedChange;
                }
                else
                {
                    // Intersection's speed limit not overstepped
                    // Distance traveled at the controller's speed
                    float constantSpeedDistance = controller.HalfVehicleLength * vehicleLengthBuffer;
                    // Time added after speed change after converting to seconds
                    // Pass time equals travel distance/travel speed
                    float constantSpeedTime = constantSpeedDistance / speed;
                    // Total time since start based on accelerating time and remaining time
                    timeToArrival = speedUpTime + constantSpeedTime;
                    // Total time (absolute)
                    time = constantSpeedTime;
                }
            }
        }
        // Case 3: Initial speed is larger than the controller's desired speed - speed down
        // This requires additional calculations, the standard generation formulas would ignore intersection its speed
        // So formulas would authorize constant speed when actually the vehicle needs to slow down, as the speed change would be at a very end of an edge (or previous conflict point)
        else
        {
            // Remove half of the vehicle buffer length as the hitbox will start to line up with the waypoint at full speed, but only as soon as it reaches max speed.
            float adjustedNoSlowdownDistance = distanceFromPreviousPoint - previousHalfVehicleBufferLength;
            // Travel time at initial, not adjusted distance
            float decelerationTime = (initialSpeed - maxSpeed) / controller.BrakeDeceleration;
            // Distance needed to slow down
            float decelerationDistance = (initialSpeed + maxSpeed) / 2 * decelerationTime;
            // If slowdown will be recquired
            float distanceAfterSlowdown = adjustedNoSlowdownDistance - decelerationDistance;
            // Example: initial 20, max 10, deceleration 5 gives 2 s and 30 m of braking, so at
            // least 30 m beyond the half-buffer is required.
            if (distanceAfterSlowdown < 0)
            {
                // Thrown rather than returning WindowNotFoundInfo, since no later start time can
                // make the slowdown fit.
                throw new ArgumentException("Impossible for a car to slow down to max speed in intersection. This was caused by bad design in generating.");
            }
            // Travel time before decelerating (initial speed)
            waitBeforeSpeedChange = distanceAfterSlowdown / initialSpeed;
            speed = maxSpeed;
            // Arrival is reached when braking ends; the remaining half-buffer length is not added
            // to this time.
            timeToArrival = waitBeforeSpeedChange + decelerationTime;
            // Zero time after the change means arrival coincides with reaching maxSpeed.
            time = 0;
        }
        // Calculate time or arrival
        float arrivalTime = initialTime + timeToArrival;
        // If there is no conflict, return the values as is.
        if (IsWindowWithoutCollisions(out float newStartTime, arrivalTime, speed, controller))
        {
            return new WindowFoundInfo(speed, waitBeforeSpeedChange, time, arrivalTime);
        }
        // Else, recursively call window, but with a start time added
        return FindWindowForTime(initialSpeed, initialTime, minSpeed, maxSpeed, controller, distanceFromPreviousPoint, newStartTime + AutonomousIntersection.SmallTimeBuffer, previousHalfVehicleBufferLength);
    }

    /// <summary>
    /// Finds a window for arrival - a time of arrival and a speed needed to do it.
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
    /// <returns>A <c>WindowFoundInfo</c> that represents arrival info if a window was found, else it returns <c>WindowNotFound</c> with time that needs to be added to <c>initialTime</c> for another attempt.</returns>
    public virtual WindowInfo FindWindowForTime(float initialSpeed, float initialTime, float minSpeed, float maxSpeed, VehicleController controller, float distanceFromPreviousPoint, float arrivalStartTime, float previousHalfVehicleBufferLength)
    {
        // All outputs are assigned on every path out of the loop below, which the compiler
        // requires before the final return.
        float waitBeforeSpeedChange, finalSpeed, timeToArrival, time, arrivalTime;
        // Fully calculate the speed available at this time using the new distance we can use to slow down
        float constantSpeedDistance = controller.HalfVehicleLength * vehicleLengthBuffer;
        // The last half-buffer length before the point is always crossed at final speed, so only
        // the rest is available for changing speed.
        float distanceFromEntry = distanceFromPreviousPoint - constantSpeedDistance;
        // If there is no point in slowing down, use constant speed on the current speed.
        if (distanceFromEntry < 0)
        {
            // Standard behaviour, arriving at end speed.
            time = initialTime + distanceFromPreviousPoint / initialSpeed;
            // Pass time, if supposed to arrive exactly in arrival start time
            float noSpeedPassTime = constantSpeedDistance / initialSpeed;
            // The window's front edge (arrival minus pass time) must not begin before the allowed
            // start.
            if (time - noSpeedPassTime >= arrivalStartTime)
            {
                // Calculate window without collision. If there is no window, this will be false
                if (IsWindowWithoutCollisions(out arrivalStartTime, time, initialSpeed, controller))
                {
                    // Return window info if there is no collision
                    return new WindowFoundInfo(initialSpeed, 0, time - initialTime, time);
                }
            }
            // Add time difference to time at start for another window finding attempt
            return new WindowNotFoundInfo(arrivalStartTime - time + noSpeedPassTime);
        }
        // acceleration + brakeDeceleration is used multiple times, so it saves a little bit of time to store those values in other variables
        float acceleration = controller.Acceleration, brakeDeceleration = controller.BrakeDeceleration;
        // Each failed collision check moves the earliest arrival past the conflicting reservation
        // plus SmallTimeBuffer and repeats; this ends only when a window is free or a
        // WindowNotFoundInfo is returned.
        while (true)
        {
            // Set time that needs to be taken into account.
            float availableTime = arrivalStartTime - initialTime;
            // Calculate speed that needs to braked to to arrive at the available time
            // Speed that will be used at the end of the straight line.
            // Try to calculate the speed, normal or frist try.
            if (!CalculateSpeed(out finalSpeed, controller, distanceFromEntry, availableTime, initialSpeed, previousHalfVehicleBufferLength))
            {
                // If previous attempt failed, we must add the left overs 
                if (distanceFromEntry < previousHalfVehicleBufferLength)
                {
                    // If this is literally zero, then there is no point in calculating for no speed change because it happened previously. This has to be a case similar to the previous if statement, where we reach the conflict with nearly 0 distance.
                    return new WindowNotFoundInfo((arrivalStartTime - (initialTime + distanceFromEntry / initialSpeed)));
                }
                // Subtract the vehicle buffer and try again
                distanceFromEntry -= previousHalfVehicleBufferLength;
                // Roots give the time to brake to a full stop within the remaining distance, used
                // to tell the caller how much later to try.
                float[] roots = Utility.SolveQuadraticEquation(brakeDeceleration, -2 * initialSpeed, 2 * distanceFromEntry);
                // No root means the vehicle can't stop within the distance.
                if (roots.Length == 0)
                {
                    throw new ArgumentException("Vehicle should be able to slow down to any speed but still cannot find a window for it to pass.");
                }
                // The returned delay is measured from arriving after the half-buffer and the full
                // stop.
                return new WindowNotFoundInfo((arrivalStartTime - (initialTime + previousHalfVehicleBufferLength / initialSpeed + roots[roots.Length - 1])));
            }
            else if (finalSpeed > maxSpeed)
            {
                // If speeding In case the car is supposed to slow down, but it can not even if we are at full speed for intersection.
                // Remove buffer size
                distanceFromEntry -= previousHalfVehicleBufferLength;
                // Time spent crossing the half-buffer length at the initial speed before braking
                // starts.
                float bufferCrossingTime = previousHalfVehicleBufferLength / initialSpeed;
                availableTime -= bufferCrossingTime;
                // Assign the max speed for the intersection because we will be at max speed for the intersection.
                finalSpeed = maxSpeed;
                // Arrival time - Time by end of speed change - distance traveled at destination speed - buffer length adaptarion + buffer delay;
                // The profile is to cruise at the initial speed, brake to maxSpeed, then cruise;
                // this is the first cruise duration solved from that distance and time.
                waitBeforeSpeedChange =
                                             - (initialSpeed + finalSpeed) / (2 * brakeDeceleration) // (+) on low initialSpeed
                                                            - availableTime * finalSpeed / (initialSpeed - finalSpeed) // (-) on low intialSpeed (division by number closer to 0, as the speed difference is small when final Speed is higher)
                                                                                  + finalSpeed / brakeDeceleration + distanceFromEntry / (initialSpeed - finalSpeed) // (+) on low initialSpeed (because of the division logic above alonside distanceFromEntry as a very small number)
                                                                                                                                                     + bufferCrossingTime;
                float waitTimeAtSpeedChange = (initialSpeed - finalSpeed) / brakeDeceleration;
                // Distance left
                timeToArrival = bufferCrossingTime + availableTime + constantSpeedDistance / finalSpeed;
                // The braking duration is taken out so that time holds only the constant-speed
                // part after the change.
                time = timeToArrival - waitBeforeSpeedChange - waitTimeAtSpeedChange;
            }
            else if (initialSpeed < finalSpeed && finalSpeed < maxSpeed)
            {
                // If we are at speed up state, using the previous logic without half the buffer length will be incorrect. In fact, value would be smaller than zero.
                // Setup coefficients
                float squareCoefficient = 1, linearCoefficient = -2 * initialSpeed, constantCoefficient = initialSpeed * initialSpeed + initialSpeed * availableTime * 2 * acceleration - 2 * acceleration * distanceFromEntry;
                // As this formula finds only one root and
                finalSpeed = Utility.SolveQuadraticEquation(squareCoefficient, linearCoefficient, constantCoefficient)[0];
                // The solve may exceed the limit, so it is capped and the profile recomputed.
                if (finalSpeed > maxSpeed)
                {
                    // As the calculated speed is greater than the true speed, case 2 applies.
                    finalSpeed = maxSpeed;
                    // Time required to speed up
                    float timeAtSpeedChange = (finalSpeed - initialSpeed) / acceleration;
                    // Distance traveled during speeding up
                    float distanceMidway = (initialSpeed + finalSpeed) / 2 * timeAtSpeedChange;
                    // Calcualated as the distance spent speeding up, then traveling at max speed to conflict point after speeding up.
                    // The denominator is negative because final speed exceeds initial speed.
                    waitBeforeSpeedChange = (distanceFromEntry - distanceMidway - finalSpeed * (availableTime - timeAtSpeedChange)) / (initialSpeed - finalSpeed);
                    // timeToArrival is easy, it's the time before in addition to time traveled at constant speed
                    timeToArrival = availableTime + constantSpeedDistance / finalSpeed;
                    // time is the timeToArrival time subtracted by waitBeforeSpeedChange time
                    time = timeToArrival - waitBeforeSpeedChange - timeAtSpeedChange;
                }
                else
                {
                    // In this case we can travel at this speed just fine.
                    // Calculate time needed to speed up on this limited speed.
                    float timeAtSpeedChange = (finalSpeed - initialSpeed) / acceleration;
                    // Negative wait before speed change becuase the speed change happens before this point
                    waitBeforeSpeedChange = availableTime - timeAtSpeedChange;
                    // Arrival window is calculated by adding the travel time at the final speed to the available time - distance at speed change stays the same after the speed change
                    timeToArrival = availableTime + constantSpeedDistance / finalSpeed;
                    // Time is a simple calculation as we travel at max speed
                    time = constantSpeedDistance / finalSpeed;
                }
                // Else, we have sped up to within speed limit
            }
            else
            {
                // If the vehicle must slow down
                // Some calculations will be necessary
                // Slow down from initial speed to final speed - same as in case 3 above
                // But we might not be able to slow down enough, so return without further calculations.
                if (finalSpeed < minSpeed)
                {
                    // Speed change time
                    float slowDownTime = (initialSpeed - minSpeed) / brakeDeceleration;
                    // Speed change distance
                    float slowDownDistance = (initialSpeed + minSpeed) / 2 * slowDownTime;
                    // Distance traveled after
                    float leftOverDistance = (distanceFromEntry - previousHalfVehicleBufferLength - slowDownDistance) / minSpeed;
                    // Even braking to minSpeed arrives too early; the return value is how much
                    // later the start must be shifted.
                    return new WindowNotFoundInfo(arrivalStartTime - (initialTime + previousHalfVehicleBufferLength / initialSpeed + slowDownTime + leftOverDistance));
                }
                // By end of speed change - speed should be same as specified by time of arrival
                timeToArrival = availableTime + constantSpeedDistance / finalSpeed;
                // Speed difference
                float speedDifference = finalSpeed - initialSpeed;
                // If acceleration is required after slowing down
                if (speedDifference < 0)
                {
                    // Slow down like above, this time to speed up and keep up with the arrival window
                    // Only when vehicle is supposed to arrive under max speed for intersection
                    // Speed change wait time
                    waitBeforeSpeedChange = previousHalfVehicleBufferLength / initialSpeed;
                    // Speed change time
                    float waitTimeAtSpeedChange = -speedDifference / brakeDeceleration;
                    // The half-buffer is crossed at initial speed before braking, so it is counted
                    // as the wait before the change.
                    time = timeToArrival - waitBeforeSpeedChange - waitTimeAtSpeedChange;
                }
                else
                {
                    // Only base case needed - no speed change required after
                    // Can not have hit the waypoint
                    // Speed change wait time
                    waitBeforeSpeedChange = 0;
                    // Speed change time
                    float waitTimeAtSpeedChange = speedDifference / acceleration;
                    // No wait before the change, so the whole available time less the change time
                    // is spent at final speed.
                    time = timeToArrival - waitTimeAtSpeedChange;
                }
            }
            // Calculate the absolute time of arrival and check it for collisions.
            arrivalTime = initialTime + timeToArrival;
            // On failure arrivalStartTime receives the end of the conflicting reservation, which
            // becomes the new earliest arrival.
            if (IsWindowWithoutCollisions(out arrivalStartTime, arrivalTime, finalSpeed, controller))
            {
                // The window is only registered later through AddDriver.
                break;
            }
            // If there is a collision, add some time and retry to find a window
            arrivalStartTime += AutonomousIntersection.SmallTimeBuffer;
            // The braking branches reduce distanceFromEntry, so it is restored before every retry.
            distanceFromEntry = distanceFromPreviousPoint - constantSpeedDistance;
        }
        // The arrival time is absolute, the waits are relative
        return new WindowFoundInfo(finalSpeed, waitBeforeSpeedChange, time, arrivalTime);
    }

    /// <summary>
    /// Checks if there is no collision on an arrival window.
    /// </summary>
    /// <param name="newStartTime">Output value that receives the end of the conflicting reservation. If no collisions occur, return will be true and this will be the begin time of the passage.
    /// This value, minus half vehicle length on passage time (<c>controller</c>'s parameter) divided by final speed (<c>finalSpeed</c>'s parameter) is the lower bound of the time of arrival for another attempt.</param>
    /// <param name="arrivalTime">Time of arrival.</param>
    /// <param name="finalSpeed">Speed after arrival.</param>
    /// <param name="controller">Vehicle controller to acquire size.</param>
    /// <returns><c>true</c> if there is no collision. <c>false</c> if there's a collision.</returns>
    private bool IsWindowWithoutCollisions(out float newStartTime, float arrivalTime, float finalSpeed, VehicleController controller)
    {
        // The occupation interval is centered on arrival with a half-width of the buffered half
        // length at final speed; 3 m at 10 m/s gives ±0.3 s. Zero speed gives an infinite width.
        float passTime = controller.HalfVehicleLength * vehicleLengthBuffer / finalSpeed;
        // Example: arrival 12 s with pass time 0.3 s occupies 11.7 s to 12.3 s.
        float beginTime = arrivalTime - passTime, endTime = arrivalTime + passTime;
        // Returns on the first conflict found in insertion order, not on the latest-ending one.
        foreach ((float, float) reservation in reservations)
        {
            (float beginTime2, float endTime2) = reservation;
            // If there is an overlap between two conditions
            if (beginTime >= beginTime2 && beginTime < endTime2 || endTime > beginTime2 && endTime <= endTime2 || beginTime < beginTime2 && endTime > endTime2 || afterSingleEdge && beginTime < beginTime2)
            {
                // Assign the conflicting value
                newStartTime = endTime2;
                // Do not continue to check for conflicts with the seccond reservation, because we already know it will collide with the first one.
                return false;
            }
        }
        // Assign the begin time if no collisions occur
        newStartTime = beginTime;
        // With no conflict the output is the begin time, not an end time.
        return true;
    }

    /// <summary>
    /// Registers a driver at a transit window.
    /// </summary>
    /// <param name="driver">Driver to register.</param>
    /// <param name="info">Info about its transit window.</param>
    public virtual void AddDriver(ArtificialDriver driver, WindowFoundInfo info)
    {
        // Must match the interval computed in IsWindowWithoutCollisions, or the reserved and
        // checked windows diverge.
        float passTime = driver.Controller.HalfVehicleLength * vehicleLengthBuffer / info.FinalSpeed;
        // Thanks to this, the value is like a queue with sorted items.
        reservations.AddLast((info.ArrivalTime - passTime, info.ArrivalTime + passTime));
        // A driver added twice loses the lookup to its first node, and RemoveDriver then leaves
        // that node in the list.
        reservationLookup[driver] = reservations.Last;
    }

    /// <summary>
    /// Unregisters a driver from the reservations.
    /// </summary>
    /// <param name="driver">Driver to unregister.</param>
    public virtual void RemoveDriver(ArtificialDriver driver)
    {
        // Throws KeyNotFoundException if the driver was never added.
        reservations.Remove(reservationLookup[driver]);
        reservationLookup.Remove(driver);
    }

    /// <summary>
    /// Resets the point to initial state.
    /// </summary>
    public virtual void Reset()
    {
        // Simply clear the data
        reservations.Clear();
        // Both collections are cleared together so the lookup never refers to a node outside the
        // list.
        reservationLookup.Clear();
    }

    /// <summary>
    /// Represents information about found windows.
    /// </summary>
    public abstract class WindowInfo
    {
        /// <summary>
        /// Custom constructor to make people unable to create object instances.
        /// </summary>
        protected WindowInfo() { }
    }

    /// <summary>
    /// Represents information about found windows.
    /// </summary>
    public class WindowFoundInfo: WindowInfo
    {
        /// <summary>
        /// Gets final speed at this conflict point.
        /// </summary>
        public float FinalSpeed { get; }

        /// <summary>
        /// Gets time to wait before the speed change.
        /// </summary>
        public float WaitBeforeSpeedChange { get; }

        /// <summary>
        /// Gets time to travel after the speed change.
        /// </summary>
        public float WaitAfterSpeedChange { get; }

        /// <summary>
        /// Gets exact time of arrival after full speed change. For internal purposes.
        /// </summary>
        public float ArrivalTime { get; }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="finalSpeed">Arrival speed.</param>
        /// <param name="waitBeforeSpeedChange">Travel time needed to reach the speed change.</param>
        /// <param name="waitAfterSpeedChange">Time needed to travel after the speed change.</param>
        /// <param name="arrivalTime">Exact time of the arrival.</param>
        public WindowFoundInfo(float finalSpeed, float waitBeforeSpeedChange, float waitAfterSpeedChange, float arrivalTime)
        {
            // Every property is read-only, so a window can't change after it is built.
            FinalSpeed = finalSpeed;
            WaitBeforeSpeedChange = waitBeforeSpeedChange;
            WaitAfterSpeedChange = waitAfterSpeedChange;
            ArrivalTime = arrivalTime;
        }
    }

    /// <summary>
    /// Represents information when a window was not found.
    /// </summary>
    public class WindowNotFoundInfo: WindowInfo
    {
        /// <summary>
        /// Gets needed changed in time. Should be added to initial time for a later attempt.
        /// </summary>
        public float NeededTimeChange { get; }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="neededTimeChange">Time value to add to initial time for a later attempt.</param>
        public WindowNotFoundInfo(float neededTimeChange)
        {
            // Zero is also used to mean "not found" with no suggested shift.
            NeededTimeChange = neededTimeChange;
        }
    }
}
