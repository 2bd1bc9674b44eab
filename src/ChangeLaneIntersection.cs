using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Lets a driver enter only if no edge that conflicts with its path is in use and no queued driver
/// conflicts with it. Every other driver waits at the end of its current edge.
/// </summary>
public class ChangeLaneIntersection : Intersection
{
    private readonly Dictionary<Edge, AdditionalEdgeData> edgeData = new Dictionary<Edge, AdditionalEdgeData>();

    private readonly Queue<ArtificialDriver> queue = new Queue<ArtificialDriver>();

    private class AdditionalEdgeData
    {
        /// <summary>
        /// The edges blocked by this edge.
        /// </summary>
        public HashSet<Edge> BlocksEdges { get; } = new HashSet<Edge>();

        /// <summary>
        /// Gets or sets a value indicating whether edge is active, meaning the number of users has not been 0 before.
        /// </summary>
        public bool Active { get; set; }

        /// <summary>
        /// Gets or sets the number of edges blocking this edge.
        /// </summary>
        public int TimesBlocked { get; set; }

        /// <summary>
        /// Gets or sets the number of users.
        /// </summary>
        public int Users { get; set; }
    }

    protected override void ConfigureInternally(IReadOnlyList<IReadOnlyList<Waypoint>> entryWaypointWays,
        IReadOnlyList<IReadOnlyList<Waypoint>> leaveWaypointWays)
    {
        //Only the first way of exit waypoints is relevant, as there is only one right.
        for (int i = 0; i < leaveWaypointWays[0].Count; i++)
        {
            List<Edge> edgesTo = leaveWaypointWays[0][i].EdgesTo;
            for (int j = 0; j < edgesTo.Count; j++)
            {
                Edge edge = edgesTo[j];
                edgeData[edge] = new AdditionalEdgeData();
                AdditionalEdgeData currentEdgeData = edgeData[edge];
                //Find out all edges blocked by this edge. First, those on the same line.
                for (int k = 0; k < edgesTo.Count; k++)
                {
                    if (k != j)
                    {
                        currentEdgeData.BlocksEdges.Add(edgesTo[k]);
                    }
                }

                //Now check all edges of all other lines for an overlap.
                for (int k = 0; k < leaveWaypointWays[0].Count; k++)
                {
                    if (k != i)
                    {
                        List<Edge> compareEdgesTo = leaveWaypointWays[0][k].EdgesTo;
                        for (int m = 0; m < compareEdgesTo.Count; m++)
                        {
                            Edge compareEdge = compareEdgesTo[m];
                            // Paths from the same source are skipped; a shared start alone does
                            // not count as a block.
                            if (edge.SourceWaypoint != compareEdge.SourceWaypoint &&
                                Edge.FindCollisions(edge, compareEdge).Count > 0)
                            {
                                currentEdgeData.BlocksEdges.Add(compareEdge);
                            }
                        }
                    }
                }
            }
        }
    }

    protected override void RegisterDriverInternally(ArtificialDriver driver)
    {
        Edge nextEdge = driver.NextEdge;
        AdditionalEdgeData nextEdgeData = edgeData[nextEdge];
        if (nextEdgeData.TimesBlocked == 0)
        {
            //Check if any vehicle in the queue is one that blocks (or is blocked by) this edge.
            foreach (ArtificialDriver other in queue)
            {
                // A newly arrived driver also waits behind a queued driver whose next edge it
                // blocks, or that is queued on the path this driver wants, so a free path cannot
                // be used to get past waiting drivers.
                if (nextEdgeData.BlocksEdges.Contains(other.NextEdge) || nextEdge == other.NextEdge)
                {
                    queue.Enqueue(driver);
                    driver.StopPoint = driver.CurrentEdge.TargetWaypoint.transform.position;
                    return;
                }
            }

            //The driver is allowed to drive on. We need to block all edges blocked by this edge.
            nextEdgeData.Users++;
            // The blocked edges are counted only once per active period, however many users share
            // this edge.
            if (!nextEdgeData.Active)
            {
                ActivateEdge(nextEdgeData);
            }
        }
        else
        {
            queue.Enqueue(driver);
            driver.StopPoint = driver.CurrentEdge.TargetWaypoint.transform.position;
        }
    }

    protected override void UnregisterDriverInternally(ArtificialDriver driver)
    {
        AdditionalEdgeData currentEdgeData = edgeData[driver.CurrentEdge];
        // Blocks are released only when the last user leaves. Waiting drivers are then released in
        // queue order, stopping at the first one still blocked.
        if (--currentEdgeData.Users == 0)
        {
            currentEdgeData.Active = false;
            //Set all edges this edge blocked back to normal state.
            foreach (Edge blocked in currentEdgeData.BlocksEdges)
            {
                --edgeData[blocked].TimesBlocked;
            }

            //Handle all vehicles which wait until the edge is not used anymore.
            while (queue.Count > 0)
            {
                AdditionalEdgeData nextData = edgeData[queue.Peek().NextEdge];
                // The head of the queue is still blocked, so everyone behind it keeps waiting to
                // preserve order.
                if (nextData.TimesBlocked != 0)
                {
                    break;
                }

                queue.Dequeue().StopPoint = null;
                nextData.Users++;
                if (!nextData.Active)
                {
                    ActivateEdge(nextData);
                }
            }
        }
    }

    private void ActivateEdge(AdditionalEdgeData edgeData)
    {
        edgeData.Active = true;
        foreach (Edge blocked in edgeData.BlocksEdges)
        {
            ++this.edgeData[blocked].TimesBlocked;
        }
    }

    protected override void ResetStateInternally()
    {
        queue.Clear();
        foreach (AdditionalEdgeData data in edgeData.Values)
        {
            data.Active = false;
            data.TimesBlocked = 0;
            data.Users = 0;
        }
    }
}
