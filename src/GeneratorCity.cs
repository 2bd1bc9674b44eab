/*
 * Builds an abstract street plan on a grid of Columns × Rows crossing points, surrounded by a ring
 * of edge points one step outside each border, with the four corner slots left empty. Each point
 * keeps a per-side state saying whether a road may start or end there. Each crossing point also
 * stores the lane counts entering and leaving through each side. Every road-adding method goes
 * through AddRoad, which marks a straight run of points and pushes newly reachable sides into
 * openStarts, the shared pool from which AddRandomRoads draws later starts. The main-road methods
 * finish by recomputing each point's design.
 */
using System;
using System.Collections.Generic;
using System.Linq;

public class GeneratorCity
{
    public int Columns { get; }
    public int Rows { get; }
    
    /// <summary>
    /// Chosen by CrossPoint.SetMainRoadDesign from how many sides carry lanes: more than two,
    /// exactly two, or the default when fewer.
    /// </summary>
    public enum CrossPointDesign
    {
        MainRoadsIntersection,
        MainRoads,
        SideRoadsOnly
    }
    
    private enum OuterPointDesign
    {
        MainRoad,
        SideRoad
    }

    /// <summary>
    /// Empty is the first member, so it is the default value that the code tests with == default,
    /// and it means no road reaches that side yet. Open marks a side a road may still use, and
    /// Closed marks a side already used.
    /// </summary>
    private enum GridPointState
    {
        Empty,
        Open,
        Closed
    }

    /// <summary>
    /// Both arrays are indexed by side: 0 is +y, 1 is +x, 2 is -y and 3 is -x, matching dx and dy
    /// in AddRandomRoads. StartStates[d] concerns a road leaving through side d, and EndStates[d] a
    /// road arriving through side d.
    /// </summary>
    private abstract class GridPoint
    {
        public GridPointState[] StartStates { get; } = new GridPointState[Directions];
        public GridPointState[] EndStates { get; } = new GridPointState[Directions];
    }

    private class OuterPoint : GridPoint
    {
        public OuterPointDesign OuterPointDesign { get; private set; } = OuterPointDesign.SideRoad;
        
        /// <summary>
        /// Edge points start fully Open, so any road walking outward can finish on them, and their
        /// inward sides are the first start candidates.
        /// </summary>
        public OuterPoint()
        {
            for (int i = 0; i < StartStates.Length; i++)
            {
                StartStates[i] = GridPointState.Open;
            }
            
            for (int i = 0; i < EndStates.Length; i++)
            {
                EndStates[i] = GridPointState.Open;
            }
        }

        /// <summary>
        /// Becomes MainRoad as soon as any side is Closed. Nothing sets it back to SideRoad, so
        /// later calls can only keep it or upgrade it.
        /// </summary>
        public void SetMainRoadDesign()
        {
            for (int i = 0; i < StartStates.Length; i++)
            {
                if (StartStates[i] == GridPointState.Closed)
                {
                    OuterPointDesign = OuterPointDesign.MainRoad;
                }
            }
            
            for (int i = 0; i < EndStates.Length; i++)
            {
                if (EndStates[i] == GridPointState.Closed)
                {
                    OuterPointDesign = OuterPointDesign.MainRoad;
                }
            }
        }
    }
    
    private class CrossPoint : GridPoint
    {
        public int[] IncomingLanes { get; } = new int[Directions];
        public int[] OutgoingLanes { get; } = new int[Directions];
        public CrossPointDesign CrossPointDesign { get; private set; } = CrossPointDesign.SideRoadsOnly;

        /// <summary>
        /// Crossing points start Empty and become Open only when a road starts on, ends on or
        /// passes through them, so random roads grow out from roads already placed.
        /// </summary>
        public CrossPoint()
        {
            for (int i = 0; i < StartStates.Length; i++)
            {
                StartStates[i] = GridPointState.Empty;
            }
            
            for (int i = 0; i < EndStates.Length; i++)
            {
                EndStates[i] = GridPointState.Empty;
            }
        }
        
