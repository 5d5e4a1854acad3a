using System;
using SelmeNex.Domain.Interfaces;
using SelmeNex.Domain.Interfaces.Remote;
using SelmeNex.Domain.Services.Application;
using SelmeNex.Domain.Services.Application.App;
using SelmeNex.Domain.Services.Application.Remote;


namespace SelmeNex.App
{
    /// <summary>
    /// Provide rules to brand the application
    /// </summary>
    public static class Brand
    {
        /// <summary>
        /// The Application name, appears for example in "about dialog"
        /// </summary>
        public const string AppName = "SelmeNex";
        /// <summary>
        /// The Application name as shown or generated on DOS command line
        /// </summary>
        public const string ShortName = "SelmeNex";

        /// <summary>
        /// Known as Custom Protocol name (strict alpha required)
        /// </summary>
        public const string LaunchLinkURL = "selmenex";

        /// <summary>
        /// A trailing info sent as part of http requests
        /// </summary>
        public const string UserAgentSuffix = "SEB REPLAY";

        /// <summary>
        /// Logo image resource
        /// </summary>
        public const string LogoUrl =
            "/web/indexhtml/logo.png";

        /// <summary>
        /// The name of the Windows Service as installed
        /// </summary>
        public const string WindowsServiceName = "RenbeNex";

        /// <summary>
        /// Known *valid* checksum for Index.Htm
        /// </summary>
        public const string IndexFileCheckSum = "aa39df77662d88293861b67890a7a10a";



        public static string StartupUrl(IReplayAppConsts replayConsts)
        {

            if (ReplayApp.Platform == ReplayPlatform.PWA
                && !replayConsts.IndexHtml.BasicallyContains("localhost")
                && !replayConsts.IndexHtml.BasicallyContains("127.0.0.1")
                )
                return "/testplayer2/testplayer/home";
            return null;
        }




        public static string AppReviewUrl { get; set; } = "http://help.uat.insights.example/sampletest/test-player-showcase-test-0091-2024";

        public static string AppExitUrl { get; set; } = "";


        /// <summary>
        /// Always false, whatever host is passed.
        /// </summary>
        public static bool DisableSwitchServerLogic(IBrowserApiHost browserApiHost) => false;
    }


}
