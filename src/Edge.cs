/*
 * Builds a drivable path between two waypoints out of straight and circular-arc parts, then tracks
 * the vehicles on it in arrival order. The constructor links the edge into both waypoints' edge
 * lists and calls CalculateSettings. CalculateSettings uses a straight segment, a single turn from
 * CalculateTurn, or two turns through a generated middle point, and takes the lowest part speed as
 * the edge's cap. RegisterDriver and UnregisterFirstDriver keep the vehicle deque and the
 * predecessor map in step, and they notify the intersections and collision-check switches attached
 * to the waypoints. The distance, vertex and collision queries walk the parts array in path order.
 */
using System;
using System.Collections.Generic;
using Nito.Collections;
using UnityEngine;
using Utils = Utility;

public class Edge {
	/// <summary>
	/// Layout chosen by CalculateTurn from how far the source and the target each are from the
	/// point where their heading lines meet; the two mixed shapes add a straight part after or
	/// before the arc.
	/// </summary>
	private enum Shape {
		Straight,
		Turning,
		StraightThenTurning,
		TurningThenStraight
	}

	/// <summary>
	/// Read once when the class is first used; CalculateTurn divides it by a turn's degrees per
	/// unit of arc length to get that turn's speed cap.
	/// </summary>
	private static readonly float TurningSpeedCoefficient = Config.GetSettings().VehicleSettings.TurningSpeedCoefficient;

	private readonly Waypoint sourceWaypoint;

	private readonly Waypoint targetWaypoint;

	public bool HasVehicles => vehicles.Count > 0;

	public Waypoint SourceWaypoint => sourceWaypoint;

	public Waypoint TargetWaypoint => targetWaypoint;

	public EdgePart[] Parts => parts;

	/// <summary>
	/// The front is the earliest-registered driver still on the edge; drivers are appended at the
	/// back and only removed from the front, so the order is first-in, first-out.
	/// </summary>
	private readonly Deque<ArtificialDriver> vehicles = new Deque<ArtificialDriver>();
	/// <summary>
	/// Maps each driver on the edge to the driver registered just before it, or to null for the
	/// front driver; kept in step with 'vehicles'.
	/// </summary>
	private readonly Dictionary<ArtificialDriver, ArtificialDriver> vehiclesBefore = new Dictionary<ArtificialDriver, ArtificialDriver>();
	private EdgePart[] parts;
	private readonly float length;
	/// <summary>
	/// Starts at infinity and is lowered by CalculateSettings to the smallest part cap, so an edge
	/// made only of straight parts keeps an infinite limit.
	/// </summary>
	private float maxSpeed = float.PositiveInfinity;

	public float MaxSpeed => maxSpeed;
	public float Length => length;
	public List<ConflictPoint> ConflictPoints { get; set; }

	/// <summary>
	/// The edge adds itself to both waypoints' lists before its geometry is computed, so if
	/// CalculateSettings throws, the edge is still registered with both waypoints.
	/// </summary>
	public Edge (Waypoint sourceWaypoint, Waypoint targetWaypoint) {
		this.sourceWaypoint = sourceWaypoint;
		this.targetWaypoint = targetWaypoint;
		sourceWaypoint.EdgesFrom.Add(this);
		targetWaypoint.EdgesTo.Add(this);

		CalculateSettings();

		// Length is the sum of the part lengths; for example, a 3-unit arc plus a 5-unit straight
		// gives 8.
		for (int i = 0; i < parts.Length; i++) {
			length += parts[i].Length;
		}
	}