        public void SetMainRoadDesign()
        {
            // Counts sides carrying lanes in either direction. A straight road through the point
            // gives 2 (MainRoads), and a crossing road raises it to 4 (MainRoadsIntersection).
            // With 0 or 1 the design keeps its previous value. Lanes present from side roads or
            // FillGrid at the time of the call are counted too.
            int mainRoadsCutsCount = 0;

            for (int i = 0; i < Directions; i++)
            {
                if (IncomingLanes[i] > 0 || OutgoingLanes[i] > 0)
                {
                    mainRoadsCutsCount++;
                }
            }
            
            if (mainRoadsCutsCount > 2)
            {
                CrossPointDesign = CrossPointDesign.MainRoadsIntersection;
            }
            else if (mainRoadsCutsCount == 2)
            {
                CrossPointDesign = CrossPointDesign.MainRoads;
            }
        }
    }

    private class Grid
    {
        private readonly int width;
        private readonly int height;
        private readonly GridPoint[,] gridPoints;

        public Grid(int width, int height)
        {
            this.width = width;
            this.height = height;
            
            // Two extra columns and rows hold the edge ring; the indexer shifts every coordinate
            // by one, so -1 and width or height become valid.
            gridPoints = new GridPoint[width + 2, height + 2];

            for (int i = 0; i < width; i++)
            {
                for (int j = 0; j < height; j++)
                {
                    this[i, j] = new CrossPoint();
                }
            }
            
            for (int i = 0; i < width; i++)
            {
                this[i, -1] = new OuterPoint();
                this[i, height] = new OuterPoint();
            }
            
            for (int j = 0; j < height; j++)
            {
                this[-1, j] = new OuterPoint();
                this[width, j] = new OuterPoint();
            }
        }
        
        public GridPoint this[int x, int y]
        {
            get => gridPoints[x + 1, y + 1];
            private set => gridPoints[x + 1, y + 1] = value;
        }

        /// <summary>
        /// Also accepts the four corner coordinates, whose slots stay null. A straight walk along a
        /// row or column from an edge or crossing point never reaches a corner.
        /// </summary>
        public bool Contains(int x, int y)
        {
            return x >= -1 && x <= width && y >= -1 && y <= height;
        }
    }

    private const int Directions = 4;
    private readonly Grid grid;
    /// <summary>
    /// Holds (x, y, side) start candidates. AddRoad and each AddRandomRoads call add to it, and
    /// AddRandomRoads removes from it. Entries may be stale or repeated, which is tolerated because
    /// a drawn entry's state is checked again.
    /// </summary>
    private readonly List<(int x, int y, int dir)> openStarts = new();

    public GeneratorCity(int columns, int rows)
    {
        this.Columns = columns;
        this.Rows = rows;
        grid = new Grid(columns, rows);
    }

    /// <summary>
    /// Returns the live array rather than a copy. Only crossing coordinates (0..Columns-1,
    /// 0..Rows-1) work; any other point throws at the cast or the array lookup.
    /// </summary>
    public int[] GetIncomingLanes(int x, int y)
    {
        return ((CrossPoint) grid[x, y]).IncomingLanes;
    }

    public int[] GetOutgoingLanes(int x, int y)
    {
        return ((CrossPoint) grid[x, y]).OutgoingLanes;
    }

    public CrossPointDesign GetCrossPointDesign(int x, int y)
    {
        return ((CrossPoint)grid[x, y]).CrossPointDesign;
    }

    /// <summary>
    /// Valid only for edge-ring points other than the corners.
    /// </summary>
    public bool IsMainRoad(int x, int y)
    {
        return ((OuterPoint) grid[x, y]).OuterPointDesign == OuterPointDesign.MainRoad;
    }

    private void SetMainRoadDesigns()
    {
        for (int i = 0; i < Columns; i++)
        {
            for (int j = 0; j < Rows; j++)
            {
                ((CrossPoint) grid[i, j]).SetMainRoadDesign();
            }
        }

        for (int i = 0; i < Columns; i++)
        {
            ((OuterPoint) grid[i, -1]).SetMainRoadDesign();
            ((OuterPoint) grid[i, Rows]).SetMainRoadDesign();
        }

        for (int j = 0; j < Rows; j++)
        {
            ((OuterPoint) grid[-1, j]).SetMainRoadDesign();
            ((OuterPoint) grid[Columns, j]).SetMainRoadDesign();
        }
    }

    /// <summary>
    /// Horizontal roads are placed before vertical ones, and the design pass runs once after both.
    /// </summary>
    public void AddMainRoads(int lanes, bool oneWay, int horizontal, int vertical)
    {
        AddParallelMainRoads(horizontal, false, lanes, oneWay);
        AddParallelMainRoads(vertical, true, lanes, oneWay);
        SetMainRoadDesigns();
    }

