using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using SelmeNex.Domain.Interfaces;
using SelmeNex.Domain.Services.Application.Remote;

namespace SelmeNex.App{

    /// <summary>
    /// Supports the generation of BrowserExamKeys
    /// </summary>
    public class DotnetBekGenerator : IBrowserSecurityKey
    {
        private readonly IPasswordService _passwordService;
        public DotnetBekGenerator(IPasswordService passwordService)
        {
            _passwordService = passwordService;
        }

        /// <summary>
        /// Generates a browser exam key
        /// </summary>
        /// <param name="platform">default value lowercase -  windows|macintosh|pwa but could be overriden if debugging (DOS mode OR client)</param>
        /// <param name="appName"></param>
        /// <param name="lockdowns"></param>
        /// <param name="version"></param>
        /// <param name="sm"></param>
        /// <returns></returns>
        public IObservable<string> GenerateBEK(
            string platform = null, 
            string appName = null, 
            bool? lockdowns = null, 
            string version = null, 
            bool? sm = null)
        {
            // Keys and values here feed the hash; renaming a key or changing a default changes
            // every generated key.
            var dict = new Dictionary<string, dynamic>
            {
                ["appname"] = appName ?? Brand.AppName,
                ["lockdownmode"] = lockdowns ?? ReplayApp.DEBUG_EnforceOsLockdowns, // for example EnforceLockdown
                ["platform"] = platform ?? ReplayApp.Platform.ToString(),
                ["versionnumber"] = TruncateVersion(version ?? ReplayApp.Version),
                ["singlemachinebuild"] = sm ?? ReplayApp.FEATURE_EnableAltTab,

            };

            // The hash is over this JSON text, so key order and value formatting must match the
            // other side exactly.
            var concatedParameters = dict.ToJson();

            // The browser API HostObject and the seb-api js must both create *identical* hashes for the EBEK to be validated (sbe server must intercept requests)
            return _passwordService.GetSha256HashAsHexString(concatedParameters);
        }

        public IObservable<string> GetSecureHeader() =>

            // created a hash by appending a hard-coded value (make securiy tougher) and append BEK_ and _BEK
            // e.g BEK_6242fd60Acf124cd4ff9f0396829740bdf38c20ea93b14b3f51d865bb12ed41a_BEK
            GenerateBEK()
                .SelectMany(bek => _passwordService.GetSha256HashAsHexString("HARDCODED_" + bek))
                .Select(headerbek => "BEK_" + headerbek + "_BEK");

        /// <summary>
        /// A version with fewer than two parts is returned as is, e.g. "3" stays "3"; a null
        /// version throws.
        /// </summary>
        private static string TruncateVersion(string version) =>
            string.Join(".", version.Split('.').Take(2));
    }
}
