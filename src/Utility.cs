using System.Collections.Generic;
using UnityEngine;

public static class Utility
{
	/// <summary>
	/// Marker attribute only; it has no members of its own.
	/// </summary>
	public class ReadOnlyAttribute : PropertyAttribute
	{

	}

	/// <summary>
	/// Checks if there is an intersection between the two provided lines.
	/// </summary>
	/// <param name="intersection">The resulting intersection if it exists.</param>
	public static bool LineLineIntersection(out Vector3 intersection, Vector3 line1Point, Vector3 line1Direction, Vector3 line2Point, Vector3 line2Direction)
	{
		Vector3 lineBetweenPoints = line2Point - line1Point;
		Vector3 crossLine1ByLine2Direction = Vector3.Cross(line1Direction, line2Direction);
		Vector3 crossLineByLine2Direction = Vector3.Cross(lineBetweenPoints, line2Direction);

		// The lines must be coplanar, with the dot product near zero, and not parallel, with a
		// cross product not near zero; otherwise no single crossing exists.
		if (Mathf.Abs(Vector3.Dot(lineBetweenPoints, crossLine1ByLine2Direction)) < 0.0001f &&
			crossLine1ByLine2Direction.sqrMagnitude > 0.0001f)
		{
			// s is the parameter along line1, so directions need not be normalized; for example
			// with line1 (0,0,0)+s(2,0,0) and line2 (1,0,-1)+t(0,0,1), s is 0.5 and the crossing
			// is (1,0,0).
			float s = Vector3.Dot(crossLineByLine2Direction, crossLine1ByLine2Direction) / crossLine1ByLine2Direction.sqrMagnitude;
			intersection = line1Point + line1Direction * s;

			return true;
		}
		else
		{
			intersection = Vector3.zero;
			return false;
		}
	}

	/// <summary>
	/// Checks if the point is on a line segment. Assumes the point belongs to the line.
	/// </summary>
	/// <param name="point">Point on the line.</param>
	/// <param name="lineSegmentStart">Line segment's starting point.</param>
	/// <param name="lineSegmentEnd">Line segment's ending point</param>
	public static bool IsPointRoughlyOnLineSegment(Vector3 point, Vector3 lineSegmentStart, Vector3 lineSegmentEnd)
    {
		// Both dot products are non-negative only between the two ends, ends included; a point off
		// the line still passes if its projection lies within the segment.
		bool dotProduct1 = Vector3.Dot(lineSegmentEnd - lineSegmentStart, point - lineSegmentStart) >= 0;
		bool dotProduct2 = Vector3.Dot(lineSegmentStart - lineSegmentEnd, point - lineSegmentEnd) >= 0;

		return dotProduct1 && dotProduct2;
	}

	/// <summary>
	/// Checks if there is an intersection between the two provided line segments.
	/// </summary>
	/// <param name="intersection">The resulting intersection. Only valid when there is one.</param>
	public static bool LineSegmentLineSegmentIntersection(out Vector3 intersection, Vector3 lineSegment1Start, Vector3 lineSegment1End, Vector3 lineSegment2Start, Vector3 lineSegment2End)
	{
		// Vectors pointing to the ends of each line segment
		Vector3 line1Direction = lineSegment1End - lineSegment1Start;
		Vector3 line2Direction = lineSegment2End - lineSegment2Start;

		// Segment ends act as line directions, so s runs from 0 to 1 along segment 1.
		if (LineLineIntersection(out intersection, lineSegment1Start, line1Direction, lineSegment2Start, line2Direction) &&
			IsPointRoughlyOnLineSegment(intersection, lineSegment1Start, lineSegment1End) &&
			IsPointRoughlyOnLineSegment(intersection, lineSegment2Start, lineSegment2End))
		{
			return true;
		}
		else
		{
			intersection = Vector3.zero;
			return false;
		}
	}

	public static bool IsPointPastTransform(Vector3 point, Transform transform)
	{
		Vector3 localPos = transform.InverseTransformPoint(point);

		// Points exactly level with the transform count as past it.
		return localPos.z >= 0;
	}

	public static float GetSide(Vector3 point, Transform transform)
	{
		// See: https://stackoverflow.com/a/3461533
		Vector3 signVector = transform.forward;
		Vector3 otherVector = point - transform.position;

		// The 2D cross product in the XZ plane; y is ignored. Mathf.Sign returns 1 for 0, so a
		// point on the line reads as the positive side.
		return Mathf.Sign(-signVector.x * otherVector.z + signVector.z * otherVector.x);
	}

	public static float GetSide(Vector3 point, Vector3 lineStart, Vector3 lineEnd)
    {
        // See: https://stackoverflow.com/a/3461533
        Vector3 signVector = lineEnd - lineStart;
        Vector3 otherVector = point - lineStart;
        float sign = -signVector.x * otherVector.z + signVector.z * otherVector.x;

        // Near-collinear points return 0 so callers can treat them as on the line.
        if (Mathf.Abs(sign) < 0.0001f)
        {
            return 0;
        }

        return Mathf.Sign(sign);
    }