    private void AddParallelMainRoads(int count, bool vertical, int lanes, bool oneWay)
    {
        float linearRow;
        int roadStart;
        int roadEnd;
        int direction;
        
        if (vertical)
        {
            linearRow = Columns;
            roadStart = Rows;
            roadEnd = -1;
            direction = 2;
        }
        else
        {
            linearRow = Rows;
            roadStart = -1;
            roadEnd = Columns;
            direction = 1;
        }

        // Spaces the roads evenly, each centred in its band. Rows = 10 and count = 3 give a step
        // of 3.33 and positions 1.67, 5 and 8.33, that is rows 1, 5 and 8. With count 0 the step
        // is infinite and no road is added. With count above the number of lines, two roads can
        // land on the same line.
        float rowsByCount = linearRow / count;
        float linearStart = rowsByCount / 2;
        
        for (float i = linearStart; i < linearRow; i += rowsByCount)
        {
            int pointStart = (int) i;
            
            if (vertical)
            {
                AddRoad(pointStart, roadStart, pointStart, roadEnd, direction, lanes, oneWay, true);
            }
            else
            {
                AddRoad(roadStart, pointStart, roadEnd, pointStart, direction, lanes, oneWay, true);
            }
            
            (roadStart, roadEnd) = (roadEnd, roadStart);
            // Each next road runs the other way, because the ends are swapped and the direction
            // turns by 2, so neighbouring roads alternate.
            direction = (direction + 2) % Directions;
        }
    }

    /// <summary>
    /// Places L-shaped roads along the diagonal, corner k at ((k + 0.5) × Columns/count, (k + 0.5)
    /// × Rows/count). Columns = 8, Rows = 4 and count = 2 give corners at (2, 1) and (6, 3). With
    /// count 0 the step is infinite, the loop does not run, and only the design pass happens.
    /// </summary>
    public void AddTurningMainRoads(int lanes, bool oneWay, int count)
    {
        float lastColumn = Columns;
        float lastRow = Rows;
        float columnsByCount = lastColumn / count;
        float rowsByCount = lastRow / count;
        float linearColumnStart = columnsByCount / 2;
        float linearRowStart = rowsByCount / 2;
        
        // The first road enters heading +y and leaves heading -x.
        int direction1 = 0;
        int direction2 = 3;

        float x = linearColumnStart;
        float y = linearRowStart;
        
        while (x < lastColumn && y < lastRow)
        {
            // After each road the pair becomes (opposite of the second, opposite of the first),
            // cycling (0, 3), (1, 2), (0, 3). Roads therefore alternate between entering from the
            // bottom and leaving left, and entering from the left and leaving down.
            AddTurningMainRoad((int) x, (int) y, direction1, direction2, lanes, oneWay);
            (direction1, direction2) = (GetOppositeDirection(direction2), GetOppositeDirection(direction1));
            x += columnsByCount;
            y += rowsByCount;
        }
        
        SetMainRoadDesigns();
    }

    private void AddTurningMainRoad(int crossPointX, int crossPointY, int directionToCross, int directionFromCross, int lanes, bool oneWay)
    {
        (int x, int y)[] endPoints = {
            (crossPointX, Rows), // 0
            (Columns, crossPointY), // 1
            (crossPointX, -1), // 2
            (-1, crossPointY) // 3
        };
        
        // endPoints[d] is the edge point reached by going from the corner in direction d. So this
        // leg starts at the edge behind directionToCross, the next leg ends at the edge ahead of
        // directionFromCross, and the corner takes both the end of one leg and the start of the
        // other.
        AddRoad(endPoints[GetOppositeDirection(directionToCross)].x, endPoints[GetOppositeDirection(directionToCross)].y, 
            crossPointX, crossPointY, directionToCross, lanes, oneWay, true);
        
        AddRoad(crossPointX, crossPointY, endPoints[directionFromCross].x, endPoints[directionFromCross].y, 
            directionFromCross, lanes, oneWay, true);
    }

    public void AddRandomMainRoads(int lanes, bool oneWay, int count, Random random)
    {
        AddRandomRoads(count, oneWay, true, random, () => lanes);
        SetMainRoadDesigns();
    }