	private void CalculateSettings () {
		Transform sourceTransform = sourceWaypoint.transform;
		Transform targetTransform = targetWaypoint.transform;
		Vector3 direction = targetTransform.position - sourceTransform.position;
		// Signed yaw, in degrees, from the source heading to the straight line toward the target;
		// its sign tells on which side the target lies.
		float angle = Vector3.SignedAngle(sourceTransform.forward, direction, Vector3.up);

		// Anything more than 0.03 degrees off the straight line is treated as a turn.
		if (Mathf.Abs(angle) > 0.03f) {
			EdgePart[] parts = CalculateTurn(sourceTransform, targetTransform);

			// A null result means the source's forward ray and the target's backward ray do not
			// meet ahead of the source and behind the target, so one arc with an optional straight
			// part cannot connect them.
			if (parts != null) {
				this.parts = parts;
			} else {
				// Fallback for an S-shaped connection: a helper transform at the midpoint,
				// parented to the source, faces the chord turned by 'angle', the same amount the
				// source heading is turned the other way, so each half can become a single turn.
				GameObject middleGameObject = new GameObject();

				Transform middle = middleGameObject.transform;
				middle.parent = sourceTransform;
				middle.position = (sourceTransform.position + targetTransform.position) / 2;
				middle.forward = direction;
				middle.Rotate(Vector3.up, angle);

				EdgePart[] partsBefore = CalculateTurn(sourceTransform, middle);
				EdgePart[] partsAfter = CalculateTurn(middle, targetTransform);

				// Both halves must connect; the combined array keeps the source half first, then
				// the target half.
				if (partsBefore != null && partsAfter != null) {
					this.parts = new EdgePart[partsBefore.Length + partsAfter.Length];

					int index = 0;

					for (int i = 0; i < partsBefore.Length; i++) {
						this.parts[index++] = partsBefore[i];
					}

					for (int i = 0; i < partsAfter.Length; i++) {
						this.parts[index++] = partsAfter[i];
					}
				} else {
					throw new ArgumentException("Two following waypoint's directions are done so that it is impossible to simply connect these waypoints.");
				}
			}
		} else {
			// A straight edge gets an infinite part speed; its endpoints must also face the same
			// way, otherwise this throws after the part is built.
			parts = new EdgePart[1];
			parts[0] = new StraightEdgePart(sourceTransform, targetTransform, float.PositiveInfinity);

			if (sourceTransform.forward != targetTransform.forward) {
				throw new ArgumentException("Two following waypoints' directions aren't the same while supposed to be on a straight line.");
			}
		}

		for (int i = 0; i < parts.Length; i++) {
			if (this.maxSpeed > parts[i].MaxSpeed) {
				this.maxSpeed = parts[i].MaxSpeed;
			}
		}
	}