	public static List<Vector3> CircularArcLineSegmentIntersection(Vector3 circleCenter, Vector3 circularArcStart, Vector3 circularArcEnd, bool circleTurnsRight, Vector3 lineSegmentStart, Vector3 lineSegmentEnd)
    {
		List<Vector3> intersections = new List<Vector3>();

        // Based on: https://mathworld.wolfram.com/Circle-LineIntersection.html

        // The x-component of the direction from line start to line end
        float dx = lineSegmentEnd.x - lineSegmentStart.x;
		// The z-component of the direction from line start to line end
		float dz = lineSegmentEnd.z - lineSegmentStart.z;

		// The *squared* radius of the circle. No point in squaring it when we also use squared values for various distances
		float squaredCircleRadius = (circularArcStart - circleCenter).sqrMagnitude;

		float qDistanceSq = (dx * dx) + (dz * dz);
		float b = 2 * (dx * (lineSegmentStart.x - circleCenter.x) + dz * (lineSegmentStart.z - circleCenter.z));
		float qDet = (lineSegmentStart.x - circleCenter.x) * (lineSegmentStart.x - circleCenter.x) + (lineSegmentStart.z - circleCenter.z) * (lineSegmentStart.z - circleCenter.z) - squaredCircleRadius;
		// This is the discriminant of the quadratic in t, where t = 0 is the segment start and t =
		// 1 is its end.
		float discrim = b * b - 4 * qDistanceSq * qDet;

		// A zero-length segment would divide by zero below; a small negative discriminant from
		// rounding is still treated as tangent.
		if (qDistanceSq <= 0.0000001f || discrim < -0.0000001f)
		{
			// No valid intersection
			return intersections;
		}

		float t;
		float circleHeight = circleCenter.y;

		// One or two intersections
		if (discrim < 0.0000001f && discrim > -0.0000001f)
		{
			// One intersection
			t = -b / (2 * qDistanceSq);

			// Results take the circle's y, so inputs are assumed to lie in one horizontal plane.
			intersections.Add(new Vector3(lineSegmentStart.x + t * dx, circleHeight, lineSegmentStart.z + t * dz));
		}
		else
		{
            // Two intersections
            float discriminantRoot = Mathf.Sqrt(discrim);

			t = (-b + discriminantRoot) / (2 * qDistanceSq);

			intersections.Add(new Vector3(lineSegmentStart.x + t * dx, circleHeight, lineSegmentStart.z + t * dz));
			
			t = (-b - discriminantRoot) / (2 * qDistanceSq);

			intersections.Add(new Vector3(lineSegmentStart.x + t * dx, circleHeight, lineSegmentStart.z + t * dz));
		}

		for (int i = intersections.Count - 1; i >= 0; i--)
		{
			Vector3 intersection = intersections[i];

			// An arc turning right is taken to lie on the -1 side of its chord, and an arc turning
			// left on the +1 side.
			float modifier = circleTurnsRight ? -1 : 1;
			float sideOfCircularArc = GetSide(intersection, circularArcStart, circularArcEnd);

			// Check if the intersections are on the circular arc
			if (!IsPointRoughlyOnLineSegment(intersection, lineSegmentStart, lineSegmentEnd) || (sideOfCircularArc != 0 && modifier != sideOfCircularArc))
            {
				intersections.RemoveAt(i);
            }
		}

		return intersections;
	}

	public static List<Vector3> CircularArcCircularArcIntersection(Vector3 circle1Center, Vector3 circularArc1Start, Vector3 circularArc1End, bool circle1TurnsRight, Vector3 circle2Center, Vector3 circularArc2Start, Vector3 circularArc2End, bool circle2TurnsRight)
    {
		List<Vector3> intersections = new List<Vector3>();

		// Based on: https://stackoverflow.com/a/12221414

		float r1 = Vector3.Distance(circularArc1Start, circle1Center);
		float r2 = Vector3.Distance(circularArc2Start, circle2Center);
		float dx = circle1Center.x - circle2Center.x;
		float dz = circle1Center.z - circle2Center.z;

		float distance = Mathf.Sqrt(dx * dx + dz * dz);
		
		// For circles that touch from outside, the one contact point lies on the line between the
		// centres at r1/(r1+r2).
		if (Mathf.Abs(distance - (r1 + r2)) < 0.0000001f)
		{
			intersections.Add(Vector3.Lerp(circle1Center, circle2Center, r1 / (r1 + r2)));
		}
		else if (distance <= r1 + r2 && distance >= Mathf.Abs(r1 - r2) && !(distance == 0 && r1 == r2))
		{
			float circlesHeight = circle1Center.y;

            // a is the distance from centre 1 to the chord joining the two crossings; h is half
            // that chord's length.
            float a = (r1 * r1 - r2 * r2 + distance * distance) / (2 * distance);
			float h = Mathf.Sqrt(r1 * r1 - a * a);
			float x2 = circle1Center.x + a * (circle2Center.x - circle1Center.x) / distance;
			float z2 = circle1Center.z + a * (circle2Center.z - circle1Center.z) / distance;

			// The two points are offset by h at right angles to the line between the centres, one
			// on each side.
			intersections.Add(new Vector3(x2 + h * (circle2Center.z - circle1Center.z) / distance, circlesHeight, z2 - h * (circle2Center.x - circle1Center.x) / distance));
			intersections.Add(new Vector3(x2 - h * (circle2Center.z - circle1Center.z) / distance, circlesHeight, z2 + h * (circle2Center.x - circle1Center.x) / distance));
		}

		for (int i = intersections.Count - 1; i >= 0; --i)
		{
			Vector3 intersection = intersections[i];

			float modifier1 = circle1TurnsRight ? -1 : 1;
			float modifier2 = circle2TurnsRight ? -1 : 1;
			float sideOfCircularArc1 = GetSide(intersection, circularArc1Start, circularArc1End);
			float sideOfCircularArc2 = GetSide(intersection, circularArc2Start, circularArc2End);

			// Check if the intersections are on the circular arcs
			if ((sideOfCircularArc1 != 0 && modifier1 != sideOfCircularArc1) || (sideOfCircularArc2 != 0 && modifier2 != sideOfCircularArc2))
			{
				intersections.RemoveAt(i);
			}
		}

		return intersections;
	}