    /// <summary>
    /// Closes every unused side of every crossing point and gives it lanes both ways; sides already
    /// Closed keep their lanes. Edge points and openStarts are left untouched.
    /// </summary>
    public void FillGrid(int lanes)
    {
        for (int i = 0; i < Columns; i++)
        {
            for (int j = 0; j < Rows; j++)
            {
                CrossPoint point = (CrossPoint)grid[i, j];
                
                for (int k = 0; k < Directions; k++)
                {
                    if (point.StartStates[k] != GridPointState.Closed)
                    {
                        point.StartStates[k] = GridPointState.Closed;
                        point.OutgoingLanes[k] = lanes;
                    }

                    if (point.EndStates[k] != GridPointState.Closed)
                    {
                        point.EndStates[k] = GridPointState.Closed;
                        point.IncomingLanes[k] = lanes;
                    }
                }
            }
        }
    }

    public void AddRandomSideRoads(int count, int minLanes, int maxLanes, bool oneWay, Random random)
    {
        // Random.Next excludes its upper bound, hence maxLanes + 1: minLanes 1 and maxLanes 3 give
        // 1, 2 or 3. The delegate is invoked once per road, so each side road gets its own draw.
        AddRandomRoads(count, oneWay, false, random, () => random.Next(minLanes, maxLanes + 1));
    }

    /// <summary>
    /// The outer ring is added to openStarts on every call, so repeated calls add duplicate
    /// candidates. A drawn candidate that is already Closed, or has no open finish, does not
    /// count toward count.
    /// </summary>
    private void AddRandomRoads(int count, bool oneWay, bool closeOppositeWay, Random random, Func<int> laneCountObtainer)
    {
        // Bottom edge points face +y, top ones -y, left ones +x and right ones -x, so every added
        // start points into the grid.
        for (int i = 0; i < Columns; i++)
        {
            openStarts.Add((i, -1, 0));
            openStarts.Add((i, Rows, 2));
        }

        for (int j = 0; j < Rows; j++)
        {
            openStarts.Add((-1, j, 1));
            openStarts.Add((Columns, j, 3));
        }

        var dx = new[] { 0, 1, 0, -1 };
        var dy = new[] { 1, 0, -1, 0 };

        // Every pass removes one candidate, and AddRoad adds one only when a side changes from
        // Empty to Open, so even with skipped draws the loop ends once openStarts runs dry.
        for (int i = 0; i < count; i++)
        {
            if (openStarts.Count == 0)
            {
                break;
            }
            
            int index = random.Next(openStarts.Count);
            var (startX, startY, startDirectionIndex) = openStarts[index];
            
            // Swap-with-last removal is O(1); losing the list order does not matter because picks
            // are random.
            openStarts[index] = openStarts[^1];
            openStarts.RemoveAt(openStarts.Count - 1);

            if (grid[startX, startY].StartStates[startDirectionIndex] == GridPointState.Closed)
            {
                i--;
                continue;
            }
            
            var openFinishes = new List<(int x, int y, int dir)>();

            int currentDx = dx[startDirectionIndex];
            int currentDy = dy[startDirectionIndex];
            
            int x = startX + currentDx;
            int y = startY + currentDy;

            int oppositeDirectionIndex = GetOppositeDirection(startDirectionIndex);
                
            // Walks straight ahead, checking the side of each point that faces back toward the
            // start. A Closed side stops the walk, an Open side is a possible finish, and an Empty
            // side is passed over. The far edge point is Open until a road uses it, so a road can
            // cross the whole grid.
            while (grid.Contains(x, y))
            {
                GridPointState state = grid[x, y].EndStates[oppositeDirectionIndex];

                if (state == GridPointState.Closed)
                {
                    break;
                }

                if (state == GridPointState.Open)
                {
                    openFinishes.Add((x, y, oppositeDirectionIndex));
                }
                
                x += currentDx;
                y += currentDy;
            }
            
            // A start facing a closed side has no finish and, like a closed start, does not count.
            if (openFinishes.Count == 0)
            {
                i--;
                continue;
            }

            // The finish is drawn uniformly among the collected points, so near and far finishes
            // are equally likely.
            index = random.Next(openFinishes.Count);
            var (endX, endY, _) = openFinishes[index];
            int lanes = laneCountObtainer.Invoke();
            
            AddRoad(startX, startY, endX, endY, startDirectionIndex, lanes, oneWay, closeOppositeWay);
        }
    }

