/*
 * Circular-arc piece around TurningCenter. Its length, and distances along it, come from the arc
 * length between two points on the circle, and TargetTurningAngle keeps the signed
 * degrees-per-unit value that CalculateTurn supplied.
 */
using System.Collections.Generic;
using UnityEngine;
using Utils = Utility;

public class TurningEdgePart : EdgePart {

	public Vector3 TurningCenter {
		get;
	}

	public float TargetTurningAngle {
		get;
	}

	public TurningEdgePart (Transform start, Transform end, float maxSpeed, Vector3 turningCenter, float targetTurningAngle) : base(start, end, maxSpeed, Utils.CircularArcLength(turningCenter, start.position, end.position)) {
		TurningCenter = turningCenter;

		TargetTurningAngle = targetTurningAngle;
	}

	public override float GetDistanceFromStart (Vector3 point) {
		return Utils.CircularArcLength(TurningCenter, Start.position, point);
	}

	public override float GetDistanceToEnd (Vector3 point) {
		return Utils.CircularArcLength(TurningCenter, point, End.position);
	}

	public override IReadOnlyList<Vector3> GetVertices () {
		float angle = Vector3.SignedAngle(Start.forward, End.forward, Vector3.up);

		// The cast applies to the absolute angle before the integer division; for example, 95.7
		// degrees gives 9 inner vertices, 11 in all, each about 9.57 degrees apart.
		int verticesCount = (int) System.Math.Abs(angle) / 10;
		float anglePerVertex = angle / (verticesCount + 1);

		Vector3 pos = Start.position;
		Quaternion rot = Start.rotation;
		Vector3[] vertices = new Vector3[verticesCount + 2];
		vertices[0] = Start.position;

		for (int i = 1; i <= verticesCount; i++) {
			// Samples by rotating the Start transform itself about the center, so the position and
			// rotation saved above must be restored afterwards.
			Start.RotateAround(TurningCenter, Vector3.up, anglePerVertex);
			vertices[i] = Start.position;
		}

		Start.SetPositionAndRotation(pos, rot);
		vertices[vertices.Length - 1] = End.position;

		return vertices;
	}

    public override float GetDistance(Vector3 point) {
        return Utility.DistanceFromCircularArc(point, TurningCenter, Start, End);
    }
}
