using System.Diagnostics;
using Newtonsoft.Json.Linq;
using SelmeNex.Domain.Services.Application;

namespace SelmeNex.macOS.App
{
    /// <summary>
    /// Reads the machine's hardware profile.
    /// </summary>
    public interface ISystemProfiler
    {
        /// <summary>
        /// The profile of the given data types (e.g. SPHardwareDataType), keyed by data type.
        /// </summary>
        JObject GetProfile(params string[] dataTypes);
    }

    /// <summary>
    /// Runs macOS's system_profiler with -json. Where the command is missing or fails the
    /// profile is empty, so nothing is reported as found.
    /// </summary>
    public class MacSystempProfiler : ISystemProfiler
    {
        public JObject GetProfile(params string[] dataTypes)
        {
            try
            {
                var start = new ProcessStartInfo("system_profiler") { RedirectStandardOutput = true, UseShellExecute = false };
                start.ArgumentList.Add("-json");
                foreach (var dataType in dataTypes)
                {
                    start.ArgumentList.Add(dataType);
                }

                using var profiler = Process.Start(start);
                var output = profiler.StandardOutput.ReadToEnd();
                profiler.WaitForExit();
                return JObject.Parse(output);
            }
            catch (Exception e)
            {
                Logger.LogDebug($"No system profile: {e.Message}", nameof(MacSystempProfiler));
                return new JObject();
            }
        }
    }
}
