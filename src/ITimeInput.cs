public interface ITimeInput
{
    float GetTimeScale();
    /// <summary>
    /// Simulated length of a run in seconds.
    /// </summary>
    float GetTotalTime();
}
