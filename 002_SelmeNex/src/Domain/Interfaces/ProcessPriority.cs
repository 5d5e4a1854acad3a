namespace SelmeNex.Domain.Interfaces
{
    /// <summary>
    /// The priority of the child processes
    /// </summary>
    public enum ProcessPriority
    {
        /// <summary>
        /// Low priority for child processes with low resource usage
        /// and where we can swallow perf issues allocated
        /// </summary>
        Low = 1,
        /// <summary>
        /// The medium priority for child processeses with potential high resources
        /// usage perhaps due to external content, but or housekeeping / clean up
        /// processes that must complete at shutdown
        /// </summary>
        Medium = 2,
        /// <summary>
        /// The high priority for child processes that require periodic execution to 
        /// monitor the action of the replay player, manage the child browser processes,
        /// and run and monitor health
        /// </summary>
        High = 3
    }
}