    /// <summary>
    /// The step comes from the signs of endX - startX and endY - startY, so start and end must
    /// share a row or column and direction must point the same way. For example, startX -1 and endX
    /// 3 on row 2 with direction 1 touch (-1, 2), crossings (0, 2) to (2, 2), and then (3, 2).
    /// </summary>
    private void AddRoad(int startX, int startY, int endX, int endY, int direction, int lanes, bool oneWay, bool closeOppositeWay)
    {
        int x = startX;
        int y = startY;
            
        int dx = Math.Sign(endX - startX);
        int dy = Math.Sign(endY - startY);
        
        int oppositeDirection = GetOppositeDirection(direction);

        GridPoint point = grid[x, y];
        point.StartStates[direction] = GridPointState.Closed;

        // closeOppositeWay also closes the reverse side on a one-way road without adding reverse
        // lanes; the main-road methods pass true and side roads pass false.
        if (!oneWay || closeOppositeWay)
        {
            point.EndStates[direction] = GridPointState.Closed;
        }

        if (point is CrossPoint crossPoint)
        {
            crossPoint.OutgoingLanes[direction] = lanes;
                
            if (!oneWay)
            {
                crossPoint.IncomingLanes[direction] = lanes;
            }

            // The other sides of a start crossing become Open finishes, but they join openStarts
            // only for two-way roads.
            for (int i = 0; i < Directions; i++)
            {
                if (i == direction)
                {
                    continue;
                }
                
                if (point.EndStates[i] == default)
                {
                    point.EndStates[i] = GridPointState.Open;
                }
                
                if (!oneWay && point.StartStates[i] == default)
                {
                    point.StartStates[i] = GridPointState.Open;
                    openStarts.Add((x, y, i));
                }
            }
        }
        
        x += dx;
        y += dy;

        while (x != endX || y != endY)
        {
            // Points strictly between the ends are cast to CrossPoint, which holds because edge
            // points lie only at the ends of a row or column.
            crossPoint = (CrossPoint)grid[x, y];
            
            crossPoint.IncomingLanes[oppositeDirection] = lanes;
            crossPoint.OutgoingLanes[direction] = lanes;
            crossPoint.EndStates[oppositeDirection] = GridPointState.Closed;
            crossPoint.StartStates[direction] = GridPointState.Closed;
            
            if (!oneWay || closeOppositeWay)
            {
                if (!oneWay)
                {
                    crossPoint.IncomingLanes[direction] = lanes;
                    crossPoint.OutgoingLanes[oppositeDirection] = lanes;
                }
                
                crossPoint.EndStates[direction] = GridPointState.Closed;
                crossPoint.StartStates[oppositeDirection] = GridPointState.Closed;
            }
            
            // Perpendicular sides of every passed point open both ways and join openStarts, which
            // is how random roads branch off existing ones.
            for (int i = 0; i < Directions; i++)
            {
                if (i == direction || i == oppositeDirection)
                {
                    continue;
                }

                if (crossPoint.StartStates[i] == default)
                {
                    crossPoint.StartStates[i] = GridPointState.Open;
                    openStarts.Add((x, y, i));
                }

                if (crossPoint.EndStates[i] == default)
                {
                    crossPoint.EndStates[i] = GridPointState.Open;
                }
            }

            x += dx;
            y += dy;
        }

        // The road arrives at its end point through the side opposite to direction.
        point = grid[x, y];
        point.EndStates[oppositeDirection] = GridPointState.Closed;
            
        if (!oneWay || closeOppositeWay)
        {
            point.StartStates[oppositeDirection] = GridPointState.Closed;
        }

        if (point is CrossPoint crossEnd)
        {
            crossEnd.IncomingLanes[oppositeDirection] = lanes;

            if (!oneWay)
            {
                crossEnd.OutgoingLanes[oppositeDirection] = lanes;
            }

            // The other sides of an end crossing become start candidates even for one-way roads,
            // so traffic can continue from there; they become Open finishes only for two-way
            // roads.
            for (int i = 0; i < Directions; i++)
            {
                if (i == oppositeDirection)
                {
                    continue;
                }

                if (point.StartStates[i] == default)
                {
                    point.StartStates[i] = GridPointState.Open;
                    openStarts.Add((x, y, i));
                }
                
                if (!oneWay && point.EndStates[i] == default)
                {
                    point.EndStates[i] = GridPointState.Open;
                }
            }
        }
    }

    /// <summary>
    /// Sides are numbered around the compass, so adding 2 modulo 4 flips them: 0 and 2 swap, as do
    /// 1 and 3.
    /// </summary>
    private int GetOppositeDirection(int direction)
    {
        return (direction + 2) % Directions;
    }
}
