/*
 * Injects JavaScript into the embedded browser that watches media and frame elements, retries the
 * ones that fail to load, and shows a whole-page refresh button after network errors. OnStart
 * subscribes to the browser's IsLoading and OnNetworkError streams and ties both subscriptions to
 * _resources, so Dispose ends them. Each IsLoading emission re-runs Setup, which executes the text
 * built by SetupScript. Each network error also re-runs Setup first, and then calls
 * ShowRefreshPageButton for net::ERR_ or failed-result errors. The script text is assembled once
 * from feature flags and cached. A guard inside the page stops a second injection into the same
 * page from setting everything up twice.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using SelmeNex.Domain.Interfaces;
using SelmeNex.Domain.Interfaces.Remote;
using SelmeNex.Domain.Services.Application;
using SelmeNex.Domain.Services.Application.Remote;
using SelmeNex.Domain.Services.Browser;
using Newtonsoft.Json;
using Rxns;

namespace SelmeNex.Domain.Services.Browser;

/// <summary>
/// Monitors page transfers and retries the ones that fail.
/// </summary>
public class ReliableTransfersPageApi : IStartupAction, IDisposable
{
    public string Title => "Reliability System";

    /// <summary>
    /// Recomputed through SetupScript on each read. After the first non-empty build, SetupScript
    /// only returns the cached text, so repeated reads are cheap and always give the same string.
    /// </summary>
    public string Script => SetupScript();

    /// <summary>
    /// Holds the IsLoading and OnNetworkError subscriptions made in OnStart. Disposing it stops
    /// browser events from triggering further injections or refresh buttons.
    /// </summary>
    readonly CompositeDisposable _resources = new CompositeDisposable();


    public int Priority { get; } = 3;

   private readonly IReplayAppConsts _appConsts;
   /// <summary>
   /// This is a factory, not a stored browser. Each use below calls it again, so the browser, its
   /// Address and its script execution are looked up at the moment they are needed.
   /// </summary>
   private readonly Func<IReplayBrowser> _browser;

    /// <summary>
    /// Only stores the two dependencies. The browser factory is not called here, so nothing touches
    /// a page until OnStart's handlers run.
    /// </summary>
    public ReliableTransfersPageApi(IReplayAppConsts appConsts, Func<IReplayBrowser> browser)
    {
        _appConsts = appConsts;
        _browser = browser;
    }

    /// <summary>
    /// The body attaches the handlers and returns Unit.Default straight away. All later work
    /// happens when the browser streams emit. internalFail: false is passed to Rxn.Create as given.
    /// </summary>
    public IObservable<Unit> OnStart => Rxn.Create(() =>
        {
            // When all three network-monitor flags are off, nothing is attached: no script is
            // injected and no error is watched. If any one flag is on, both handlers attach.
            // FEATURE_NetworkMonitorAutoRetry is consulted only in this check; ShowRetry and
            // ShowRefresh decide what the injected script contains.
            if (!ReplayApp.FEATURE_NetworkMonitorShowRetry && !ReplayApp.FEATURE_NetworkMonitorShowRefresh && !ReplayApp.FEATURE_NetworkMonitorAutoRetry)
            {
                return Unit.Default;
            }

            Logger.LogDebug("Attach up reliable transfers to browser");
            // start a monitor process after every load complete
            _browser().IsLoading
                      .Do(_ =>
                          {
                              // Every IsLoading emission re-injects the script, whatever value it
                              // carries, so a refreshed or newly navigated page gets the script
                              // again. On a page that already ran it, the retry part throws
                              // 'Skipping, script already run' because window.isRefreshSetup is
                              // already set.
                              Setup().Until(e =>
                                            {
                                                // That guard error is the expected result of
                                                // re-injecting into the same page, so it is not
                                                // logged. Any other failure is logged as a setup
                                                // error.
                                                if (!e.ToString().BasicallyContains("script already run"))
                                                    Logger.LogError("failed to setup retry system", e);
                                            });
                              //while page is loading/refreshing, we set the page so it will trigger on refresh.

                          })
                      .CatchAndLogErrors().DisposedBy(_resources);



            // Each error string the browser reports goes through the substring filters below. The
            // error's own text is the only thing that decides whether the refresh button appears.
            _browser().OnNetworkError
                      .Do(error =>
                          {
                              // The current address is read only so it can appear in the debug log
                              // line.
                              var address = _browser().Address.Value();

                              Logger.LogDebug($"Saw error '{error}' on page '{address}'", "ReliableTransfers");

                              // The script is injected again before deciding on the refresh
                              // button. This makes sure that a page which errored before any load
                              // completed still gets the retry system. The error filters below run
                              // when that injection emits a result, or when the page already had
                              // the script.
                              Setup().Catch((Exception e) => e.ToString().BasicallyContains("script already run") ? "".ToObservable() : Observable.Throw<string>(e))
                                     .Do(_ =>
                                         {
                                             // An error mentioning 'aborted' stops here and shows
                                             // no refresh button.
                                             if (error.BasicallyContains("aborted"))
                                             {
                                                 return;
                                             }

                                             // This check comes before the generic net::ERR_ test.
                                             // An error such as net::ERR_BLOCKED_BY_ORB also
                                             // contains net::ERR_, so without this order it would
                                             // show the refresh button.
                                             if (error.BasicallyContains("BLOCKED_BY_ORB"))
                                             {
                                                 return;
                                             }

                                             // Only these two patterns lead to the button. For
                                             // example, 'net::ERR_CONNECTION_RESET', or a payload
                                             // containing "isSuccess":false, shows it. Any other
                                             // text falls through, and nothing happens.
                                             if (error.BasicallyContains("net::ERR_") || error.BasicallyContains("\"isSuccess\":false"))
                                             {
                                                 Logger.LogInfo($"Showing refresh button on failure: {error}");
                                                 // ShowRefreshPageButton still returns early unless
                                                 // FEATURE_NetworkMonitorShowRefresh is on, so with
                                                 // that flag off this branch only logs.
                                                 ShowRefreshPageButton();
                                                 return;
                                             }
                                         })
                                  .Until(e =>
                                         {
                                             // The guard error was already turned into an empty
                                             // result by the Catch above. Failures of the
                                             // injection or of the filters that get here are
                                             // logged.
                                             if (!e.ToString().BasicallyContains("script already run"))
                                                 Logger.LogError("failed to setup retry system", e);
                                         });
                          })
                      .CatchAndLogErrors().DisposedBy(_resources);
            // Returned as soon as both handlers are wired. The subscriptions then live in
            // _resources until Dispose.
            return Unit.Default;

        },
        internalFail: false);

    public string FaileMessage => "Could not start reliability system";
    /// <summary>
    /// Adds or refreshes the page-refresh machinery in the current page and asks it to show the
    /// button. Called from the OnNetworkError handler after the injection step.
    /// </summary>
    public void ShowRefreshPageButton()
    {
        // With refresh disabled, neither script below runs, so this method never gives the page
        // window.showRefresh.
        if (!ReplayApp.FEATURE_NetworkMonitorShowRefresh)
            return;

        // Runs the refresh script again. That appends another refresh button and replaces
        // window.refreshButton, window.showRefresh and window.hideRefresh. It is issued before the
        // next call because that call invokes window.showRefresh.
        _browser().ExecuteScript(ShowRefreshMsgJS(_appConsts.LogoUrl)).CatchAndLogErrors();

        // showRefresh makes the newest button visible. When isDOMVisible finds nothing visible, it
        // also appends the 'Network Failure Detected' panel. While window.TestPlayer is set, it
        // hides the button instead.
        _browser().ExecuteScript("window.showRefresh(); console.info('refresh called');").CatchAndLogErrors();

    }
    /// <summary>
    /// Cache for the combined script. It stays null or empty until a build includes at least one
    /// part. After that, later flag or logo changes no longer alter what is injected.
    /// </summary>
    string _script;
    /// <summary>
    /// Assembles the page script from feature flags and caches it in _script. The retry part is
    /// included when FEATURE_NetworkMonitorShowRetry is on, and the refresh part when
    /// FEATURE_NetworkMonitorShowRefresh is on. FEATURE_NetworkMonitorShowRetryQueue is written
    /// into the retry text as enableQueueIndicator, which turns the on-page queue counter on or
    /// off. Both parts are rebuilt as strings on every call, but the result is used only while the
    /// cache is still empty.
    /// </summary>
    public string SetupScript()
    {

        // Inside the page, this script walks the current DOM and watches later mutations for tags
        // listed in targetTypes, giving each one 'manual' TransferMonitor listeners. An error or
        // abort puts the element in failedQueue and places a retry button next to it. If the
        // element's parent contains a .vjs-modal-dialog-content node, the button goes into that
        // node instead. The queue is drained BATCH_SIZE elements at a time by reassigning src. The
        // first batch starts 5 s after a failure. When a batch's last element finishes, the next
        // batch starts at once if it loaded, or 30 s later if not. For example, five failed images
        // that all load go as batches of 2, 2 and 1.
        var retryScript =
            $@"var enableQueueIndicator = {ReplayApp.FEATURE_NetworkMonitorShowRetryQueue.ToString().ToLower()};

    if(window.isRefreshSetup) throw 'Skipping, script already run';
    window.isRefreshSetup = true;

    var targetTypes = targetTypes || ['IMG', 'IFRAME', 'VIDEO', 'AUDIO', 'EMBED', 'OBJECT', 'JS'];

    // Queue management
    var failedQueue = [];
    var loadingCount = 0;
    var batchProcessing = false;
    var inflightTransfers = [];
    var isOnline = true;

    window.failedQueueT = () => failedQueue;

    console.info('refresh init');
    // Define the types we're interested in at the start

    var BATCH_SIZE = 2;


    function addRetryStyle(styleString) {{

        const onDomReady = new MutationObserver((mutations) => {{
            if (document.documentElement) {{
                onDomReady.disconnect(); 

              const style = document.createElement('style');
              style.defer = true;
              style.textContent = styleString;
                const ele = document.documentElement || document.head;
              if(ele)
                ele.appendChild(style);
            }}
        }});

        onDomReady.observe(document, {{
            childList: true,
            subtree: true
        }});
    }}

    addRetryStyle(`
        .retry-button {{
            margin-left: 8px;
            padding: 0;
            background-color: #e17923 !important;
            color: white;
            border: none;
            border-radius: 50%;
            cursor: pointer;
            display: none;
            box-shadow: 0 2px 4px rgba(0,0,0,0.2);
            width: 24px;
            height: 24px;
            font-size: 16px !important;
            font-weight: bold !important;
            text-align: center !important;
            line-height: 24px !important;
            display: flex;
            align-items: center;
            justify-content: center;
            transition: all 0.3s ease;
        }}

        .retry-button:hover {{
            background-color: #edaf7c !important;
        }}

        .retry-button.retrying {{
            background-color: #999 !important;
            cursor: not-allowed;
            animation: spin 1s linear infinite;
            pointer-events: none;
        }}

        @keyframes spin {{
            0% {{ transform: rotate(0deg); }}
            100% {{ transform: rotate(360deg); }}
        }}

        /* Make elements display inline-block so button can sit next to them */
        .has-retry-button {{
            display: inline-block;
            vertical-align: middle;
        }}

        /* Queue indicator */
        .queue-indicator {{
            position: fixed;
            top: 20px;
            left: 50%;
            transform: translateX(-50%);
            background-color: #45a049;
            color: white;
            padding: 5px 10px;
            border-radius: 4px;
            z-index: 9999;
            display: none;
            font-size: 12px;
        }}
    `);    


    addRetryStyle(`
    .rcp-retry-modal {{
        opacity: 0.5;
        visibility: visible;    
        transition: opacity 0.5s, visibility 0s 0.5s;
        position: absolute;
        top:0;
        left:0;
        height:100%;
        width: 100%;
    }}

    .rcp-retry-modal.rcp-retry-active {{
  	    transition: opacity 0.5s;
    }}

        .rcp-retry-container {{
            font-family: sans-serif;
            line-height: 1.5;
            margin: 0;
            padding: 0;
            background: #fff;
            alignment: center;
            top: 36%;
        }}

        .rcp-retry-containerR {{
            position: relative;
        }}

        .rcp-retry-vertical-centerR {{
            margin: 0;
            position: absolute;
            height: 100%;
            left: 45%;
            -ms-transform: translateY(-50%);
            transform: translateY(-50%);
        }}
    `);

        function getQueueLength(trueValue) {{  
            if (trueValue) {{             
                return failedQueue.length;
            }}
            //remove duplicate .src from count
            return failedQueue.filter((e, i, a) => a.findIndex(t => t.currentSrc === e.currentSrc) === i)
                .filter(e => e.src !== window.location.href.split('#')[0])
                .length;
        }}

        // Listen for online/offline events
        window.addEventListener('online', () => {{

            console.info('[RETRY] Online event detected');
            isOnline = true;
            updateQueueIndicator();
            if (getQueueLength() > 0) {{
                processQueueBatch();
            }}
        }});
        window.addEventListener('offline', () => {{
            isOnline = false;
            updateQueueIndicator();
        }});


        var hasSetOverridevideojs = false;
        function injectVideoJSErrorDialogOverrideStyles() {{
            if(hasSetOverridevideojs) return;

            hasSetOverridevideojs = true;

            try {{
                // Create style element with high specificity
                const s = document.createElement('style');
                s.setAttribute('data-vjs-override', 'true');
                
                // Add styles with high specificity
                s.textContent = `
                    .vjs-error-display {{
                        background-color: #053253 !important;
                        background: #053253 !important;
                    }}        
                `;
                
                document.documentElement.appendChild(s);

                return s;

            }} catch (error) {{
            }}    
        }}

       function createRetryButton(element, withText) {{
            // Create wrapper div
            const wrapper = document.createElement('div');


            // Create error message span
            const errorMessage = document.createElement('span');
            errorMessage.textContent = 'Error. Click button to reload ';

            // Create button starting in disabled/spinning state
            const button = document.createElement('button');
            button.className = 'retry-button retrying';
            button.textContent = '↻';
            button.alt = 'Reload media';
            button.title = 'Network recovery in progress... please wait';

            var rootElement = withText ? wrapper : button;

            var doRetry = () => {{
                if (button.classList.contains('retrying')) {{
                    return;
                }}

                console.info('[RETRY] Manual retry initiated: ' + element.src);

                // Disable button and show spinner
                button.classList.add('retrying');
                button.title = 'Retrying... please wait';

                // Trigger retry
                element.src = element.src;

                updateQueueIndicator();
            }};

            // Add click handler
            button.onclick = doRetry;
            wrapper.onclick = doRetry;

            // Enable button after 10 second startup delay
            setTimeout(() => {{
                button.classList.remove('retrying');
              //  console.info('[RETRY] Button enabled after startup delay: ' + element.src?.substring(0, 100));
            }}, 10000);
            
            // Set styles for wrapper
            wrapper.style.cssText = `
                display: inline-flex;
                align-items: center;
                gap: 5px;
                cursor: pointer;
                font-weight: bold !important;
            `;
            
            // Set styles for button (same as original)
            button.style.cssText = `
                position: relative;
                z-index: 1000;
                display: inline-block;
                pointer-events: all;
            `;
            
            // Assemble the elements
            wrapper.appendChild(errorMessage);
            wrapper.appendChild(button);

            return rootElement;
        }}

        var processTimeout = null;

        function removeStaleQueueElements() {{
            const removedElements = [];
            
            // Filter out stale elements and collect them for logging
            failedQueue = failedQueue.filter(element => {{
                const isStale = !element.isConnected;
                if (isStale) {{
                    removedElements.push(element);
                }}
                return !isStale;
            }});
            
            // Log removed elements
            if (removedElements.length > 0) {{
                console.info('[RETRY] Removed stale elements:', 
                    removedElements.map(e => e.src));
            }}
            
            return removedElements;
        }}

        //can be called multiple times for the same element
        function addToQueue(element) {{
            let wasAdded = true;      

            // Remove existing button ref if it exists but isn't connected to DOM because some other page update removed it
            //ie. media elements in tp2, we place the retry button next to them and the media player removes it from the DOM after manual retry
            if (element.retryButton && !element.retryButton.isConnected) {{
                element.retryButton.remove();
                element.retryButton = null;
                console.debug('[RETRY] Cleaned up disconnected retry button');
            }}

            if(!element.retryButton) {{            
                console.info('[RETRY] Adding retry button:'+ element.tagName);
                let button = createRetryButton(element);
                element.retryButton = button;

                //find the next node in the chain lower next to element, that has class .vjs-modal-dialog-content, and retrybutton to that
                const videoJsTp2Hack = element.parentNode?.querySelector('.vjs-modal-dialog-content');

                if (videoJsTp2Hack) {{        
                    button = createRetryButton(element, true);
                    injectVideoJSErrorDialogOverrideStyles();

                    // Remove all existing children
                    while (videoJsTp2Hack.firstChild) {{
                        console.log('[RETRY] Replaced: ', videoJsTp2Hack.textContent);
                        videoJsTp2Hack.firstChild.remove();
                    }}
                    
                    // Insert the button
                    videoJsTp2Hack.insertBefore(button, null);   
                }} 
                else if (element.parentNode) {{
                    element.parentNode.insertBefore(button, element.nextSibling);
                }} 
                else {{
                    element.insertBefore(button, element.nextSibling);
                }}    

                console.info(`[RETRY] Added to queue: ${{element.tagName}}`);

                updateQueueIndicator();
                console.info(`[RETRY] Queue has ${{getQueueLength()}} items`);                
            }}           
            
            if(element.src === window.location.href.split('#')[0]) {{
                console.warn(`[RETRY] stale element detected: `+element.tagName+':'+element.src);
                wasAdded = false;
            }}
            else {{

                if (!failedQueue.includes(element)) {{  
                    console.info('[RETRY] New element added:'+element.tagName +':'+element.src);
                    failedQueue.push(element);      
                    updateQueueIndicator();
                    element.retryButton.style.display = 'inline-block';    
                }}

            }}

            if (inflightTransfers.length === 0 && isOnline && !batchProcessing) {{
                console.info('[RETRY] Starting batch processing...');
                batchProcessing = true;
                
                if(processTimeout)            
                    clearTimeout(processTimeout);

                processTimeout = setTimeout(() => {{ 
                    console.info('[RETRY] Processing queue batch');
                        processQueueBatch(); 

                }}, 5000);

            }}
            else {{
                //console.info('[RETRY] Inflight...' + inflightTransfers.length);
            }}

            return wasAdded;
    
        }}

    var PROGRESS_UPDATE_INTERVAL_MS = 1000 * 10;

    function logTransferEvent(event, element, extraInfo = {{}}) {{
        const elapsed = element.__loadStartTime ? Date.now() - element.__loadStartTime : 0;
        const timeSinceLastProgress = element.__lastProgressTime ? Date.now() - element.__lastProgressTime : 0;
        const progress = element.__lastProgressValue || 0;
        const bytesLoaded = element.__lastBytesLoaded || 0;
        const retryAttempt = element.__retryAttempt || 0;

        const logData = {{
            event: event,
            tag: element.tagName,
            src: element.src?.substring(0, 100),
            elapsed: `${{(elapsed/1000).toFixed(1)}}s`,
            progress: `${{(progress * 100).toFixed(1)}}%`,
            bytesLoaded: bytesLoaded,
            timeSinceLastProgress: `${{(timeSinceLastProgress/1000).toFixed(1)}}s`,
            retryAttempt: retryAttempt,
            readyState: element.readyState,
            networkState: element.networkState,
            isOnline: navigator.onLine ? 'yes' : 'no',
            ...extraInfo
        }};

        console.debug(`[RETRY][TRANSFER][${{event}}] ${{JSON.stringify(logData)}}`);
    }}

    var TransferMonitor = {{
        initialize(tag, element, callbacks = {{}}, onready) {{
            tag = tag || 'default';
            this.cleanup(tag, element);

            element.__retryAttempt = (element.__retryAttempt || 0) + 1;

            element[tag+'__handlers'] = {{
                progress: (e) => {{
                    const now = Date.now();
                    const timeSinceLastUpdate = now - element.__lastProgressTime;

                    if (e.loaded && e.total && timeSinceLastUpdate > PROGRESS_UPDATE_INTERVAL_MS) {{
                        const progress = e.loaded / e.total;
                        const speed = e.loaded / ((now - element.__loadStartTime) / 1000);

                        element.__lastProgressValue = progress;
                        element.__lastProgressTime = now;
                        element.__lastBytesLoaded = e.loaded;

                        logTransferEvent('Progress', element, {{
                            bytesTotal: e.total,
                            speedKBps: (speed / 1024).toFixed(2)
                        }});

                        if(callbacks.progress)
                            callbacks.progress(progress);
                    }}
                }},

                stalled: () => {{
                    logTransferEvent('Stalled', element, {{
                        warning: 'Browser detected no data received - network may be slow or connection lost'
                    }});
                    callbacks.stalled?.('stalled');
                }},

                suspended: () => {{
                    logTransferEvent('Suspended', element, {{
                        warning: 'Download paused by browser - resource constraints or network issue'
                    }});
                    callbacks.suspended?.('suspended');
                }},

                loadStart: () => {{
                    logTransferEvent('LoadStart', element);
                    callbacks.loadStart?.('started');
                }},

                canplay: () => {{
                    logTransferEvent('CanPlay', element);
                    callbacks.load?.();
                }},

                load: () => {{
                    logTransferEvent('LoadSuccess', element);
                    callbacks.load?.();
                }},

                error: (e) => {{
                    const errorInfo = element.error ? {{
                        errorCode: element.error.code,
                        errorMessage: element.error.message
                    }} : {{ error: 'Unknown error' }};
                    logTransferEvent('Error', element, errorInfo);
                    callbacks.error?.();
                }},

                abort: () => {{
                    logTransferEvent('Abort', element, {{
                        warning: 'Request cancelled or interrupted'
                    }});
                    callbacks.abort?.();
                }}
            }};

            ['progress', 'stalled', 'suspend', 'loadStart', 'load', 'canplay', 'error', 'abort']
                .forEach(type => {{
                    if (element[tag+'__handlers'][type]) {{
                        element.addEventListener(type, element[tag+'__handlers'][type]);
                    }}
                }});

            element.__loadStartTime = Date.now();
            element.__lastProgressTime = Date.now();
            element.__lastProgressValue = 0;
            element.__lastBytesLoaded = 0;

            onready?.();
        }},
        
        cleanup(tag, element) {{
            //console.debug('[RETRY] Clearing handlers using '+tag);
            
            ['progress', 'stalled', 'suspend', 'loadStart', 'load', 'error', 'canplay', 'abort']
                .forEach(type => {{
                    if (element[tag+'__handlers']?.[type]) {{
                        element.removeEventListener(type, element[tag+'__handlers'][type]);
                    }}
                }});
            
            // Clear internal properties
            delete element[tag+'__handlers'];
            delete element.__loadStartTime;
            delete element.__lastProgressTime;
            delete element.__lastProgressValue;
            updateQueueIndicator();
            
        }}
    }};


   

    var timeoutObs = null;
    function processQueueBatch() {{
        console.info('[RETRY] Auto queue Processing ');

        let loadingCount = 0;

        function maybeContinue(wasSuccess) {{
            //console.info('[RETRY] maybecontinue '+wasSuccess);
            updateQueueIndicator();
            if (loadingCount < 1) {{
                batchProcessing = false;
                if (getQueueLength(true) > 0) {{
                    if(!wasSuccess) {{
                        console.info('[RETRY] Batch processing failed, retrying in 30 seconds...');
                        if(timeoutObs)
                            clearTimeout(timeoutObs);
                                clearTimeout(timeoutObs);
                        timeoutObs = setTimeout(() => {{
                            processQueueBatch();
                        }}, 30000);
                    }} else {{
                        processQueueBatch();
                    }}
                    
                }} else {{
                    console.info('[RETRY] Batch processing complete');
                }}

            console.info(`[RETRY] ${{getQueueLength(true)}} items left to retry`);
            }}
        }}

        updateQueueIndicator();
        if (getQueueLength(true) === 0 || inflightTransfers.length > 0 || !isOnline) {{
            maybeContinue(false);
            return;
        }}        

        const batch = failedQueue.splice(0, BATCH_SIZE);
        batchProcessing = true;
        loadingCount = batch.length;

        batch.forEach(ee => {{
            const element = ee;      
            console.info('[RETRY] Auto queue Processing ' + element.tagName);
            // Initialize monitoring
            TransferMonitor.initialize('auto', element, {{
                progress: (progress) => {{
                    updateProgressIndicator(element, progress);
                }},
                stalled: () => {{
                    handleLoadComplete(element, false);
                }},
                suspended: () => {{
                    handleLoadComplete(element, false);
                }},
                loadStart: () => {{
                    //handleLoadStart();
                }},
                load: () => {{

                    handleLoadComplete(element, true);
                }},
                error: () => {{
                    handleLoadComplete(element, false);
                }},
                abort: () => {{
                    handleLoadComplete(element, false);
                }}
            }},
            () => {{
                    console.info('[RETRY] Triggering retry of '+element.tagName);    
                    inflightTransfers.push(element);
                    
                    element.retryButton.style.display = 'none';        
                    element.src = element.src;
                }}
            );
        }});

        function updateProgressIndicator(element, progress) {{
            console.info(`Download progress ${{element.src}} ${{progress}}`);
        }}

        function handleLoadComplete(element, success) {{
            const loadTime = Date.now() - element.__loadStartTime;
            loadingCount--;

            console.info(`[RETRY] Load ${{(success ? 'success' : 'failed')}} for ${{element.tagName}} (${{element.currentSrc}}) in ${{loadTime}}ms`);
            
            if (element.retryButton) {{
                element.retryButton.style.display = success ? 'none' : 'inline-block';                 
            }}

            TransferMonitor.cleanup('auto', element);
            if (inflightTransfers.includes(element)) {{                    
                inflightTransfers.splice(inflightTransfers.indexOf(element), 1);
            }}                                

            if(success) {{                    
                //retry other failed elements with the same .src because its downloaded now and we dont need to wait
                retryFailedElementsWithSameSrc(element);
            }}
            else {{
                //if a stale element is detected, it means the element has been removed from the dom and we should stop tracking it
                //happens with you go forward and back in tp2
                var wasAdded = addToQueue(element);    
                element.retryButton.style.display = 'inline-block';        
            }}            
            
            updateQueueIndicator();
            maybeContinue(wasAdded ? success : true);
        }}
    }}

    function retryFailedElementsWithSameSrc(element) {{
        // Find all elements in the queue with the same src
        const sameSrcElements = failedQueue.filter(e => e.src === element.src && e !== element);
        if (sameSrcElements.length > 0) {{
            console.info(`[RETRY] Retrying ${{sameSrcElements.length}} elements with the same src: ${{element.currentSrc}}`);
            sameSrcElements.forEach(el => {{
                el.src = el.src; // Trigger reload                
            }});
        }}
    }}

    function updateQueueIndicator() {{
        if(!enableQueueIndicator) {{
            return;
        }}

        var indicator = document.getElementById('queueIndicator');
        if (!indicator) {{
            const newIndicator = document.createElement('div');
            newIndicator.id = 'queueIndicator';
            newIndicator.className = 'queue-indicator';            
            indicator = newIndicator;
            if(document.documentElement)
                document.documentElement.appendChild(newIndicator);
        }}

        indicator.textContent = `Retrying: ${{getQueueLength() + inflightTransfers.length}} items ${{(!isOnline? ""(Server Offline)"" : """")}}`;
        indicator.style.display = getQueueLength() > 0 ? 'block' : 'none';
        if(window.refreshButton)
            window.refreshButton.style.display = 'none';
    }}

    function setupAutoRetry(element) {{        
        //console.info('[RETRY] setupautoretry');
        function onError() {{        
            console.info('[RETRY] Manual retry onerror '+element.tagName);

            addToQueue(element);

            element.retryButton.style.display = 'inline-block';
        }}

        TransferMonitor.initialize('manual', element, {{
            abort: onError,
            error: onError,
            load: () => {{
                console.log('[RETRY] Manual retry onload '+element.tagName);          
                TransferMonitor.cleanup('manual', element);
                //element.retryButton?.style.display = 'none';
                //remove from failed queue
                let fIndex = failedQueue.indexOf(element);
                if(fIndex > -1) {{
                    failedQueue.splice(fIndex, 1);                                        
                    console.info('Removed '+element.tagName);
                }}   
                retryFailedElementsWithSameSrc(element);
                updateQueueIndicator();
            }}
        }});
    }}

    // Function to process a node and its children
    function processNode(node) {{
        if(!node) return;

        const tag = node.tagName ?? 'na';
        if(tag) {{            

            // Check if this node is one of our target types
            if (targetTypes.includes(tag)) {{
                console.info('[RETRY] found target node:', tag);

                // Add class to make element inline-block
                node.classList.add('has-retry-button');

                // Setup auto-retry
                setupAutoRetry(node);
            }}
        }}

        // Process all child nodes
        if (node.hasChildNodes()) {{            
            node.childNodes.forEach(childNode => {{
                if (childNode.nodeType === Node.ELEMENT_NODE) {{
                    processNode(childNode);
                }}
            }});
        }}
    }}

    function checkExistingFailedElements() {{

 function didFailToLoad(element) {{

        // Check if element is an image
        if (element.tagName === 'IMG') {{
            return element.complete === false || 
                   element.error ||
                   element.naturalWidth === 0;
        }}

        if (element.tagName === 'AUDIO') {{
            return element.error || 
                   element.networkState === 3 || // NETWORK_NO_SOURCE
                   (element.readyState < 2); // HAVE_CURRENT_DATA or better
        }}
        
        // Check if element is a script
        if (element.tagName === 'SCRIPT') {{
            return element.error || 
                   element.readyState !== 'complete' || 
                   element.readyState === 'loading';
        }}
        
        // For other elements (like iframe, link, etc.); media elements have a numeric readyState
        // and most others none, so only a string state is compared
        return element.error || 
               (typeof element.readyState === 'string' && element.readyState !== 'complete') ||
               element.readyState === 'loading';
    }}


        console.info('Checking existing failed elements');
        const failedElements = Array.from(document.querySelectorAll(targetTypes.join(', '))).filter(element => didFailToLoad(element));

        failedElements.forEach(element => {{
            console.info(`[RETRY] Found existing failed element: ${{element.tagName}}`);

            // Ensure the element has the retry button class
            if (!element.classList.contains('has-retry-button')) {{
                element.classList.add('has-retry-button');
            }}
            
            addToQueue(element);
        }});

        if (failedElements.length > 0) {{
            console.info(`[RETRY] Found ${{failedElements.length}} existing failed elements`);
            processQueueBatch();
        }}
    }}

    // watch for new html elements
    var retryWatcher = new MutationObserver((mutations) => {{
        removeStaleQueueElements();

        mutations.forEach(mutation => {{
            mutation.addedNodes.forEach(node => {{
                if (node.nodeType === Node.ELEMENT_NODE) {{
                    //console.info('[RETRY] mutation detected:', node.tagName);
                    processNode(node);
                }}
            }});
        }});
    }});


    // watch for <html> replacement via JS or other methods
    var htmlObserver = new MutationObserver((mutations) => {{
        mutations.forEach(mutation => {{
            mutation.addedNodes.forEach(node => {{
                if (node.nodeType === Node.ELEMENT_NODE && node.tagName === 'HTML') {{                    
                    htmlObserver.disconnect();
                    htmlObserver.observe(node, {{ childList: true, subtree: true }});
                    
                    //run setup logic
                    processNode(node);
                    checkExistingFailedElements();
                    console.info('[RETRY] <html> node replaced, observer re-attached.');       
                }}
            }});
        }});
    }});

    retryWatcher.observe(document, {{ childList: true, subtree: true }});
    htmlObserver.observe(document, {{ childList: true }});

    processNode(document.documentElement);
    checkExistingFailedElements(); //on android, this is needed, htmolobserver doesnt work on page load like it does for other platforms
    console.info('Started refresh and retry monitoring');
    ";
        // The logo location is read on every call, but it only reaches the page through the first
        // non-empty build.
        var logoPath = _appConsts.LogoUrl;

        // The refresh part is generated eagerly on every call. On non-PWA platforms that includes
        // the base64 logo lookup, even when the cache is already filled or the refresh flag is
        // off.
        var showRefreshScript = ShowRefreshMsgJS(logoPath);

        // Parts whose flag is off become empty strings and are filtered out before the rest are
        // joined through ToStringEach with "\r\n;". With both flags on, the retry part comes
        // first, so the refresh part can reuse its addRetryStyle. On a page that already ran the
        // script, the retry part's top-level throw also stops the refresh part from running a
        // second time.
        if(_script.IsNullOrWhitespace())
            _script = 
                (new[] { ReplayApp.FEATURE_NetworkMonitorShowRetry ? retryScript : "", ReplayApp.FEATURE_NetworkMonitorShowRefresh ? showRefreshScript : "" })
                .Where(e => !e.IsNullOrWhitespace()).ToStringEach("\r\n;");

        // With both flags off the cache never fills. Setup then sees a blank result and executes
        // nothing.
        return _script;
    }


    /// <summary>
    /// This can break the retry button showing if we ever call this script again.
    /// </summary>
    private string ShowRefreshMsgJS(string logoPath)
    {
        // The returned script defines isDOMVisible and showRefreshMsg, adds the modal and
        // refresh-button styles, and appends a hidden refresh button that reloads the page when
        // clicked. It exposes that button and the showRefresh and hideRefresh functions on window.
        // On PWA the panel's logo uses logoPath as its URL; on other platforms it is embedded as a
        // PNG data URI from GetLogoAsBase64.
        return $@"

{IsDomVisibleJS()}

function showRefreshMsg() {{

var networtkErrorScreen = document.createElement('div');
networtkErrorScreen.class = 'rcp-retry-container';
networtkErrorScreen.innerHTML = `<div class='rcp-retry-modal rcp-retry-active' style='color: #7c7c7c;'>
    <div class='rcp-retry-containerR rcp-retry-container'>
    <div class='rcp-retry-vertical-centerR'>
    <div>Network Failure Detected</div>
    <p></p>
{(ReplayApp.Platform == ReplayPlatform.PWA ? $"<img src='{logoPath}' >" : $"<img src='data:image/png;base64,{ReplayBrowserJsApiBridge.GetLogoAsBase64(logoPath)}' >")}
    <p></p>
    <div id='statusSpan' style='height: 14px;'>Refresh when conditions improve...</div>
    </div>
    </div>
    </div>`;

    if(document.documentElement)
        document.documentElement.appendChild(networtkErrorScreen);

}}

// The retry script defines addRetryStyle; without it, the refresh part appends its own style.
if (typeof addRetryStyle !== 'function')
    var addRetryStyle = (styleString) => {{ const style = document.createElement('style'); style.textContent = styleString; if(document.documentElement) document.documentElement.appendChild(style); }};

addRetryStyle(`
    .rcp-retry-modal {{
        opacity: 0.5;
        visibility: visible;    
        transition: opacity 0.5s, visibility 0s 0.5s;
        position: absolute;
        top:0;
        left:0;
        height:100%;
        width: 100%;
    }}

    .rcp-retry-modal.rcp-retry-active {{
  	    transition: opacity 0.5s;
    }}

    .rcp-retry-container {{
        font-family: sans-serif;
        line-height: 1.5;
        margin: 0;
        padding: 0;
        background: #fff;
        alignment: center;
        top: 36%;
    }}

    .rcp-retry-containerR {{
        position: relative;
    }}

    .rcp-refresh-button:hover {{
        background-color: #d95c00 !important;
    }}

    .rcp-refresh-button {{
        position: fixed;
        top: 47px;
        left: 50%;
        transform: translateX(-50%);
        background-color: #e17923 !important;
        color: white;
        border: none;
        border-radius: 50%;
        cursor: pointer;
        width: 40px;
        height: 40px;
        font-size: 24px;
        display: none;
        box-shadow: 0 2px 4px rgba(0,0,0,0.2);
        transition: opacity 0.3s ease;
        z-index:9999999;
}}
}}`);

    // Create the refresh button
    var refreshButton = document.createElement('button');
    refreshButton.textContent = '↻';
    refreshButton.alt = 'Refresh whole page';
    refreshButton.title = 'Refresh whole page';
    refreshButton.className = 'rcp-refresh-button';
    window.refreshButton = refreshButton;

    // Add click handler
    refreshButton.onclick = () => {{
        window.location.reload();
        window.hideRefresh();
    }};

    // Add to document
    if(document.documentElement)
        document.documentElement.appendChild(refreshButton);

    // Add methods to window
    window.showRefresh = () => {{

        console.info('Will show page refresh button if required');

        if(window.TestPlayer) {{
            console.warn('Bypassing refresh while in testplayer');
                hideRefresh();

            return;
        }}

        //this causes issue on pages that are blank/connection refused, not reliable
        //if (document.readyState !== 'loading') {{
        //    console.warn('Bypassing refresh while in page isnt loading');
        //        hideRefresh();

        //    return;
        //}}

        var isPageBlank = !isDOMVisible();

        refreshButton.style.display = 'block';
        refreshButton.style.opacity = '1';
        
        if(isPageBlank) 
            showRefreshMsg();
    }};

    window.hideRefresh = () => {{
        refreshButton.style.opacity = '0';
        setTimeout(() => {{
            refreshButton.style.display = 'none';
        }}, 300);
    }};


    console.info('Refresh msg ready to be called');
";
    }

    /// <summary>
    /// Supplies the isDOMVisible function that showRefresh uses to decide whether the page counts
    /// as blank, in which case the failure panel is added.
    /// </summary>
    private string IsDomVisibleJS()
    {
        // Returns true at the first element under body that meets all of these: display is block,
        // inline, flex or grid; visibility is visible; opacity is not '0'; its box is non-zero;
        // and it has non-blank text or a ::before or ::after whose content is not 'none'. For
        // example, a body holding only an empty 100x100 div returns false, so the failure panel
        // appears. Elements with display inline-block never count.
        return @"function isDOMVisible() {
    // Get all elements except HTML tag
    const elements = document.querySelectorAll('body *');
    
    // Helper function to check individual element visibility
    const isVisibleElement = (element) => {
        // Early return for invalid elements
        if (!element) return true;
        
        // Check basic CSS properties
        const style = window.getComputedStyle(element);
        if (style.display === 'block' || style.display === 'inline' || style.display === 'flex' || style.display === 'grid') {
            // Early return for visible display
            if (style.visibility === 'visible' && style.opacity !== '0') {
                const rect = element.getBoundingClientRect();
                if (rect.width > 0 && rect.height > 0) {
                    // Early return for visible text content
                    if (element.textContent.trim().length > 0) return true;
                    
                    // Early return for visible pseudo-elements
                    const pseudoElements = ['::before', '::after'];
                    for (const pseudo of pseudoElements) {
                        const pseudoStyle = window.getComputedStyle(element, pseudo);
                        if (pseudoStyle.content !== 'none') return true;
                    }
                }
            }
        }
        
        return false;
    };
    
    // Check all elements
    for (let element of elements) {
        if (isVisibleElement(element)) return true;
    }
    
    return false;
}";
    }

    /// <summary>
    /// Both OnStart handlers call this to inject the page script into the browser returned by the
    /// factory at that moment.
    /// </summary>
    public IObservable<string> Setup()
    {
        // Always sends the cached text. Guards inside the page, not this method, prevent a double
        // setup.
        var script = SetupScript();


        // With both script flags off there is nothing to execute, so the browser is not called.
        if (script.IsNullOrWhitespace())
            return "".ToObservable();

        // Each call executes the script again. Errors raised by the page script, such as the
        // already-run guard, are left for callers to filter by text.
        return _browser().ExecuteScript(script);
    }



    /// <summary>
    /// Protects a script from changes causing it to run multiple times in the same browser window..
    /// </summary>
    public string ProtectOnlyCallOncePerJsContext(string scriptText)
    {
        // Blank input yields null, not a wrapper around nothing.
        if (scriptText.IsNullOrWhitespace())
            return null;

        // A new GUID on each call gives every returned string its own guard variable. The guard
        // therefore only recognises re-execution of that same string, not a second wrapping of the
        // same script.
        string uniqueId = "_script_" + Guid.NewGuid().ToString("N");

        // The guard is declared with var, so running the same text again finds the existing object
        // and skips the body. executed is set both after success and after an error, so a throwing
        // script is not retried. Errors other than the already-run text are logged and rethrown.
        // The inner script runs in its own function, so its var declarations stay local to that
        // function.
        return $@"
            // Unique guard identifier
            var {uniqueId} = {uniqueId} || {{
                executed: false,
                result: null
            }};
            
            // Only execute if not previously run
            if (!{uniqueId}.executed) {{
                try {{
                    // Store the result
                    (function() {{
                        {scriptText}
                    }})();
                    
                    // Mark as executed
                    {uniqueId}.executed = true;
                }}
                catch (error) {{

                    // Mark as executed
                    {uniqueId}.executed = true;
                    if(!String(error).includes('script already run')) {{
                        console.error('Error in guarded script:', error);
                        throw error;
                    }}
                }}
            }}
else {{
            console.info('Script already executed, returning cached result.');
            }}            
        ";
    }
    /// <summary>
    /// Ends both browser subscriptions. Scripts already injected keep running in their pages, and
    /// their window functions remain defined.
    /// </summary>
    public void Dispose()
    {
        _resources?.Dispose();
    }
}
