/*
 * Connects page JavaScript to native API handlers in both directions. Setup builds the page-side
 * script, which defines a global host object whose requests are tracked by handle and settled
 * through window.replayApiResponse. Run decodes one JSON request from the page, forwards it
 * through the bridge to the host's handling task, and writes the reply back as script.
 * ReplayBrowserJsApiBridge tracks whether its page scripts are in place: every loading change
 * clears an attached flag, and the scripts are injected again once loading ends. Replies and
 * publishes wait for that flag. Setup assigns the static ResultSeriliser, which
 * HandleBrowserRequest and JsReplayPublishFunc read, so it must run before either of them.
 */
using System;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Subjects;
using System.Reactive.Threading.Tasks;
using Rxns;
using SelmeNex.Domain.Interfaces;
using SelmeNex.Domain.Interfaces.Remote;
using SelmeNex.Domain.Services.Application.Remote;
using SelmeNex.Domain.Services.CEF;
using Newtonsoft.Json;
using static SelmeNex.Domain.Services.Application.Logger;
using Task = System.Threading.Tasks.Task;
using System.Reactive.Linq;
using Autofac;
using static System.TimeSpan;

namespace SelmeNex.Domain.Services.Browser
{
	public class ReplayBrowserJsAppBrige
	{
		/// <summary>
		/// The returned script does nothing if the host object already exists, so injecting it
		/// twice is harmless. Each request stores its resolve and reject under a handle of 'm' plus
		/// a counter, so the first is 'm1'. replayApiResponse settles that entry and deletes it.
		/// The platform handler text is spliced into the body of handleBrowserRequest, where
		/// handle, apiname and args are in scope. If the page defined __jrApiReady beforehand, it
		/// is called once the object is attached.
		/// </summary>
		public static string Setup(string platformSpecificJSApiBridgeHandler)
		{
			// A side effect of building the script: results and published arguments are escaped
			// with ToJS from this point on.
			ReplayBrowserJsApiBridge.ResultSeriliser = r => r.ToJS();
			return @"
if(window.hasOwnProperty('__windowsAppHostObject')) {
    console.log('<< Replay API Already Attached >>');    
}
else {
    if(!window.hasOwnProperty('__subs')) {
        window.__subs = [];
    }
    if(!window.hasOwnProperty('rapiid')) {

        window.rapiid = 1;
    }
    if(!window.hasOwnProperty('rapihandlers')) {
        window.rapihandlers = [];
    }

    if(!window.hasOwnProperty('rapihandlers')) {
        window.rapihandlers = [];
    }

    console.log('<< Attaching Replay API >>');

    window.replayApiResponse = (handle, error, data) => {
          if (!error) {
            if(!window.rapihandlers[handle]) {
                console.error('API HANDLER NOT FOUND ['+handle+'] -> ('+data+') was there a page load?');
                return;
            }
            window.rapihandlers[handle].resolve(data);
          }else{
            window.rapihandlers[handle].reject(data);
          }
          delete window.rapihandlers[handle];
        };
      
    window.__windowsAppHostObject = {
        subscribeToEvents: (callback) => {
            __subs.push(callback);
            return Promise.resolve();
        },

        publish: (apiName, eventName, argsJson) => {
            __subs.forEach(sub => sub(apiName, eventName, argsJson));
        },

        handleBrowserRequest: (apiname, args, resolve, reject) =>
        {
            const handle = 'm'+ rapiid++;

            window.rapihandlers[handle] = { resolve, reject };
            " + platformSpecificJSApiBridgeHandler + @"        
        }
    };

    window.__jrReady = Promise.resolve();

    if(window.hasOwnProperty('__jrApiReady')) {
        __jrApiReady();
    }
    else {
        window.__jrApiReady = () => { /* attached by replay */ };    
    }


    console.log('<< Attached Replay Api >>');
}
";
		}


		/// <summary>
		/// Handles one JSON request from the page: it runs the handler, waits until the bridge is
		/// attached again, then resolves the page promise by id. If the handler or the script
		/// fails, it rejects the promise with the error message.
		/// </summary>
		public static Func<string, IReplayJsBrowserApi, IBrowserApiHost, IDisposable> Run =
			(msg, bridge, apiHost) =>
			{
				var cmd = msg.FromJson<ApiReq>();
				// A request with no id becomes an empty handle. The id is escaped because it is
				// embedded inside single quotes in the reply script.
				var id = (cmd.id ?? string.Empty).ToJS();

				// The Catch unwraps with GetBaseException because a failing host task surfaces as
				// an AggregateException from the continuation in HandleBrowserRequest.
				return bridge.HandleBrowserRequest(cmd.api, cmd.args)
				                        .ToObservable()
				                        .Select(r => $"window.replayApiResponse('{id}', false,'{r}');")
				                        .Catch((Exception e) => Observable.Return($"window.replayApiResponse('{id}', true,'{e.GetBaseException().Message.ToJS()}');"))
				                        .SelectMany(reply => bridge
				                                         .IsAttached
				                                         .FirstAsync(a => a)
				                                         .SelectMany(_ =>
				                                                     apiHost
					 .ExecuteScript($"try {{ {reply} }} catch(error){{ console.error('Failed to process msg with '+error+': [{id}] was there a page load?'); if(window.replayApiResponse) {{window.replayApiResponse('{id}', true, '' + error);}}}}")))
				                        .CatchAndLogErrors();
			};

    }
	/// <summary>
	/// The JSON shape of one page request: the API name, its arguments as a string, and the handle
	/// the reply must carry.
	/// </summary>
	public class ApiReq
	{
		public string api { get; set; }
		public string args { get; set; }
		public string id { get; set; }
	}
	
