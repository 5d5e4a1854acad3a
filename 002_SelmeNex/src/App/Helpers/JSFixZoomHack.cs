/*
 * Carries a page zoom setting across navigations. It reads a "zoom=" part from the current URL,
 * keeps it in the ZoomValue of the shared app constants, and appends it to later URLs. SetConfig
 * must supply both dependencies first; until then Enabled is false, InterceptZoomAndroid returns
 * an empty string and SaveZoomSettingOfPage emits one empty string. SaveZoomSettingOfPage captures
 * the value, InterceptZoomAndroid and ShouldRedirectForZoomFix add it to outgoing URLs, and a
 * logout request clears it. NavigateToDiscovery builds the discovery page URL with the stored
 * value attached.
 */
using SelmeNex.Domain.Extensions;
using SelmeNex.Domain.Interfaces;
using SelmeNex.Domain.Interfaces.Remote;
using SelmeNex.Domain.Services.Application;
using SelmeNex.Domain.Services.Application.Remote;
using SelmeNex.Domain.Services.Browser;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;

namespace SelmeNex.App.Helpers
{
    public class JSFixZoomHack 
    {
       
        IBrowserApiHost _browser;
        IReplayAppConsts _appConsts;
        
        public JSFixZoomHack()
        {
           
        }

        public void SetConfig(IBrowserApiHost browser, IReplayAppConsts appConsts)
        {
            _browser = browser;
            _appConsts = appConsts;
            
        }

        /// <summary>
        /// True only after SetConfig has supplied both dependencies as non-null.
        /// </summary>
        public bool Enabled => !(_browser == null || _appConsts == null);

        /// <summary>
        /// Returns the URL to load in place of requestUrl, or an empty string when there is nothing
        /// to change: the helper is disabled, no zoom is stored, or the request is for the address
        /// the browser already shows. Example with ZoomValue "zoom=1.5": ".../custompages/a"
        /// becomes ".../custompages/a#!?zoom=1.5", and ".../index.html?x=1" becomes
        /// ".../index.html?x=1&amp;zoom=1.5".
        /// </summary>
        public string InterceptZoomAndroid(string requestUrl)
        {
            
            if (!Enabled )
            {
                return string.Empty;
            }
            
            if (!string.IsNullOrEmpty (_appConsts.ZoomValue) && !requestUrl.BasicallyEquals (_browser.Address.Value ()))
            {
                // Logout requests clear the stored zoom so it is not appended to later URLs, and
                // they pass through unchanged.
                if (requestUrl.BasicallyContains ("logout?returnUrl=") || requestUrl.BasicallyContains ("TestAttempt/Logout"))
                {
                    _appConsts.ZoomValue = string.Empty;
                    return requestUrl;
                }

                var toAppend = requestUrl.BasicallyContains ("index.html") 
                                                    ? $"&{_appConsts.ZoomValue}" 
                                                    : $"#!?{_appConsts.ZoomValue}";
                requestUrl += toAppend;
                return requestUrl;
            }

            return string.Empty;
        }

        /// <summary>
        /// Only the first argument is used; with none, the URL is read from the page by script.
        /// Double quotes are removed before the URL is stored and emitted. Nothing runs until the
        /// result is subscribed.
        /// </summary>
        public IObservable<string> SaveZoomSettingOfPage (params string[] currentUrl)
        {
            
            if (!Enabled)
            {
                return string.Empty.ToObservable();
            }
            return (currentUrl.AnyItems().IsNot() ?
                       _browser.ExecuteScript("document.location.href") :
                       currentUrl.FirstOrDefault().ToObservable())
                       .Select(url =>
            {
                SetZoomLevel(url.Replace("\"", ""));
                return url.Replace("\"", "");
            });

            
        }

       

        /// <summary>
        /// A "zoom=" part other than "zoom=Infinity" replaces the stored value. Otherwise the
        /// stored value is cleared only when the browser address equals url plus the suffix
        /// GetZoomSyntax builds for it. In every other case it is kept.
        /// </summary>
        private void SetZoomLevel (string url)
        {
            if (url.BasicallyContains ("zoom=") && !url.BasicallyContains ("zoom=Infinity"))
            {
                // The zoom part ("zoom=1.5") of the URL's query or fragment is kept.
                IEnumerable<string> zooms = url.Split('?', '&', '#');
                _appConsts.ZoomValue = zooms.FirstOrDefault(x=> x.BasicallyContains("zoom="));
            }
            else
            {
                if (!string.IsNullOrEmpty(_appConsts.ZoomValue) && _browser.Address.Value().BasicallyContains("zoom="))
                {
                    _appConsts.ZoomValue = _browser.Address.Value ().BasicallyEquals (url + GetZoomSyntax (_browser.Address.Value ())) 
                        ? string.Empty  
                        : _appConsts.ZoomValue;
                }
            }
        }
        /// <summary>
        /// Returns a URL that reapplies the stored zoom, or null in four cases: no stored zoom,
        /// interceptUrl matches lastUrl, lastUrl already contains the zoom, or GetZoomSyntax finds
        /// no suffix for it. Example: lastUrl ".../index.html" with ZoomValue "zoom=2" gives
        /// ".../index.html?zoom=2".
        /// </summary>
        public string ShouldRedirectForZoomFix(string lastUrl, string interceptUrl)
        {
         
            if (_appConsts == null||_appConsts.ZoomValue.IsNullOrWhitespace () || interceptUrl.BasicallyEquals (lastUrl) || lastUrl.BasicallyContains (_appConsts.ZoomValue))//normal zoom
            {
                return null;
            }

            var zoomSyntax = GetZoomSyntax (lastUrl);

            // The suffix was already chosen from the full URL. On Windows the trailing fragment of
            // a "zoom=Infinity" URL is cut off before the suffix is added.
            if (ReplayApp.Platform == ReplayPlatform.Windows && lastUrl.BasicallyContains("zoom=Infinity") && lastUrl.Contains("#"))
            {
                lastUrl = lastUrl.Substring(0, lastUrl.LastIndexOf("#"));
            }
            if (zoomSyntax.IsNullOrWhitespace().IsNot())
            {
                return $"{lastUrl}{zoomSyntax}";
            }

            return null;
            

        }

        /// <summary>
        /// Chooses how the zoom joins the URL. "index.html" pages take it as a query parameter,
        /// joined with "&amp;" if a "?" is present and with "?" otherwise. "custompages" pages take
        /// it in a "#!?" fragment. Any other URL gets an empty string, which
        /// ShouldRedirectForZoomFix treats as no redirect.
        /// </summary>
        private string GetZoomSyntax(string lastUrl)
        {
            string result = string.Empty;
            if (lastUrl.BasicallyContains ("index.html"))
            {
                result = lastUrl.BasicallyContains("?") ? $"&{_appConsts.ZoomValue}" : $"?{_appConsts.ZoomValue}";
            }
            else if (lastUrl.BasicallyContains ("custompages"))
            {
                result = $"#!?{_appConsts.ZoomValue}";
            }

            return result;
        }

        /// <summary>
        /// The base always contains "?pages=discovery", so a stored zoom is joined with "&amp;".
        /// </summary>
        public string NavigateToDiscovery ()
        {
            var discoveryForZoom = _appConsts.IndexHtml + "?pages=discovery";

            if (_appConsts.ZoomValue.IsNullOrWhitespace ())
            {
                return discoveryForZoom;
            }
            else
            {
                return (discoveryForZoom + (discoveryForZoom.BasicallyContains ("?") ? $"&{_appConsts.ZoomValue}" : $"?{_appConsts.ZoomValue})"));
            }
        }
    }
}
