using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Class which drives a vehicle with artificial intelligence.
/// </summary>
public class ArtificialDriver : VehicleDriver
{
    /// <summary>
    /// Part of the determination of vehicle speed.
    /// </summary>
    public static float SafetyGap { get; } = Config.GetSettings().VehicleSettings.SafetyGap;
    /// <summary>
    /// Number of edges of the path searched ahead for other vehicles.
    /// </summary>
    private const int FollowingEdgesToSearch = 3;
    private readonly SpawnManager spawnManager;
    /// <summary>
    /// The path in graph the vehicle follows.
    /// </summary>
    private IReadOnlyList<Edge> path;
    /// <summary>
    /// Index to path of the edge the vehicle is currently positioned at.
    /// </summary>
    private int currentPathIndex;
    /// <summary>
    /// Index to the edge part the vehicle is currently positioned at.
    /// </summary>
    private int currentEdgePartIndex;
    /// <summary>
    /// Part of the determination of vehicle speed.
    /// </summary>
    private float distanceUntilStopped;
    /// <summary>
    /// Part of the determination of vehicle speed.
    /// </summary>
    private Intersection currentIntersection;
    /// <summary>
    /// Throws when the index runs past the path, so it is only valid between Respawn and reaching
    /// the destination.
    /// </summary>
    public Edge CurrentEdge => path[currentPathIndex];
    /// <summary>
    /// Null on the last edge of the path; callers treat null as no further edge to look ahead on.
    /// </summary>
    public Edge NextEdge => currentPathIndex + 1 >= path.Count ? null : path[currentPathIndex + 1];
    private EdgePart CurrentEdgePart => CurrentEdge.Parts[currentEdgePartIndex];
    public float DistanceUntilStopped => distanceUntilStopped;
    public float GetDistanceToWaypoint () => CurrentEdge.GetDistanceFromTarget(controller.transform.position);

    private enum AutonomousIntersectionState
    {
        WaitingBefore,
        ChangingSpeed,
        WaitingAfter,
        FreeMovement
    }

    public Intersection CurrentIntersection
    {
        // Every non-null assignment counts one visit per intersection type, so setting the same
        // intersection twice counts it twice.
        set
        {
            currentIntersection = value;
            if (currentIntersection != null)
            {
                // Relies on Respawn having seeded a zero entry for each type in
                // Intersection.SubTypes; any other type would throw here.
                visitedIntersectionAlgorithmCounts[currentIntersection.GetType()]++;
            }
        }
    }
    /// <summary>
    /// Optional field used for checking whether vehicle can keep moving or has to stop.
    /// </summary>
    private Vector3? stopPoint;

    public Vector3? StopPoint
    {
        get => stopPoint;
        set => stopPoint = value;
    }
    /// <summary>
    /// Optional field used for checking at autonomous intersections whether vehicle can keep moving or has to stop.
    /// </summary>
    private IList<(float, float, float)> targetSpeeds;

    public IList<(float, float, float)> TargetSpeeds
    {
        // Each tuple holds a wait before, a target speed and a wait after, consumed in order by
        // HandleAutonomousIntersectionSettings. A non-null list must hold at least one entry,
        // because element 0 is read at once.
        set
        {
            targetSpeeds = value;
            if (targetSpeeds != null)
            {
                // Assigning a list always restarts the plan from its first entry in the
                // WaitingBefore state.
                currentWait = targetSpeeds[0].Item1;
                currentTargetSpeedIndex = 0;
                autonomousIntersectionState = AutonomousIntersectionState.WaitingBefore;
            }
        }
    }
    /// <summary>
    /// Part of the speed determination.
    /// </summary>
    private float currentWait;
    /// <summary>
    /// Part of the speed determination.
    /// </summary>
    private float targetSpeed;
    /// <summary>
    /// Part of the speed determination.
    /// </summary>
    private int currentTargetSpeedIndex;
    /// <summary>
    /// Part of the speed determination.
    /// </summary>
    private AutonomousIntersectionState autonomousIntersectionState;
    /// <summary>
    /// Part of the performance measurement.
    /// </summary>
    float travelStartTime;
    /// <summary>
    /// Part of the performance measurement.
    /// </summary>
    int collisions;
    /// <summary>
    /// Part of the performance measurement.
    /// </summary>
    float distanceTravelled;
    /// <summary>
    /// Part of the performance measurement.
    /// </summary>
    float timeWaited;
    /// <summary>
    /// Part of the performance measurement.
    /// </summary>
    Dictionary<Type, int> visitedIntersectionAlgorithmCounts;