	public class ReplayBrowserJsApiBridge : IReplayJsBrowserApi, IReplayJsLegacyBroswerApi, IDisposeOnCloseBrowser
	{
		/// <summary>
		/// Holds only the latest attached state, so a subscriber arriving after a load still sees
		/// whether the scripts are in place.
		/// </summary>
		protected readonly ISubject<bool> _canExecute = new ReplaySubject<bool>(1);

		/// <summary>
		/// Waiters see each state change 100 ms late. Publish reads the subject directly and does
		/// not get this delay.
		/// </summary>
		public IObservable<bool> IsAttached { get { return _canExecute.Delay(FromMilliseconds(100)); } }

		protected readonly IBrowserApiHost _browser;
		private          IDisposable    _autoAttachOnPageLoad = Disposable.Empty;

		public static Func<string,string> ResultSeriliser { get; set; } 

		private readonly IBrowserPageApi[] _scripts;

		public ReplayBrowserJsApiBridge(IBrowserApiHost browser, IBrowserPageApi[] scripts)
		{
			_browser = browser;
			_scripts = scripts;
			// Each loading change first marks the bridge detached, so replies and publishes wait
			// until the page scripts have been injected again once the load has ended.
			_autoAttachOnPageLoad = browser.IsLoading
			                               .Do(isLoading => {
				                                   _canExecute.OnNext(false);
                                                 
		                                            // The attached flag is set to true only after Attach
		                                            // succeeds. If injection fails, the error is logged
		                                            // and the flag stays false, so pending replies and
		                                            // publishes keep waiting.
		                                            if (!isLoading) Rxn.Create(() => Attach())
			                                           .Do(_ => _canExecute.OnNext(true))
			                                           .CatchAndLogErrors();
			                                   
			                               })
			                               .CatchAndLogErrors();
			
		}

		/// <summary>
		/// A missing file is logged and yields an empty string, which leaves the image source as a
		/// bare data prefix.
		/// </summary>
		public static string GetLogoAsBase64(string logoPath)
		{
			if (File.Exists(logoPath))
			{
				return Convert.ToBase64String(File.ReadAllBytes(logoPath));
			}
			LogError("Logo not found @ " + logoPath);
			return string.Empty;
		}

		/// <summary>
		/// Builds a full-page overlay with a status line. The __rstatus callback writes the
		/// arguments of 'status' events into that line. On PWA the logo path is used directly as
		/// the image URL; on other platforms the file is embedded as base64.
		/// </summary>
		public static string ShowShutdownModal(string logoPath)
		{
			return
				@"
__rstatus = (apiname, event, args) => {              
    var statusSpan = document.getElementById('statusSpan');
    if (event == 'status') {
        statusSpan.innerHTML = args;
    }
};

var shutdownScreen = document.createElement('div');
shutdownScreen.class = 'rcp-container';
shutdownScreen.innerHTML = `<div class='rcp-modal rcp-active' style='color: #7c7c7c;'>
    <div class='rcp-containerR rcp-container'>
    <div class='rcp-vertical-centerR'>
    <div>
    <div id='titleSpan' style='height: 14px;'>Exiting SelmeNex</div>
    <p></p>
"
+ (ReplayApp.Platform == ReplayPlatform.PWA ? @"<img src='" + logoPath + @"' >" : @"<img src='data:image/png;base64," + GetLogoAsBase64(logoPath) + @"' >")
+ @"
    <p></p>
    <div id='statusSpan' style='height: 14px;'></div>
    </div>
    </div>
    </div>`;

function addStyle(styleString) {
  const style = document.createElement('style');
  style.textContent = styleString;
  document.head.append(style);
}

addStyle(`
.rcp-modal {

    opacity: 1;
    visibility: visible;
  z-index:10000001;
  background-color: #fff;  
  transition: opacity 0.5s, visibility 0s 0.5s;
  position: absolute;
  top:0;
  left:0;
  height:100%;
  width: 100%;
}

.rcp-modal.rcp-active {
  	transition: opacity 0.5s;
}

    .rcp-container {
        font-family: sans-serif;
        line-height: 1.5;
        margin: 0;
        padding: 0;
        background: #fff;
        alignment: center;
        top: 36%;
    }

    .rcp-containerR {
        position: relative;
    }

    .rcp-vertical-centerR {
        margin: 0;
        position: absolute;
        height: 100%;
        left: 45%;
        -ms-transform: translateY(-50%);
        transform: translateY(-50%);
    }
`);

document.body.appendChild(shutdownScreen);
console.log('Attached shutdown modal');
";
		}

