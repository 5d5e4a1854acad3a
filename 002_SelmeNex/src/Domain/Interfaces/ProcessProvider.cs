/*
 * RunningProcess is a plain mutable record of a process. NoProhbitedProcess lists no exclusions
 * and returns a fresh empty array on every read.
 */
namespace SelmeNex.Domain.Interfaces
{
    public class RunningProcess
    {
        public int ProcessId { get; set; }

        public string Name { get; set; }

        public string Username { get; set; }
    }

    public class NoProhbitedProcess : IProhibitedProcesses
    {
        public string[] Exclusions => new string[0];
        public string[] ExclusionsViaCmd => new string[0];
        public string[] ServiceExclusions => new string[0];
    }
}
