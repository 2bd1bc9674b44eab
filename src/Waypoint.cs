/*
 * A graph node for routing, holding its outgoing and incoming edges together with links to the
 * intersections it enters or leaves and flags marking free-collision-zone boundaries.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class Waypoint : MonoBehaviour
{
    private readonly List<Edge> edgesFrom = new List<Edge>();
    public List<Edge> EdgesFrom => edgesFrom;
    /// <summary>
    /// The first outgoing edge, taken as the one to follow; a waypoint with several outgoing edges
    /// yields whichever was added first.
    /// </summary>
    public Edge FollowingEdge
    {
        get
        {
            if (edgesFrom.Count == 0)
            {
                // Reading the following edge of a dead-end waypoint throws instead of returning
                // null.
                throw new Exception("Trying to access a following edge of a waypoint that has none.");
            }
            return edgesFrom[0];
        }
    }

    private readonly List<Edge> edgesTo = new List<Edge>();
    public List<Edge> EdgesTo => edgesTo;

    public GeneratorStandardIntersection GeneratorIntersection { get; set; }

    private Intersection enteringIntersection, leavingIntersection;
    public Intersection EnteringIntersection { get => enteringIntersection; set => enteringIntersection = value; }
    public Intersection LeavingIntersection { get => leavingIntersection; set => leavingIntersection = value; }

    private bool enteringFreeCollisionZone, leavingFreeCollisionZone;
    public bool EnteringFreeCollisionZone { get => enteringFreeCollisionZone; set => enteringFreeCollisionZone = value; }
    public bool LeavingFreeCollisionZone { get => leavingFreeCollisionZone; set => leavingFreeCollisionZone = value; }
}
