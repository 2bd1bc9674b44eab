/*
 * The settings the map generator reads: grid size and seed, how main and side roads are laid and
 * with how many lanes, and how each intersection's algorithm is chosen. MapGenerator switches on
 * the three enums, and CityScene lists their names in the panel's dropdowns in declaration order.
 */
using System.Collections.Generic;

/// <summary>
/// Settings of the map generator.
/// </summary>
public interface IGeneratorInput
{
    public enum MainRoadsType
    {
        /// <summary>
        /// With this choice MapGenerator adds no main roads.
        /// </summary>
        NoMainRoads,
        Standard,
        Random,
        Turning
    }

    public enum SideRoadsType
    {
        FillGrid,
        Random
    }

    public enum AlgorithmChoiceType
    {
        ByCityDesign,
        ByTraffic,
        Random
    }

    int GetGridWidth();
    int GetGridHeight();
    int GetGeneratorSeed();

    MainRoadsType GetMainRoadsType();
    int GetMainRoadLaneCount();
    bool AreMainRoadsOneWay();
    int GetHorizontalMainRoads();
    int GetVerticalMainRoads();
    int GetMainRoadsCount();

    SideRoadsType GetSideRoadsType();
    int GetSideRoadLaneCount();
    int GetSideRoadsCount();
    int GetMinSideRoadLanes();
    int GetMaxSideRoadLanes();
    bool AreSideRoadsOneWay();

    AlgorithmChoiceType GetAlgorithmChoiceType();
    /// <summary>
    /// These algorithm indices point into Intersection.SubTypes, like the weights below.
    /// </summary>
    int GetMainRoadsIntersectionsAlgorithmIndex();
    int GetMainRoadsElsewhereAlgorithmIndex();
    int GetOtherIntersectionsAlgorithmIndex();
    int GetMostBusyIntersectionsCount();
    int GetMostBusyIntersectionsAlgorithmIndex();
    int GetLeastBusyIntersectionsCount();
    int GetLeastBusyIntersectionsAlgorithmIndex();
    int GetOtherTrafficIntersectionsAlgorithmIndex();
    /// <summary>
    /// Weight i belongs to Intersection.SubTypes[i].
    /// </summary>
    IReadOnlyList<float> GetAlgorithmProbabilityDistribution();
    int GetAlgorithmSeed();
}
