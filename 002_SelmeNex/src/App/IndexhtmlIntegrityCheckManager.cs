/*
 * Startup step that refuses to start the app when the bundled index.html does not match a known
 * hash. The check runs inside the lambda given to Rxn.DfrCreate, and only when OS lockdowns are
 * enforced and the platform is not PWA; otherwise it yields a Unit at once. A mismatch surfaces as
 * an exception carrying both hash values and a hint to reinstall.
 */
using System;
using System.IO;
using System.Reactive;
using SelmeNex.Domain.Interfaces;
using SelmeNex.Domain.Interfaces.Remote;
using SelmeNex.Domain.Services.Application.Remote;
using Rxns;

namespace SelmeNex.App
{
    public class IndexhtmlIntegrityCheckManager : IStartupAction
    {
        private readonly IReplayAppConsts _replayAppConsts;
        private const string _hash = "aa39df77662d88293861b67890a7a10a";

        public string FaileMessage => "Indexhtml Distribution integrity check failed";

        public string Title => "Integrity check…";

        public ReplayComponentType ShutdownSequence => ReplayComponentType.UsesBrowser;
        public int Priority => 3;

        public IndexhtmlIntegrityCheckManager(IReplayAppConsts replayAppConsts)
        {
            _replayAppConsts = replayAppConsts;
        }

        public IObservable<Unit> OnStart => Rxn.DfrCreate(() =>
        {
            if (ReplayApp.DEBUG_EnforceOsLockdowns &&
                ReplayApp.Platform != ReplayPlatform.PWA)
            {
                // Dashes are stripped from the ComputeHash output so it can be compared as plain
                // hex. If the file is missing, File.ReadAllBytes throws before any comparison.
                var hash = File.ReadAllBytes($@"{_replayAppConsts.UserWorkingDirectory}/web/indexhtml/index.html").ComputeHash()
                    .Replace("-", "");

                // Both sides are lower-cased, so a difference only in hex letter case does not
                // fail the check.
                if (!_hash.ToLower().Equals( hash.ToLower()))
                {
                    throw new Exception(
                        $"Indexhtml Distribution integrity check failed ({hash} != {_hash})." +
                        Environment.NewLine +
                        "Unable to start application because of failed integrity check." +
                        Environment.NewLine +
                        "Try reinstalling SelmeNex application to eliminate the error.");
                }
            }

            return new Unit();
        });
    }
}
