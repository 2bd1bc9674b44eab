public interface IOutputSaver
{
    /// <summary>
    /// Writes the statistics of a run into the given folder.
    /// </summary>
    void WriteResults(IStatisticsCollector statisticsCollector, string outputFolderName);
}