	public static float DistanceFromLineSegment(Vector3 point, Vector3 lineSegmentStart, Vector3 lineSegmentEnd)
	{
		Vector3 closestPoint;

		// A projection before the start clamps to the start, and one past the end clamps to the
		// end.
		if (Vector3.Dot(lineSegmentEnd - lineSegmentStart, point - lineSegmentStart) < 0)
		{
			// The closest point is the line's start
			closestPoint = lineSegmentStart;
		}
		else if (Vector3.Dot(lineSegmentStart - lineSegmentEnd, point - lineSegmentEnd) < 0)
		{
			// The closest point is the line's end
			closestPoint = lineSegmentEnd;
		}
		else
		{
			// The closest point is somewhere on the line
			closestPoint = lineSegmentStart + Vector3.Project(point - lineSegmentStart, lineSegmentEnd - lineSegmentStart);
		}

		return Vector3.Distance(point, closestPoint);
	}

	public static float DistanceFromCircularArc(Vector3 point, Vector3 circleCenter, Transform circularArcStart, Transform circularArcEnd)
	{
		// Ends are checked by their forward axes, so the Transforms must point along the direction
		// of travel.
		if (Vector3.Dot(circularArcStart.forward, point - circularArcStart.position) < 0)
		{
			// The closest point is the arc's start point
			if (Vector3.Dot(circularArcEnd.forward, point - circularArcEnd.position) > 0)
			{
				// The point is behind the start and past the end, so take the nearer of the two
				return Mathf.Min(Vector3.Distance(point, circularArcStart.position), Vector3.Distance(point, circularArcEnd.position));
			}
			else
			{
				return Vector3.Distance(point, circularArcStart.position);
			}
		}
		else if (Vector3.Dot(circularArcEnd.forward, point - circularArcEnd.position) > 0)
		{
			// The closest point is the arc's end point
			return Vector3.Distance(point, circularArcEnd.position);
		}
		else
		{
			// The closest point is somewhere on the arc
			return Mathf.Abs(Vector3.Distance(point, circleCenter) - Vector3.Distance(circleCenter, circularArcStart.position));
		}
	}

	public static float CircularArcLength(Vector3 circleCenter, Vector3 circularArcStart, Vector3 circularArcEnd)
	{
		float circleRadius = Vector3.Distance(circularArcStart, circleCenter);
		// Vector3.Angle is at most 180 degrees, so an arc longer than a half circle comes out
		// short; for example radius 10 at 90 degrees gives about 15.71.
		float arcAngle = Vector3.Angle(circularArcStart - circleCenter, circularArcEnd - circleCenter);

		return circleRadius * Mathf.PI * arcAngle / 180.0f;
	}

	/// <summary>
	/// When a is 0 the division gives infinity or NaN; there is no linear fallback.
	/// </summary>
	public static float[] SolveQuadraticEquation(float a, float b, float c)
	{
		float discriminant = b * b - 4 * a * c;

		if (discriminant < 0)
		{
			return new float[0] { };
		}
		else if (discriminant == 0)
		{
			return new float[1] { -b / (2 * a) };
		}
		else
		{
			return new float[2] { (-b + Mathf.Sqrt(discriminant)) / (2 * a),
			(-b - Mathf.Sqrt(discriminant)) / (2 * a) };
		}
	}

	/// <summary>
	/// Coroutine that waits until some Time.fixedTime has passed.
	/// </summary>
	public static System.Collections.IEnumerator WaitForSecondsFixed(float seconds)
	{
		float finishedTime = Time.fixedTime + seconds;

		// Stops within half a tick of the target so float rounding in fixedTime does not add an
		// extra fixed step; zero or negative seconds return at once.
		while (finishedTime - Time.fixedTime > Time.fixedDeltaTime / 2)
		{
			yield return new WaitForFixedUpdate();
		}
	}
}
