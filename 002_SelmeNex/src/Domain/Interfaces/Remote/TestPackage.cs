using System;
using Newtonsoft.Json;

namespace SelmeNex.Domain.Interfaces.Remote
{
    /// <summary>
    /// Test package details; everything except Id and Sign is fixed at construction.
    /// </summary>
    public class TestPackage : IMapToExternalDependency, ISignedConfig
    {
        public string StartUrl { get; }
        public bool ShouldClean { get; }
        public string TestPackageUrl { get; }

        public string Password {get; }
        
        /// <summary>
        /// Excluded from JSON because a delegate cannot be serialized.
        /// </summary>
        [JsonIgnore]
        public Action<object> ReportProgress { get; }
        
        public string Id { get; set; }
        public string Sign { get; set; }

        public TestPackage(string id, string testPackageUrl, string password, string startUrl, bool shouldClean, Action<object> progress)
        {
            Id = id;
            StartUrl = startUrl;
            ShouldClean = shouldClean;
            TestPackageUrl = testPackageUrl;
            // Only the first progress report reaches the supplied callback.
            ReportProgress = msg =>
            {
                //created as a way to squash the : Progress was reported after the send operation had completed by design. 
                //messages. Probably a cant get around it once in that state deal with it.
                progress?.Invoke(msg);
                // Replaces the captured callback with a no-op, so every later report is dropped.
                progress = msg => { };
            };
            Password = password;
        }
    }
}
