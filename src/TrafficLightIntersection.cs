/*
 * Runs a cyclic traffic light over the entry ways of an intersection, one green way at a time.
 * ConfigureInternally indexes the entry and leave waypoints and builds a ring of the ways that
 * have entries. For each way it records whether the following way may also release vehicles
 * heading into it. After StartRunning and a random offset, RunGreenPhase and RunYellowPhase start
 * each other until ResetStateInternally stops them; they hold vehicles that can still brake,
 * advance the way and release stopped vehicles. Releases are capped per leaving edge through the
 * base class's leavingVehicles counts, and vehicles over the cap wait in waitingDrivers until
 * UnregisterDriverInternally frees a slot.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Utils = Utility;

[Intersection.ShowAlgorithm]
internal class TrafficLightIntersection : Intersection {
	private static readonly float GreenLightTime = Config.GetSettings().TrafficLightIntersectionSettings.GreenLightTime;
	private static readonly float YellowLightTime = Config.GetSettings().TrafficLightIntersectionSettings.YellowLightTime;
	/// <summary>
	/// How many vehicles, each taking a safety gap plus its length, fit in the distance before the
	/// intersection, rounded; for example, 30 / (2 + 4) gives 5.
	/// </summary>
	private static readonly int MaxDriversToLeaveSameLane = Mathf.RoundToInt(Config.GetSettings().RoadSettings.DistanceBeforeIntersection / (Config.GetSettings().VehicleSettings.SafetyGap + Config.GetSettings().VehicleSettings.VehicleLength));

	private List<int> possibleWayIndices;
	/// <summary>
	/// Position in possibleWayIndices; currentGreenWayIndex and currentNextWayIndex are the way
	/// indices read from that position.
	/// </summary>
	private int currentPossibleWayIndex;
	private int currentGreenWayIndex;
	private const int disabledNextWayIndex = -1;
	/// <summary>
	/// For each position in possibleWayIndices, the way whose vehicles heading into that position's
	/// way may go with it, or disabledNextWayIndex when their paths would cross.
	/// </summary>
	private int[] nextWayIndices;
	private int currentNextWayIndex;
	private int firstPossibleWayIndex;
	private bool greenPhase = true;
	private readonly Dictionary<Waypoint, int> wayIndexLookup = new Dictionary<Waypoint, int>();
	private readonly Dictionary<Waypoint, int> laneIndexLookup = new Dictionary<Waypoint, int>();
	/// <summary>
	/// Per leaving edge, drivers that had the signal but found the edge's cap reached; they keep
	/// their stop point until they are dequeued.
	/// </summary>
	private readonly Dictionary<Edge, Queue<ArtificialDriver>> waitingDrivers = new Dictionary<Edge, Queue<ArtificialDriver>>();

	/// <summary>
	/// Drivers registered at each entry waypoint, indexed by way and then by lane, front first;
	/// null for ways that have no entry waypoints.
	/// </summary>
	private Nito.Collections.Deque<ArtificialDriver>[][] vehiclesOnLane;

	private float offsetTime;

	protected override void ConfigureInternally (IReadOnlyList<IReadOnlyList<Waypoint>> entryWaypointWays, IReadOnlyList<IReadOnlyList<Waypoint>> leaveWaypointWays) {
		vehiclesOnLane = new Nito.Collections.Deque<ArtificialDriver>[entryWaypointWays.Count][];

		for (int i = 0; i < entryWaypointWays.Count; i++) {
			if (entryWaypointWays[i].Count > 0) {
				vehiclesOnLane[i] = new Nito.Collections.Deque<ArtificialDriver>[entryWaypointWays[i].Count];

				for (int j = 0; j < entryWaypointWays[i].Count; j++) {
					vehiclesOnLane[i][j] = new Nito.Collections.Deque<ArtificialDriver>();

					wayIndexLookup[entryWaypointWays[i][j]] = i;
					laneIndexLookup[entryWaypointWays[i][j]] = j;
				}
			}

			for (int j = 0; j < leaveWaypointWays[i].Count; j++) {
				wayIndexLookup[leaveWaypointWays[i][j]] = i;
			}
		}

		possibleWayIndices = new List<int>();

		for (int i = 0; i < entryWaypointWays.Count; i++) {
			if (entryWaypointWays[i].Count == 0)
				continue;

			possibleWayIndices.Add(i);
		}

		nextWayIndices = new int[possibleWayIndices.Count];

		for (int start = 0; start < possibleWayIndices.Count; start++) {
			int startIndex = possibleWayIndices[start];
			// The ways form a ring over the non-empty ones: with possible ways 0, 2 and 3, the
			// next of 0 is 2, the next of 2 is 3, and the next of 3 is 0.
			int endIndex = possibleWayIndices[(start + 1) % possibleWayIndices.Count];

			nextWayIndices[start] = endIndex;

			// Find out if any of the vehicles in way 'end' will hit ways 'start' driver's way, if so the vehicles should 
			// know to NOT give way when fot instance way 'end' has a green light

			for (int i = 0; i < entryWaypointWays[endIndex].Count; i++) {
				Waypoint waypoint = entryWaypointWays[endIndex][i];

				for (int j = 0; j < waypoint.EdgesFrom.Count; j++) {
					Edge edgeInQuestion = waypoint.EdgesFrom[j];

					// Check if this edge has at least one waypoint in the way that the other one should give way to
					if (wayIndexLookup[edgeInQuestion.TargetWaypoint] == startIndex) {
						// Loop over that way's edge to check for collision
						for (int k = 0; k < entryWaypointWays[startIndex][0].EdgesFrom.Count; k++) {
							Edge edgeFlowing = entryWaypointWays[startIndex][0].EdgesFrom[k];

							if (Edge.FindCollisions(edgeInQuestion, edgeFlowing).Count > 0) {
								nextWayIndices[start] = disabledNextWayIndex;
								break;
							}
						}
					}
				}
			}
		}

		// Chosen here but first used in StartRunning, which advances one step past it before the
		// first green.
		firstPossibleWayIndex = random.Next(possibleWayIndices.Count);

		foreach (Edge edge in leavingVehicles.Keys) {
			waitingDrivers[edge] = new Queue<ArtificialDriver>();
		}

		// A random delay in the range from 0 up to GreenLightTime before the first green.
		offsetTime = (float) random.NextDouble() * GreenLightTime;
	}

	private IEnumerator RunGreenPhase () {
		yield return Utils.WaitForSecondsFixed(GreenLightTime);

		IReadOnlyList<Waypoint> greenWaypointWay = entryWaypointWays[currentGreenWayIndex];

		for (int i = 0; i < greenWaypointWay.Count; i++) {
			Waypoint greenWaypoint = greenWaypointWay[i];

			Nito.Collections.Deque<ArtificialDriver> lane = vehiclesOnLane[currentGreenWayIndex][i];
			// Index of the first vehicle that can still stop at the entry waypoint with a safety
			// gap; it and every vehicle behind it are held, while the vehicles ahead keep going.
			// If none can stop, this stays at the lane count and nobody is held; for example, in a
			// lane of three where only the second can stop, the first continues and the other two
			// get stop points.
			int maxBraking = lane.Count;
			for (int j = 0; j < lane.Count; j++) {
				ArtificialDriver vehicle = lane[j];
				// Only a vehicle already on the edge into the entry waypoint is tested; vehicles
				// farther back are skipped in the search but are still held if they are behind the
				// chosen one.
				if (vehicle.CurrentEdge.TargetWaypoint == greenWaypoint) {
					float distance = Vector3.Distance(vehicle.Controller.transform.position, greenWaypoint.transform.position) - vehicle.Controller.HalfVehicleLength;
					if (vehicle.DistanceUntilStopped + ArtificialDriver.SafetyGap <= distance) {
						maxBraking = j;
						break;
					}
				}
			}
			for (int j = maxBraking; j < lane.Count; j++) {
				ArtificialDriver vehicle = lane[j];

				if (!vehicle.StopPoint.HasValue) {
					vehicle.StopPoint = greenWaypoint.transform.position;

					Edge waitingEdge = vehicle.NextEdge.TargetWaypoint.FollowingEdge;
					// A held vehicle gives back the slot it was counted against on its leaving
					// edge.
					leavingVehicles[waitingEdge]--;
				}
			}
		}

		foreach (Queue<ArtificialDriver> waitingDriversQueue in waitingDrivers.Values) {
			// Queued drivers already carry a stop point, so dropping the queues leaves them
			// stopped until a later green.
			waitingDriversQueue.Clear();
		}

		StartCoroutine(RunYellowPhase());

		greenPhase = false;
	}

	private IEnumerator RunYellowPhase () {
		yield return Utils.WaitForSecondsFixed(YellowLightTime);

		// Every lane of the new green way is released first, then the following way's vehicles
		// heading into it, unless that pairing was disabled during configuration.
		ChangeCurrentWay();
		LetVehiclesGo(currentGreenWayIndex, false);

		if (currentNextWayIndex != disabledNextWayIndex) {
			LetVehiclesGo(currentNextWayIndex, true);
		}

		StartCoroutine(RunGreenPhase());

		greenPhase = true;
	}

	private void ChangeCurrentWay () {
		currentPossibleWayIndex = (currentPossibleWayIndex + 1) % possibleWayIndices.Count;
		currentGreenWayIndex = possibleWayIndices[currentPossibleWayIndex];
		currentNextWayIndex = nextWayIndices[currentPossibleWayIndex];
	}

	private void LetVehiclesGo (int wayIndex, bool specialWayOnly) {
		for (int i = 0; i < entryWaypointWays[wayIndex].Count; i++) {
			Nito.Collections.Deque<ArtificialDriver> lane = vehiclesOnLane[wayIndex][i];
			for (int j = 0; j < lane.Count; j++) {
				ArtificialDriver vehicle = lane[j];

				if (vehicle.StopPoint.HasValue) {
					Edge waitingEdge = vehicle.NextEdge.TargetWaypoint.FollowingEdge;

					// The loop stops at the first stopped vehicle that is not heading into the
					// green way, so the vehicles behind it in the lane stay held even if they
					// would qualify; the break leaves only this lane.
					if (specialWayOnly && !IsVehicleGointTowardGreenWay(vehicle))
						break;

					if (leavingVehicles[waitingEdge] < MaxDriversToLeaveSameLane) {
						vehicle.StopPoint = null;
						leavingVehicles[waitingEdge]++;
					} else {
						waitingDrivers[waitingEdge].Enqueue(vehicle);
					}
				}
			}
		}
	}

	private bool IsVehicleGointTowardGreenWay (ArtificialDriver driver) {
		return wayIndexLookup[driver.NextEdge.TargetWaypoint] == currentGreenWayIndex;
	}

	/// <summary>
	/// An arriving driver passes during green only if its way is green, or if it is in the
	/// following way and heads into the green way, and only while its leaving edge is under the
	/// cap. If it had the signal but the edge was full, it is queued; in every case where it does
	/// not pass, it gets a stop point at the entry waypoint.
	/// </summary>
	protected override void RegisterDriverInternally (ArtificialDriver driver) {
		Waypoint entryWaypoint = driver.CurrentEdge.TargetWaypoint;
		int wayIndex = wayIndexLookup[entryWaypoint];

		vehiclesOnLane[wayIndex][laneIndexLookup[entryWaypoint]].AddToBack(driver);

		Edge waitingEdge = driver.NextEdge.TargetWaypoint.FollowingEdge;

		if (greenPhase && (wayIndex == currentGreenWayIndex || (wayIndex == currentNextWayIndex && IsVehicleGointTowardGreenWay(driver)))) {
			if (leavingVehicles[waitingEdge] < MaxDriversToLeaveSameLane) {
				leavingVehicles[waitingEdge]++;
				return;
			}

			waitingDrivers[waitingEdge].Enqueue(driver);
		}

		driver.StopPoint = entryWaypoint.transform.position;
	}

	public override void PreunregisterDriver (ArtificialDriver driver) {
		base.PreunregisterDriver(driver);
		
		Waypoint entryWaypoint = driver.CurrentEdge.SourceWaypoint;
		int wayIndex = wayIndexLookup[entryWaypoint];
		int laneIndex = laneIndexLookup[entryWaypoint];

		// This assumes the leaving driver is at the front of its lane deque.
		vehiclesOnLane[wayIndex][laneIndex].RemoveFromFront();
	}

	protected override void UnregisterDriverInternally (ArtificialDriver driver) {
		// A driver leaving via CurrentEdge frees room on that edge, so the longest-waiting driver
		// for that edge is released and counted.
		Queue<ArtificialDriver> waitingDrivers = this.waitingDrivers[driver.CurrentEdge];

		if (waitingDrivers.Count > 0) {
			waitingDrivers.Dequeue().StopPoint = null;
			leavingVehicles[driver.CurrentEdge]++;
		}
	}

	private IEnumerator OffsetStart () {
		yield return Utility.WaitForSecondsFixed(offsetTime);
		StartCoroutine(RunGreenPhase());
	}

	public override void StartRunning () {
		base.StartRunning();
		// ChangeCurrentWay advances once, so the first green is the way after
		// firstPossibleWayIndex; with three ways and a first index of 2, position 0 goes green.
		currentPossibleWayIndex = firstPossibleWayIndex;
		ChangeCurrentWay();

		StartCoroutine(OffsetStart());
	}

	protected override void ResetStateInternally () {
		StopAllCoroutines();
		// A run reset during yellow would otherwise start the next run's first green held.
		greenPhase = true;

		foreach (Queue<ArtificialDriver> waitingDriversQueue in waitingDrivers.Values) {
			waitingDriversQueue.Clear();
		}

		for (int i = 0; i < vehiclesOnLane.Length; i++) {
			if (vehiclesOnLane[i] != null) {
				for (int j = 0; j < vehiclesOnLane[i].Length; j++) {
					vehiclesOnLane[i][j].Clear();
				}
			}
		}
	}
}
