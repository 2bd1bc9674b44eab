/*
 * Straight segment piece whose length is the start-to-end distance; its distance queries are plain
 * Euclidean measures to an endpoint or to the segment.
 */
using System.Collections.Generic;
using UnityEngine;
using Utils = Utility;

public class StraightEdgePart : EdgePart {

	public StraightEdgePart (Transform start, Transform end, float maxSpeed) : base(start, end, maxSpeed, Vector3.Distance(start.position, end.position)) { }

	public override float GetDistanceFromStart (Vector3 point) {
		return Vector3.Distance(Start.position, point);
	}

	public override float GetDistanceToEnd (Vector3 point) {
		return Vector3.Distance(End.position, point);
	}

	public override IReadOnlyList<Vector3> GetVertices () {
		// Three points, start, midpoint and end, are enough to describe a line.
		return new Vector3[] { Start.position, (Start.position + End.position) / 2, End.position };
	}

    public override float GetDistance(Vector3 point) {
        return Utility.DistanceFromLineSegment(point, Start.position, End.position);
    }
}