	/// <summary>
	/// Tries to join 'source' to 'target' with one circular arc plus at most one straight part. It
	/// creates two new child transforms that mark where the arc starts and ends, placed at equal
	/// distances from the intersection so that the arc is tangent to both headings.
	/// </summary>
	private EdgePart[] CalculateTurn (Transform source, Transform target) {
		if (Utils.LineLineIntersection(out Vector3 intersection, source.position, source.forward, target.position, -target.forward) && Utils.IsPointPastTransform(intersection, source) && !Utils.IsPointPastTransform(intersection, target)) {
			Transform turningStart = new GameObject { name = "Turning enter" }.transform;
			turningStart.parent = source.transform;
			turningStart.forward = source.forward;

			Transform turningEnd = new GameObject { name = "Turning leave" }.transform;
			turningEnd.parent = target.transform;
			turningEnd.forward = target.forward;

			// Example: if the source is 3 units from the intersection and the target is 8 units,
			// the shape is TurningThenStraight; the arc ends 3 units past the intersection along
			// the target heading, and a 5-unit straight part leads on to the target.
			float toIntersectionDistance = Vector3.Distance(source.position, intersection);
			float toIntersectionDistanceFromTarget = Vector3.Distance(target.position, intersection);

			Shape shape;

			// Distances within 0.01 units of each other let the waypoints themselves serve as the
			// tangent points.
			if (Mathf.Abs(toIntersectionDistance - toIntersectionDistanceFromTarget) < 0.01f) {
				shape = Shape.Turning;

				// Turning case is determined and handled in a shorter section than this
				turningStart.position = source.position;
				turningEnd.position = target.position;
			} else if (toIntersectionDistance < toIntersectionDistanceFromTarget) {
				shape = Shape.TurningThenStraight;

				turningStart.position = source.position;
				turningEnd.position = intersection + target.forward * toIntersectionDistance;
			} else {
				shape = Shape.StraightThenTurning;

				// Mirror of the case above: the arc starts as far before the intersection as the
				// target lies after it.
				turningStart.position = intersection - source.forward * toIntersectionDistanceFromTarget;
				turningEnd.position = target.position;
			}

			Vector3 forwardLeft;
			Vector3 forwardRight;
			float turnDirection;

			// Determine if turning is to the left or to the right
			if (Utils.GetSide(target.position, source) > 0) {
				forwardLeft = source.right;
				forwardRight = target.right;
				turnDirection = 1;
			} else {
				forwardLeft = -source.right;
				forwardRight = -target.right;
				turnDirection = -1;
			}

			// The perpendiculars through the two tangent points meet at the circle's center;
			// because both points are equally far from the intersection, the center is equally far
			// from both.
			Utils.LineLineIntersection(out Vector3 turningCenter, turningStart.position, forwardLeft, turningEnd.position, forwardRight);

			float radiusToCenter = Vector3.Distance(turningStart.position, turningCenter);
			// Degrees of heading change per unit of arc length, signed by turn side; for example,
			// radius 10 gives 360 / 62.83, about 5.73. FindCollisions reads a positive value as a
			// right turn.
			float turningAngleDegrees = 360 / (radiusToCenter * 2 * Mathf.PI) * turnDirection;

			// Turns either way are compared with the limit.
			if (Mathf.Abs(turningAngleDegrees) > VehicleController.MaxRotationAngle) {
				throw new ArgumentException("A turn is too sharp. Vehicles wouldn't be able to traverse it.");
			}

			// Divide by turning angle to compensate for the fact that bigger turning angle gives less precision
			float maxSpeed = Mathf.Abs(TurningSpeedCoefficient / turningAngleDegrees);

			// When making a turn longer, split it in two parts:
			// First straight:
			//   ->
			//    X
			//    |
			//    |
			//    v
			// Then turning:
			//    |
			//    |
			//   <-
			//    X

			EdgePart[] parts = null;

			switch (shape) {
				case Shape.Turning:
					parts = new EdgePart[1];
					parts[0] = new TurningEdgePart(turningStart, turningEnd, maxSpeed, turningCenter, turningAngleDegrees);
					break;
				case Shape.TurningThenStraight:
					parts = new EdgePart[2];
					parts[0] = new TurningEdgePart(turningStart, turningEnd, maxSpeed, turningCenter, turningAngleDegrees);
					parts[1] = new StraightEdgePart(turningEnd, target, float.PositiveInfinity);
					break;
				case Shape.StraightThenTurning:
					parts = new EdgePart[2];
					parts[0] = new StraightEdgePart(source, turningStart, float.PositiveInfinity);
					parts[1] = new TurningEdgePart(turningStart, turningEnd, maxSpeed, turningCenter, turningAngleDegrees);
					break;
			}

			return parts;
		} else {
			return null;
		}
	}

	/// <summary>
	/// Appends the driver, records the previous back driver as its predecessor, and informs any
	/// intersection entered at the target waypoint. Collision checking on the vehicle is switched
	/// off when the source waypoint opens a collision-free zone; UnregisterFirstDriver switches it
	/// back on when the target waypoint closes one.
	/// </summary>
	public void RegisterDriver (ArtificialDriver driver) {
		// The back must be read before AddToBack; otherwise the driver would become its own
		// predecessor.
		vehiclesBefore[driver] = vehicles.Count > 0 ? vehicles[vehicles.Count - 1] : null;

		vehicles.AddToBack(driver);

		if (targetWaypoint.EnteringIntersection != null) {
			targetWaypoint.EnteringIntersection.RegisterDriver(driver);
		}

		if (sourceWaypoint.EnteringFreeCollisionZone) {
			driver.Controller.GetComponentInChildren<CollisionCheck>().CollisionCheckEnabled = false;
		}
	}

