/// <summary>
/// Vehicle count and traffic seed handed to ISpawnManager.InitializeSpawning.
/// </summary>
public interface IVehicleInput
{
    int GetVehicleCount();
    int GetTrafficSeed();
}
