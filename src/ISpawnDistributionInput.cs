/// <summary>
/// Spawn weights: where vehicles start (main or side roads) and, for each, where they end.
/// </summary>
public interface ISpawnDistributionInput
{
    float GetMainRoadSpawns();
    float GetMainToMainSpawns();
    float GetMainToSideSpawns();
    float GetSideRoadSpawns();
    float GetSideToMainSpawns();
    float GetSideToSideSpawns();
}