	/// <summary>
	/// Removes the front driver, so drivers must be unregistered in the order in which they
	/// registered.
	/// </summary>
	public void UnregisterFirstDriver () {
		ArtificialDriver driver = vehicles.RemoveFromFront();

		vehiclesBefore.Remove(driver);

		if (targetWaypoint.LeavingIntersection != null) {
			targetWaypoint.LeavingIntersection.PreunregisterDriver(driver);
		}

		if (sourceWaypoint.LeavingIntersection != null) {
			sourceWaypoint.LeavingIntersection.UnregisterDriver(driver);
		}

		if (targetWaypoint.LeavingFreeCollisionZone) {
			driver.Controller.GetComponentInChildren<CollisionCheck>().CollisionCheckEnabled = true;
		}

		// The new front driver has no driver ahead of it on this edge, so its predecessor entry is
		// cleared.
		if (vehicles.Count > 0) {
			vehiclesBefore[vehicles[0]] = null;
		}
	}

	/// <summary>
	/// A driver not currently registered on this edge makes the indexer throw KeyNotFoundException;
	/// a null result means there is no driver ahead.
	/// </summary>
	public ArtificialDriver GetDriverBefore (ArtificialDriver driver) {
		return vehiclesBefore[driver];
	}

	public ArtificialDriver GetLastDriver () {
		return vehicles.Count > 0 ? vehicles[vehicles.Count - 1] : null;
	}

	/// <summary>
	/// Walks the parts from the source, adding whole lengths until a part's start-to-end segment
	/// roughly contains the point, then adds the distance within that part. For parts of 5 and 10
	/// with the point 2 units into the second, this gives 7; if no part matches, the full length is
	/// returned.
	/// </summary>
	public float GetDistanceFromSource (Vector3 point) {
		float distance = 0;

		for (int i = 0; i < parts.Length; i++) {
			if (Utils.IsPointRoughlyOnLineSegment(point, parts[i].Start.position, parts[i].End.position)) {
				distance += parts[i].GetDistanceFromStart(point);
				break;
			} else {
				distance += parts[i].Length;
			}
		}

		return distance;
	}

	/// <summary>
	/// Same walk, but backwards from the target end, using each part's distance to its end.
	/// </summary>
	public float GetDistanceFromTarget (Vector3 point) {
		float distance = 0;

		for (int i = parts.Length - 1; i >= 0; i--) {
			if (Utils.IsPointRoughlyOnLineSegment(point, parts[i].Start.position, parts[i].End.position)) {
				distance += parts[i].GetDistanceToEnd(point);
				break;
			} else {
				distance += parts[i].Length;
			}
		}

		return distance;
	}

	/// <summary>
	/// Uses the smallest distance from the other vehicle's position to any part. With a half length
	/// of 2 and a half width of 1, the other vehicle must be more than 3 units away, and exactly 3
	/// counts as too close.
	/// </summary>
	public bool IsOtherVehicleFarEnough (VehicleController traverser, VehicleController otherVehicle) {
		float minimumDistance = float.PositiveInfinity;

		for (int i = 0; i < parts.Length; i++) {
			float distance = parts[i].GetDistance(otherVehicle.transform.position);

			if (distance < minimumDistance) {
				minimumDistance = distance;
			}
		}

		return minimumDistance > otherVehicle.HalfVehicleLength + traverser.HalfVehicleWidth;
	}

	/// <summary>
	/// Concatenates each part's vertices in path order; the point where two parts join appears
	/// twice, once as one part's end and once as the next part's start.
	/// </summary>
	public IReadOnlyList<Vector3> GetVertices () {
		// This list of enumerables is used to first collect all points for all edge parts
		// and then add them all together by copying them into 'vertices'
		IReadOnlyList<Vector3>[] vs = new IReadOnlyList<Vector3>[parts.Length];
		int count = 0;
		for (int i = 0; i < parts.Length; i++) {
			vs[i] = parts[i].GetVertices();
			count += vs[i].Count;
		}

		// Copy into 'vertices'
		Vector3[] vertices = new Vector3[count];
		int index = 0;
		for (int i = 0; i < vs.Length; i++) {
			for (int j = 0; j < vs[i].Count; j++) {
				vertices[index++] = vs[i][j];
			}
		}

		return vertices;
	}