		/// <summary>
		/// Clears the globals that Setup and the page scripts define, so a later injection starts
		/// over instead of hitting the already-attached guard.
		/// </summary>
		private readonly string DisposeReplayApiBridge = @"
window.__subs = undefined;
window.__windowsAppHostObject = undefined;
window.__jrApiReady = undefined;
console.log('Replay JS Api bridge destroyed');
";
		/// <summary>
		/// Only the arguments pass through ResultSeriliser. The API and event names are placed
		/// inside the quotes as given.
		/// </summary>
		public static Func<string, string, string, string> JsReplayPublishFunc =
			(apiName, eventName, argsJson) => $"window.__windowsAppHostObject.publish('{apiName}', '{eventName}', '{ResultSeriliser(argsJson)}')";


		/// <summary>
		/// Waits for the first attached state, runs the publish script once, and completes.
		/// Disposing the result before then drops the pending publish.
		/// </summary>
		public IDisposable Publish(string apiName, string eventName, string argsJson)
		{
			return _canExecute.FirstAsync(c => c)
			                 .SelectMany(_ => _browser.ExecuteScript(JsReplayPublishFunc(apiName, eventName, argsJson)))
			                 .CatchAndLogErrors();
		}


		/// <summary>
		/// An alternative host object that posts each request as JSON over an XMLHttpRequest. A 200
		/// response is parsed and resolved; any other completed status rejects with its status
		/// text.
		/// </summary>
		public static string JsReplayApiBridge = @"
   if(!window.hasOwnProperty('__subs')) {
    window.__subs = [];

function formatParams( params ){
return '?' + Objectem
            .keys(params)
        .map(function(key){
    return encodeURIComponent(key) + '=' + encodeURIComponent( params[key] ? params[key] : '')
})
.join('&')
}
}

function fix(str) {

str = str.replace('""','\""');
return str;



    }

console.log('SETTING UP replay API!!');
window.__windowsAppHostObject = {
 subscribeToEvents: (callback) => {
    __subs.push(callback);
    return Promise.resolve();
},

publish: (apiName, eventName, argsJson) => {
    __subs.forEach(sub => sub(apiName, eventName, argsJson));
},

handleBrowserRequest: (apiname, args, resolve, reject) =>
{
    const Http = new XMLHttpRequest();
    const url = 'http://localhost:8886/replayApi/execute';

    Http.open('POST', url, true);

    Http.setRequestHeader('Content-type', 'application/x-www-form-urlencoded');
    Http.send(JSON.stringify({ api: apiname, args: args }));

    Http.onreadystatechange = (e) => {

        if(Http.readyState == 4 && Http.status == 200)  {
                resolve(JSON.parse(fix(Http.responseText)));
        }
        else if(Http.readyState == 4) {
            reject(Http.statusText);
        }
     }
}
};

if(window.hasOwnProperty('__jrApiReady')) {
__jrApiReady();
}
else {
window.__jrApiReady = () => { /* attached by replay */ };
}

console.log('Attached replay API!!');
";
		/// <summary>
		/// A faulted host task makes r.Result throw inside the continuation, so the returned task
		/// faults as well.
		/// </summary>
		public System.Threading.Tasks.Task<string> HandleBrowserRequest(string endpoint, string argsJson)
		{
			return _browser.GetHandlingTask(endpoint, argsJson).ContinueWith(r => ResultSeriliser(r.Result));
		}

		/// <summary>
		/// All page API scripts are joined, in array order and separated by blank lines, into one
		/// script, so the page gets them in a single ExecuteScript call.
		/// </summary>
		public IObservable<Unit> Attach()
		{
			LogDebug("Attaching Replay Api to window");
			return _browser.ExecuteScript(_scripts.Select(s => s.Script).ToStringEach(";\r\n\r\n"))
			               .Select(_ => Unit.Default);
		}

		public IObservable<Unit> Detach()
		{
			LogDebug("Detaching Replay Api from window");
			return _browser.ExecuteScript(DisposeReplayApiBridge)
			               .Select(_ => Unit.Default);
		}

		/// <summary>
		/// These obsolete members only forward to the same-named host members.
		/// </summary>
		[Obsolete]
		public void NotifyInitialized()
        { 
            _browser.NotifyInitialized();
        }

		[Obsolete]
        public IObservable<string> GetAppVersionInfo()
        {
            return _browser.GetAppVersionInfo();
        }

		[Obsolete]
		public IObservable<string> GetDeviceRecord()
        {
            return _browser.GetDeviceRecord();
        }

		[Obsolete]
		public void RequestTermination()
        {
            _browser.RequestTermination();
        }

		/// <summary>
		/// Stops re-attaching on later page loads. It does not run Detach, so globals already in
		/// the page remain.
		/// </summary>
		public virtual void Dispose()
		{
			_autoAttachOnPageLoad.Dispose();
		}
		
		public ReplayComponentType ShutdownSequence { get { return ReplayComponentType.UsesBrowser; } }
	}
}