    public int Collisions { get => collisions;
        // Each increment also counts against the intersection the vehicle is in at that moment, so
        // a collision is counted on both the vehicle and the intersection.
        set
        {
            collisions = value;
            if (currentIntersection != null)
            {
                currentIntersection.Collisions++;
            }
        }
    }
    /// <summary>
    /// List of other vehicles which may get in front of this vehicle on its path.
    /// </summary>
    private readonly List<ArtificialDriver> possibleColliders = new List<ArtificialDriver>();

    /// <summary>
    /// Creates a driver for the given vehicle.
    /// </summary>
    /// <param name="controller"></param>
    /// <param name="spawnManager"></param>
    public ArtificialDriver(VehicleController controller, SpawnManager spawnManager) : base(controller)
    {
        this.spawnManager = spawnManager;
        currentIntersection = null;
    }
    /// <summary>
    /// Resets the driver and the vehicle.
    /// </summary>
    /// <param name="path">The path in graph the vehicle will follow.</param>
    public void Respawn(IReadOnlyList<Edge> path)
    {
        // The order matters: the path and index must be set before CurrentEdge is read, and the
        // vehicle must be placed at the source waypoint before ChangeEdge aims it and gathers
        // possible colliders.
        this.path = path;
        currentPathIndex = 0;
        GameObject vehicle = controller.gameObject;
        vehicle.transform.position = CurrentEdge.SourceWaypoint.transform.position;
        // Activating the object runs VehicleController.OnEnable, which sets the speed back to
        // zero.
        vehicle.SetActive(true);
        ChangeEdge();
        // Performance measurement.
        travelStartTime = Time.fixedTime;
        collisions = 0;
        distanceTravelled = 0;
        timeWaited = 0;
        visitedIntersectionAlgorithmCounts = new Dictionary<Type, int>();
        // Every known intersection type starts at zero so the CurrentIntersection setter can
        // increment without adding a key.
        for (int i = 0; i < Intersection.SubTypes.Length; i++)
        {
            visitedIntersectionAlgorithmCounts[Intersection.SubTypes[i]] = 0;
        }
    }
    /// <summary>
    /// Part of the performance measurement.
    /// </summary>
    /// <param name="finished">Whether the journey finished.</param>
    /// <returns>The summary of the vehicle's run.</returns>
    public VehiclePassage GetVehiclePassage(bool finished)
    {
        // Ideal time is length divided by the lower of the edge limit and the vehicle limit. For
        // example, a 100 m edge with limits 10 and 20 adds 10 s.
        float travelTimeIdeal = 0;
        if (finished)
        {
            for (int i = 0; i < path.Count; i++)
            {
                travelTimeIdeal += path[i].Length / Mathf.Min(path[i].MaxSpeed, controller.MaxSpeed);
            }
        }
        else
        {
            // An unfinished run counts every full edge before the current one, plus the part of
            // the current edge already driven.
            for (int i = 0; i < currentPathIndex; i++)
            {
                travelTimeIdeal += path[i].Length / Mathf.Min(path[i].MaxSpeed, controller.MaxSpeed);
            }
            float pathDistance = CurrentEdge.GetDistanceFromSource(controller.transform.position);
            // This adds the partial distance into the running total, so calling it twice for an
            // unfinished run counts that distance twice.
            distanceTravelled += pathDistance;
            travelTimeIdeal += pathDistance / Mathf.Min(CurrentEdge.MaxSpeed, controller.MaxSpeed);
        }
        return new VehiclePassage(finished, collisions, Time.fixedTime - travelStartTime, distanceTravelled, travelTimeIdeal, timeWaited, visitedIntersectionAlgorithmCounts);
    }
    /// <summary>
    /// Private method for updating helper fields to the correct values of the current edge.
    /// </summary>
    private void ChangeEdge()
    {
        // Part of possible collisions determination.
        CurrentEdge.RegisterDriver(this);
        // Part of the speed determination.
        currentEdgePartIndex = 0;
        // Update forward direction based on whether the rotation above is enough to make it look like the vehicle is on the road
        // or use edge's forward direction (for example for an U-turn).
        if (CurrentEdgePart is StraightEdgePart && CurrentEdge.Parts.Length == 1)
        {
            // Only used for straight edges which short vehicles in lengths
            // because the distance between waypoint's location may not be the same as the length stored in the edge.
            controller.transform.forward = CurrentEdge.TargetWaypoint.transform.position - controller.transform.position;
        }
        else
        {
            // Curved or multi-part edges take the waypoint's own direction, because aiming
            // straight at the target would point the vehicle wrong, for example on a U-turn.
            controller.transform.forward = CurrentEdge.SourceWaypoint.transform.forward;
        }
        // Part of possible collisions determination.
        possibleColliders.Clear();
        bool drivingSafely = true;
        // Entry i+1 holds the edge that the vehicle found ahead on path edge i will leave by. Its
        // last driver is already counted, so it is not added again.
        Edge[] edgesToSkip = new Edge[FollowingEdgesToSearch + 1];
        edgesToSkip[0] = null; // Current edge index is 0.
        // The search looks at most FollowingEdgesToSearch edges ahead and stops early once a
        // vehicle ahead is known to follow this vehicle's next edge, because that vehicle screens
        // everything beyond it.
        for (int i = 0; drivingSafely && i < FollowingEdgesToSearch && currentPathIndex + i < path.Count; i++)
        {
            Edge currentEdgeFromPath = path[currentPathIndex + i];
            for (int j = 0; j < currentEdgeFromPath.SourceWaypoint.EdgesFrom.Count; j++)
            {
                Edge edgeFrom = currentEdgeFromPath.SourceWaypoint.EdgesFrom[j];
                // On this vehicle's own edge, the vehicle directly in front is taken rather than
                // the last one, which could be this vehicle itself.
                ArtificialDriver lastDriver = edgeFrom == CurrentEdge ? edgeFrom.GetDriverBefore(this) : edgeFrom.GetLastDriver();
                if (lastDriver != null && edgeFrom != edgesToSkip[i])
                {
                    possibleColliders.Add(lastDriver);
                    if (edgeFrom == currentEdgeFromPath)
                    {
                        if (currentPathIndex + i + 1 < path.Count && lastDriver.NextEdge == path[currentPathIndex + i + 1])
                        {
                            drivingSafely = false;
                        }
                        else
                        {
                            // We cant get from which edge the vehicle came.
                            edgesToSkip[i + 1] = lastDriver.NextEdge;
                        }
                    }
                }
            }
        }
        // Vehicles on the other edges leading to the same target waypoint.
        List<Edge> edgesTo = CurrentEdge.TargetWaypoint.EdgesTo;
        // Last vehicles on the other edges that merge into the same target waypoint may cut in
        // ahead, so they are watched too.
        for (int i = 0; i < edgesTo.Count; i++)
        {
            if (edgesTo[i] != CurrentEdge)
            {
                ArtificialDriver lastDriver = edgesTo[i].GetLastDriver();
                if (lastDriver != null)
                {
                    possibleColliders.Add(lastDriver);
                }
            }
        }
    }
    public void FreeMovement()
    {
        // Ends the intersection speed plan, so GetControls goes back to edge limits, stop points
        // and the vehicles ahead.
        autonomousIntersectionState = AutonomousIntersectionState.FreeMovement;
    }
    /// <summary>
    /// Part of the speed determination.
    /// </summary>
    private bool IsVehiclePastTransform(Transform transform)
    {
        return Utility.IsPointPastTransform(controller.transform.position, transform);
    }
    /// <summary>
    /// Part of the speed determination.
    /// </summary>
    private float HandleTurning()
    {
        return CurrentEdgePart is TurningEdgePart edgePart ? edgePart.TargetTurningAngle : 0;
    }
    /// <summary>
    /// Part of the speed determination.
    /// </summary>
    /// <param name="speedDifference"></param>
    /// <param name="accelerationFactor"></param>
    /// <param name="brakingFactor"></param>
    private void SpeedUp(float speedDifference, ref float accelerationFactor, ref float brakingFactor)
    {
        brakingFactor = 0;
        // The factor is scaled so that a full step does not overshoot. For example, with
        // acceleration 2, dt 0.5 and a 0.5 gap, the factor is 0.5.
        if (controller.Acceleration * Time.deltaTime > speedDifference)
        {
            accelerationFactor = speedDifference / (controller.Acceleration * Time.deltaTime);
        }
        else
        {
            accelerationFactor = 1;
        }
    }
    /// <summary>
    /// Part of the speed determination.
    /// </summary>
    /// <param name="initialSpeed"></param>
    /// <param name="targetSpeed"></param>
    /// <param name="accelerationFactor"></param>
    /// <param name="brakingFactor"></param>
    private void HandleSpeedDifference(float initialSpeed, float targetSpeed, ref float accelerationFactor, ref float brakingFactor)
    {
        // A positive difference means the vehicle is too fast. The value given to SlowDown and
        // SpeedUp is always positive.
        float speedDifference = initialSpeed - targetSpeed;
        if (speedDifference > 0)
        {
            SlowDown(speedDifference, ref accelerationFactor, ref brakingFactor);
        }
        else if (speedDifference < 0)
        {
            SpeedUp(-speedDifference, ref accelerationFactor, ref brakingFactor);
        }
        else
        {
            accelerationFactor = 0;
            brakingFactor = 0;
        }
    }
    /// <summary>
    /// Part of the speed determination.
    /// </summary>
    /// <param name="speedDifference"></param>
    /// <param name="accelerationFactor"></param>
    /// <param name="brakingFactor"></param>
    private void SlowDown(float speedDifference, ref float accelerationFactor, ref float brakingFactor)
    {
        accelerationFactor = 0;
        // The same scaling applies to braking, so the speed lands exactly on the target within
        // this frame instead of going past it.
        if (controller.BrakeDeceleration * Time.deltaTime > speedDifference)
        {
            brakingFactor = speedDifference / (controller.BrakeDeceleration * Time.deltaTime);
        }
        else
        {
            brakingFactor = 1;
        }
    }
    /// <summary>
    /// Part of the speed determination.
    /// </summary>
    /// <param name="speedDifference"></param>
    /// <param name="distanceToSlowDown"></param>
    /// <param name="distanceToPoint"></param>
    /// <param name="accelerationFactor"></param>
    /// <param name="brakingFactor"></param>
    private void HandleSlowDown(float speedDifference, float distanceToSlowDown, float distanceToPoint, ref float accelerationFactor, ref float brakingFactor)
    {
        // If distance until stopped reaches distance to point it is too late to brake.
        if (distanceToSlowDown >= distanceToPoint - controller.CurrentSpeed * Time.deltaTime)
        {
            // Braking happens only once the stopping distance reaches the remaining gap less one
            // frame of travel. Before that, earlier acceleration is left as it is.
            SlowDown(speedDifference, ref accelerationFactor, ref brakingFactor);
        }
    }
    /// <summary>
    /// Part of the speed determination.
    /// </summary>
    /// <param name="accelerationFactor"></param>
    /// <param name="brakingFactor"></param>
    private void HandleEdgeMaximumSpeed(ref float accelerationFactor, ref float brakingFactor)
    {
        HandleSpeedDifference(controller.CurrentSpeed, CurrentEdgePart.MaxSpeed, ref accelerationFactor, ref brakingFactor);
        // Handle next parts of this edge.
        float distanceToPart = CurrentEdgePart.GetDistanceToEnd(Controller.transform.position);
        for (int i = currentEdgePartIndex + 1; i < CurrentEdge.Parts.Length; i++)
        {
            EdgePart part = CurrentEdge.Parts[i];
            HandlePartSlowDown(part, distanceToPart, ref accelerationFactor, ref brakingFactor);
            distanceToPart += part.Length;
        }
        // Handle parts of the next edge.
        Edge nextEdge = NextEdge;
        if (nextEdge != null)
        {
            for (int i = 0; i < nextEdge.Parts.Length; i++)
            {
                EdgePart part = nextEdge.Parts[i];
                HandlePartSlowDown(part, distanceToPart, ref accelerationFactor, ref brakingFactor);
                distanceToPart += part.Length;
            }
        }
    }
    /// <summary>
    /// Part of the speed determination.
    /// </summary>
    /// <param name="part"></param>
    /// <param name="distanceToPart"></param>
    /// <param name="accelerationFactor"></param>
    /// <param name="brakingFactor"></param>
    private void HandlePartSlowDown(EdgePart part, float distanceToPart, ref float accelerationFactor, ref float brakingFactor)
    {
        if (controller.CurrentSpeed > part.MaxSpeed)
        {
            float targetSpeed = part.MaxSpeed;
            float speedDifference = controller.CurrentSpeed - targetSpeed;
            // Stopping distance under constant braking is the average speed times the time. For
            // example, going from 20 to 10 with braking 5 takes 2 s and covers 15 × 2 = 30 m.
            float slowDownTime = speedDifference / controller.BrakeDeceleration;
            float slowDownDistance = (controller.CurrentSpeed - speedDifference / 2) * slowDownTime;
            HandleSlowDown(speedDifference, slowDownDistance, distanceToPart, ref accelerationFactor, ref brakingFactor);
        }
    }
    /// <summary>
    /// Part of the speed determination.
    /// </summary>
    /// <param name="accelerationFactor"></param>
    /// <param name="brakingFactor"></param>
    private void HandleFrontalDistance(ref float accelerationFactor, ref float brakingFactor)
    {
        VehicleController other = null;
        float frontalDistanceMin = Mathf.Infinity;
        for (int i = 0; i < possibleColliders.Count; i++)
        {
            VehicleController currentOther = possibleColliders[i].Controller;
            // Inactive vehicles have finished their route, so they are removed for good. The index
            // steps back because the list shifts after the removal.
            if (!currentOther.gameObject.activeSelf)
            {
                possibleColliders.RemoveAt(i);
                i--;
            }
            else
            {
                bool isOtherInPath = false;
                ArtificialDriver currentOtherDriver = (ArtificialDriver)currentOther.Driver;
                for (int j = 0; currentPathIndex + j < path.Count && j < FollowingEdgesToSearch; j++)
                {
                    // Compare waypoints not edges because there can be multiple edges between 2 waypoints.
                    if (path[currentPathIndex + j].SourceWaypoint == currentOtherDriver.CurrentEdge.SourceWaypoint)
                    {
                        isOtherInPath = true;
                        // Other vehicle leaves to another waypoint and is far enough.
                        if (path[currentPathIndex + j].TargetWaypoint != currentOtherDriver.CurrentEdge.TargetWaypoint
                            && path[currentPathIndex + j].IsOtherVehicleFarEnough(Controller, currentOther))
                        {
                            isOtherInPath = false;
                        }
                        break;
                    }
                    else if (path[currentPathIndex + j].TargetWaypoint == currentOtherDriver.CurrentEdge.TargetWaypoint)
                    {
                        // Expected continuation not truth because there can be however many possible paths -
                        // for example also all 4 directions from one intersection.
                        isOtherInPath = true;
                    }
                }
                if (!isOtherInPath)
                {
                    possibleColliders.RemoveAt(i);
                    i--;
                }
                else
                {
                    // This is the bumper-to-bumper gap: the distance between centres less both
                    // half lengths.
                    float frontalDistance = Vector3.Distance(controller.transform.position, currentOther.transform.position)
                        - controller.HalfVehicleLength - currentOther.HalfVehicleLength;
                    if (frontalDistance < frontalDistanceMin)
                    {
                        other = currentOther;
                        frontalDistanceMin = frontalDistance;
                    }
                }
            }
        }
        if (other != null)
        {
            // This is the other vehicle's stopping distance, v/2 × v/b. The closest vehicle is
            // judged on how much room both vehicles need to stop.
            float otherDistanceUntilStopped = (other.CurrentSpeed / 2) * (other.CurrentSpeed / other.BrakeDeceleration);
            // Since frontalDistance also counts the vehicle's own vehicle length and also we use it only to compare if we have smallest distance
            // is it better to subtract half of the otherDistanceUntilStopped instead of current full length from frontalDistance which can be significantly different.
            float locationDistanceUntilStopped = distanceUntilStopped - otherDistanceUntilStopped / 2;
            // The whole current speed is passed as the speed difference, so braking here aims for
            // a full stop.
            HandleSlowDown(controller.CurrentSpeed, locationDistanceUntilStopped + SafetyGap, frontalDistanceMin, ref accelerationFactor, ref brakingFactor);
        }
    }
    /// <summary>
    /// Part of the speed determination.
    /// </summary>
    /// <param name="accelerationFactor"></param>
    /// <param name="brakingFactor"></param>
    private void HandleStopPoint(ref float accelerationFactor, ref float brakingFactor)
    {
        if (stopPoint.HasValue)
        {
            // Measured from the vehicle's front to the stop point. SafetyGap is added to the
            // stopping distance, so the vehicle stops that far short of the point.
            float distanceToPoint = Vector3.Distance(controller.transform.position, stopPoint.Value) - controller.HalfVehicleLength;
            HandleSlowDown(controller.CurrentSpeed, distanceUntilStopped + SafetyGap, distanceToPoint, ref accelerationFactor, ref brakingFactor);
        }
    }
    /// <summary>
    /// Part of the speed determination.
    /// </summary>
    /// <param name="accelerationFactor"></param>
    /// <param name="brakingFactor"></param>
    private void HandleAutonomousIntersectionSettings(ref float accelerationFactor, ref float brakingFactor)
    {
        // Tracks the fraction of this frame not yet used, so the state machine can pass through
        // several states within one step.
        float frameDeltaMultiplier = 1;
        float plannedSpeed = controller.CurrentSpeed;
        while (true)
        {
            if (autonomousIntersectionState == AutonomousIntersectionState.WaitingBefore)
            {
                // When the wait ends partway through the frame, only the used fraction is taken
                // off, and the rest goes to the speed change.
                if (currentWait < Time.deltaTime * frameDeltaMultiplier)
                {
                    // Wait the rest of currentWait of this frame.
                    frameDeltaMultiplier -= currentWait / Time.deltaTime;
                    // Move to speed change.
                    autonomousIntersectionState = AutonomousIntersectionState.ChangingSpeed;
                    targetSpeed = targetSpeeds[currentTargetSpeedIndex].Item2;
                    continue;
                }
                else
                {
                    currentWait -= frameDeltaMultiplier * Time.deltaTime;
                    break;
                }
            }
            else if (autonomousIntersectionState == AutonomousIntersectionState.ChangingSpeed)
            {
                HandleSpeedDifference(plannedSpeed, targetSpeed, ref accelerationFactor, ref brakingFactor);
                if (accelerationFactor > frameDeltaMultiplier)
                {
                    accelerationFactor = frameDeltaMultiplier;
                }
                if (brakingFactor > frameDeltaMultiplier)
                {
                    brakingFactor = frameDeltaMultiplier;
                }
                // Works out the speed the plan expects at this point in the frame, without
                // changing the real speed yet.
                plannedSpeed += (accelerationFactor * controller.Acceleration - brakingFactor * controller.BrakeDeceleration) * Time.deltaTime;
                float minFactor = accelerationFactor > 0 ? accelerationFactor : brakingFactor;
                // A factor below the remaining fraction means the target speed was reached partway
                // through the frame, so the leftover time moves on to the wait after.
                if (minFactor < frameDeltaMultiplier)
                {
                    // Speed reached before the rest of frameLength passed.
                    frameDeltaMultiplier -= minFactor;
                    // Wait the rest of currentWait of this frame.
                    autonomousIntersectionState = AutonomousIntersectionState.WaitingAfter;
                    currentWait = targetSpeeds[currentTargetSpeedIndex].Item3;
                }
                else
                {
                    break;
                }
            }
            else if (autonomousIntersectionState == AutonomousIntersectionState.WaitingAfter)
            {
                if (currentWait < Time.deltaTime * frameDeltaMultiplier)
                {
                    // Wait the rest of currentWait of this frame.
                    autonomousIntersectionState = AutonomousIntersectionState.WaitingBefore;
                    frameDeltaMultiplier -= currentWait / Time.deltaTime;
                    // Moves to the next plan entry. It throws once the last entry has been used
                    // unless FreeMovement was called before then.
                    currentWait = targetSpeeds[++currentTargetSpeedIndex].Item1;
                }
                else
                {
                    currentWait -= frameDeltaMultiplier * Time.deltaTime;
                    break;
                }
            }
        }

        // The planned speed is turned back into factors for the controller. These can go above 1,
        // but VehicleController clamps them.
        float speedDifference = plannedSpeed - controller.CurrentSpeed;
        if (Mathf.Abs(speedDifference) > 0.001f)
        {
            if (speedDifference > 0)
            {
                accelerationFactor = speedDifference / controller.Acceleration / Time.deltaTime;
            }
            else
            {
                brakingFactor = -speedDifference / controller.BrakeDeceleration / Time.deltaTime;
            }
        }
        else
        {
            accelerationFactor = 0;
            brakingFactor = 0;
        }
    }