	/// <summary>
	/// Intersects every part of one edge with every part of the other and returns each crossing
	/// point paired with the angle in degrees (0 to 180) between the two travel directions there.
	/// Straight parts use their start heading and arcs use the tangent at the crossing point. The
	/// set merges only tuples that are exactly equal.
	/// </summary>
	public static HashSet<(Vector3, float)> FindCollisions (Edge edge1, Edge edge2) {
		HashSet<(Vector3, float)> set = new HashSet<(Vector3, float)>();

		for (int i = 0; i < edge1.parts.Length; i++) {
			EdgePart part1 = edge1.parts[i];

			for (int j = 0; j < edge2.parts.Length; j++) {
				EdgePart part2 = edge2.parts[j];

				if (part1 is StraightEdgePart && part2 is StraightEdgePart) {
					if (Utils.LineSegmentLineSegmentIntersection(out Vector3 point, part1.Start.position, part1.End.position, part2.Start.position, part2.End.position)) {
						set.Add((point, Vector3.Angle(part1.Start.forward, part2.Start.forward)));
					}
				} else if (part1 is StraightEdgePart && part2 is TurningEdgePart turningPart2) {
					bool turningRight = turningPart2.TargetTurningAngle > 0;

					List<Vector3> points = Utils.CircularArcLineSegmentIntersection(turningPart2.TurningCenter, part2.Start.position, part2.End.position, turningRight, part1.Start.position, part1.End.position);

					for (int k = 0; k < points.Count; k++) {
						Vector3 point = points[k];

						set.Add((point, Vector3.Angle(part1.Start.forward, GetForwardVectorAtCirclePoint(point, turningPart2, turningRight))));
					}
				} else if (part1 is TurningEdgePart turningPart1 && part2 is StraightEdgePart) {
					bool turningRight = turningPart1.TargetTurningAngle > 0;

					List<Vector3> points = Utils.CircularArcLineSegmentIntersection(turningPart1.TurningCenter, part1.Start.position, part1.End.position, turningRight, part2.Start.position, part2.End.position);

					for (int k = 0; k < points.Count; k++) {
						Vector3 point = points[k];

						set.Add((point, Vector3.Angle(part2.Start.forward, GetForwardVectorAtCirclePoint(point, turningPart1, turningRight))));
					}
				} else {
					// Any pair not matched above is cast to two arcs; an EdgePart of another
					// subtype would make this cast throw InvalidCastException.
					turningPart1 = (TurningEdgePart) part1;
					turningPart2 = (TurningEdgePart) part2;

					bool turningRightPart1 = turningPart1.TargetTurningAngle > 0;
					bool turningRightPart2 = turningPart2.TargetTurningAngle > 0;

					List<Vector3> points = Utils.CircularArcCircularArcIntersection(turningPart1.TurningCenter, part1.Start.position, part1.End.position, turningRightPart1, turningPart2.TurningCenter, part2.Start.position, part2.End.position, turningRightPart2);

					for (int k = 0; k < points.Count; k++) {
						Vector3 point = points[k];

						set.Add((point, Vector3.Angle(GetForwardVectorAtCirclePoint(point, turningPart1, turningRightPart1), GetForwardVectorAtCirclePoint(point, turningPart2, turningRightPart2))));
					}
				}
			}
		}

		return set;
	}

	/// <summary>
	/// Tangent to the arc at 'point': the cross product of the radius with down for a right turn or
	/// with up for a left turn. For a right turn centered at (r,0,0) with the point at the origin,
	/// this gives (0,0,r), the +z heading a vehicle has there.
	/// </summary>
	private static Vector3 GetForwardVectorAtCirclePoint (Vector3 point, TurningEdgePart part, bool turningRight) {
		return Vector3.Cross(point - part.TurningCenter, turningRight ? Vector3.down : Vector3.up);
	}
}
