/*
 * Base for one piece of an edge's path, holding start and end transforms, a speed cap and a length
 * fixed at construction; subclasses supply the distance and vertex queries.
 */
using System.Collections.Generic;
using UnityEngine;

public abstract class EdgePart {

	public Transform Start {
		get;
	}

	public Transform End {
		get;
	}

	public float MaxSpeed {
		get;
	}

	public float Length {
		get;
	}

	protected EdgePart (Transform start, Transform end, float maxSpeed, float length) {
		Start = start;
		End = end;

		MaxSpeed = maxSpeed;
		Length = length;
	}

	public abstract float GetDistanceFromStart (Vector3 point);

	public abstract float GetDistanceToEnd (Vector3 point);

	public abstract float GetDistance (Vector3 point);

	public abstract IReadOnlyList<Vector3> GetVertices ();
}
