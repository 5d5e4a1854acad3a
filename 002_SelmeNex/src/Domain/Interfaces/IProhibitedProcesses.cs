namespace SelmeNex.Domain.Interfaces
{
    /// <summary>
    /// Process names that must not run during a session.
    /// </summary>
    public interface IProhibitedProcesses
    {
        string[] Exclusions { get; }
        /// <summary>
        /// Processes that are closed with a command rather than killed.
        /// </summary>
        string[] ExclusionsViaCmd { get; }
        /// <summary>
        /// Services that are stopped rather than killed; none unless a platform lists them.
        /// </summary>
        string[] ServiceExclusions => new string[0];
    }

    /// <summary>
    /// Closes prohibited processes while started.
    /// </summary>
    public interface IProcessReaper
    {
        void Start();
        void Stop();
    }
}