    public override void GetControls(ref float accelerationFactor, ref float brakingFactor, ref float turningAngle)
    {
        // Part of performance measurement.
        if (IsVehiclePastTransform(CurrentEdge.TargetWaypoint.transform))
        {
            distanceTravelled += CurrentEdge.Length;
            CurrentEdge.UnregisterFirstDriver();
            if (currentPathIndex == path.Count - 1)
            {
                spawnManager.NotifyAboutReachingDestination(this);
                // Returns with the controls the caller passed in; the vehicle has just been turned
                // off.
                return;
            }
            currentPathIndex++;
            ChangeEdge();
        }
        // Only one part is moved forward per step, so a part shorter than one frame of travel
        // takes an extra step.
        if (IsVehiclePastTransform(CurrentEdgePart.End))
        {
            currentEdgePartIndex++;
        }
        turningAngle = HandleTurning();
        // The default is full throttle. Each handler that follows can only reduce it by setting
        // braking, and the last one to brake wins.
        accelerationFactor = 1;
        brakingFactor = 0;
        
        float slowDownTime = controller.CurrentSpeed / controller.BrakeDeceleration;
        // This stopping distance, v/2 × v/b, is worked out once per step and reused by the
        // stop-point and frontal checks.
        distanceUntilStopped = (controller.CurrentSpeed / 2) * slowDownTime;
        if (currentIntersection is AutonomousIntersection && autonomousIntersectionState != AutonomousIntersectionState.FreeMovement)
        {
            HandleAutonomousIntersectionSettings(ref accelerationFactor, ref brakingFactor);
        }
        else
        {
            HandleEdgeMaximumSpeed(ref accelerationFactor, ref brakingFactor);
            HandleStopPoint(ref accelerationFactor, ref brakingFactor);
            HandleFrontalDistance(ref accelerationFactor, ref brakingFactor);
        }

        // Part of performance measurement.
        if (controller.CurrentSpeed < 0.01f && accelerationFactor < 0.01f)
        {
            // Waiting time is counted in fixed steps, only while the vehicle is nearly stopped and
            // not trying to move.
            timeWaited += Time.fixedDeltaTime;
        }
    }
}
