/*
 * Lets a browser call named API methods and receive events back. Each concrete handler lazily
 * builds, once, a map from method name to a per-method handler; CanHandle and HandleAsync both
 * look names up in that map. Per-method handlers turn delegates of many shapes into one function
 * from argument JSON to result JSON. Argument and result conversion defaults to Newtonsoft.Json
 * with camelCase names, no indentation and reference loops ignored. Events go out through a
 * subject that replays the most recent event to each new subscriber.
 */
using SelmeNex.Domain.Interfaces;
using SelmeNex.Domain.Services.Application;
using SelmeNex.Domain.Services.Browser.BrowserApiHandlers.Common.MethodHandlers;
using System;
using System.Collections.Generic;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using System.Threading;

namespace SelmeNex.Domain.Services.Browser
{
    namespace BrowserApiHandlers.Common
    {
        public abstract class BrowserApiHandler : SelmeNex.Domain.Interfaces.IBrowserApiHandler {

            public abstract string Name { get;}
            protected abstract IReadOnlyDictionary<string, IBrowserApiHandler> CreateMethodHandlers();

            private readonly Lazy<IReadOnlyDictionary<string, IBrowserApiHandler>> _methodHandlersLazy;
            /// <summary>
            /// A replay buffer of one means a subscriber that attaches late still receives the last
            /// raised event, but no earlier ones.
            /// </summary>
            private readonly ISubject<BrowApiEvent> _eventsForBrowsers = new ReplaySubject<BrowApiEvent>(1);

            protected BrowserApiHandler()
            {
                // Building the map is deferred until the first CanHandle or HandleAsync call, so
                // the override runs after the subclass constructor has set its fields.
                // ExecutionAndPublication runs it at most once even under concurrent first calls.
                // A null result becomes an empty map, so CanHandle then returns false for every
                // name.
                _methodHandlersLazy = new Lazy<IReadOnlyDictionary<string, IBrowserApiHandler>>(() =>
                    CreateMethodHandlers() ?? new Dictionary<string, IBrowserApiHandler>(),
                    LazyThreadSafetyMode.ExecutionAndPublication);

            }
            public IObservable<BrowApiEvent> EventsForBrowser => _eventsForBrowsers;

            /// <summary>
            /// Inside this class and in the MethodHandlers alias, this nested interface is the
            /// per-method handler contract, distinct from the outer interface the class implements.
            /// </summary>
            public interface IBrowserApiHandler
            {
                Task<string> HandleAsync(string argsJson);
            }

            public bool CanHandle(string method) => _methodHandlersLazy.Value.ContainsKey(method);

            /// <summary>
            /// The name is not checked here; an unregistered name makes the dictionary indexer
            /// throw, so callers should ask CanHandle first.
            /// </summary>
            public Task<string> HandleAsync(string methodName, string argsJson)
                => _methodHandlersLazy.Value[methodName].HandleAsync(argsJson);


            /// <summary>
            /// The arguments are forwarded as already-formed JSON text, or null when omitted.
            /// </summary>
            protected void RaiseEvent(string eventName, string argsJson = null)
            {
                _eventsForBrowsers.OnNext(new BrowApiEvent {
                    eventName = eventName,
                    argsJson = argsJson
                });
            }
            /// <summary>
            /// Arguments are turned into JSON by the given serializer or, by default, by the
            /// camelCase Newtonsoft settings below, and then published as one event.
            /// </summary>
            protected void RaiseEvent<TArgs>(string eventName, TArgs args, Func<TArgs, string> argsSerializer = null)
            {
                if (EventsForBrowser == null)
                {
                    Logger.LogDebug($" {eventName} Event missed");
                }

                _eventsForBrowsers.OnNext(new BrowApiEvent
                {
                    eventName = eventName,
                    argsJson = (argsSerializer ?? JsonSerializer.Serialize)(args)
                });
            }
        }
        static class JsonSerializer
        {
            public static T Deserialize<T>(string json)
            {
                try
                {
                    return Newtonsoft.Json.JsonConvert.DeserializeObject<T>(json, Settings);
                }
                catch (Exception e)
                {
                    // The message includes the raw JSON text and the target type, to make a bad
                    // call easy to trace.
                    throw new Exception($"Unable to deserialize args JSON '{json}' to {typeof(T)}: {e.Message}", e);
                }
            }
            static readonly Newtonsoft.Json.JsonSerializerSettings Settings = new Newtonsoft.Json.JsonSerializerSettings
            {
                Formatting = Newtonsoft.Json.Formatting.None,
                ReferenceLoopHandling = Newtonsoft.Json.ReferenceLoopHandling.Ignore,
                ContractResolver = new Newtonsoft.Json.Serialization.CamelCasePropertyNamesContractResolver(),
            };
            public static string Serialize<T>(T obj)
            {
                try
                {
                    return Newtonsoft.Json.JsonConvert.SerializeObject(obj, Settings);
                }
                catch (Exception e)
                {
                    throw new Exception($"Unable to serialize object of type {typeof(T)} to JSON: {e.Message}", e);
                }
            }
        }
    }
}

namespace SelmeNex.Domain.Services.Browser.BrowserApiHandlers.Common.MethodHandlers
{
    using IMethodHandler = Domain.Services.Browser.BrowserApiHandlers.Common.BrowserApiHandler.IBrowserApiHandler;


    /// <summary>
    /// Each constructor wraps its delegate into the single string-to-task form. Every null delegate
    /// maps to EmptyHandler, which is null, so it reaches the last constructor and throws
    /// ArgumentNullException.
    /// </summary>
    internal class BrowserApiHandler : IMethodHandler
    {
        /// <summary>
        /// Methods with no result reply with this JSON string literal, quotes included.
        /// </summary>
        protected static string UndefinedJson = "\"undefined\"";

        static readonly Func<string, Task<string>> EmptyHandler = null;
        private readonly Func<string, Task<string>> _asyncHandler;
        /// <summary>
        /// Actions run on the thread pool, while the Func&lt;string&gt; overload runs synchronously
        /// inside HandleAsync, so its exceptions are thrown directly instead of through the
        /// returned task.
        /// </summary>
        public BrowserApiHandler(Action handler) : this(handler is null ? EmptyHandler : (string s) => Task.Run(() => { handler(); return UndefinedJson; })) { }
        public BrowserApiHandler(Func<string> handler) : this(handler is null ? EmptyHandler : (string s) => Task.FromResult(handler())) { }
        public BrowserApiHandler(Action<string> handler) : this(handler is null ? EmptyHandler : (string s) => Task.Run(() => { handler(s); return UndefinedJson; })) { }
        public BrowserApiHandler(Func<string, string> handler) : this(handler is null ? EmptyHandler : (string s) => Task.FromResult(handler(s))) { }
        /// <summary>
        /// One task instance is awaited on every call; once it has completed, later calls return at
        /// once and no new work starts.
        /// </summary>
        public BrowserApiHandler(Task asyncHandler) : this(asyncHandler is null ? EmptyHandler : new Func<string,Task<string>>(async (string s) => { await asyncHandler; return UndefinedJson; })) { }
        /// <summary>
        /// Every call returns the same task and ignores argsJson.
        /// </summary>
        public BrowserApiHandler(Task<string> asyncHandler) : this(asyncHandler is null ? EmptyHandler : (string s) => asyncHandler) { }
        public BrowserApiHandler(Func<string, Task<string>> asyncHandler)
        {
            if (asyncHandler is null) throw new ArgumentNullException(nameof(asyncHandler));
            _asyncHandler = asyncHandler;
        }
        public virtual Task<string> HandleAsync(string argsJson) => _asyncHandler(argsJson);

    }

    /// <summary>
    /// Deserializes the argument JSON into TArgs, awaits the handler and replies with the undefined
    /// literal.
    /// </summary>
    internal class GenericArgsBrowserApiHandler<TArgs> : BrowserApiHandler
    {

        public GenericArgsBrowserApiHandler(Action<TArgs> handler, Func<string, TArgs> argsDeserializer = null)
            : this(ToAsyncHandler(handler), argsDeserializer) { }



        public GenericArgsBrowserApiHandler(Func<TArgs,Task> asyncHandler , Func<string, TArgs> argsDeserializer = null)
            : base(CreateAsyncHandler(asyncHandler, argsDeserializer)) {; }


        static Func<string, System.Threading.Tasks.Task<string>> CreateAsyncHandler(Func<TArgs, System.Threading.Tasks.Task> asyncHandler, Func<string, TArgs> argsDeserializer = null)
        {
            argsDeserializer = argsDeserializer ?? JsonSerializer.Deserialize<TArgs>;

            return async (string argsJson) => {
                // A deserialization failure is thrown inside the async lambda, so the caller sees
                // it as a faulted task.
                var args = argsDeserializer(argsJson);
                await asyncHandler(args);
                return UndefinedJson;
            };
        }
            
         /// <summary>
         /// The action runs on the thread pool, so HandleAsync returns before it finishes.
         /// </summary>
         static Func<TArgs, System.Threading.Tasks.Task> ToAsyncHandler(Action<TArgs> handler) => (TArgs args) => System.Threading.Tasks.Task.Run(() => { handler(args); });
    }

    internal class GenericArgsResBrowserApiHandler<TArgs, TResult> : BrowserApiHandler
    {



        public GenericArgsResBrowserApiHandler(Func<TArgs, TResult> handler, Func<string, TArgs> argsDeserializer = null, Func<TResult, string> resultSerializer = null)
            : this(ToAsyncHandler(handler), argsDeserializer, resultSerializer) { }

        public GenericArgsResBrowserApiHandler(Func<TArgs, Task<TResult>> asyncHandler, Func<string, TArgs> argsDeserializer = null, Func<TResult, string> resultSerializer = null)
            : base(CreateAsyncHandler(asyncHandler, argsDeserializer, resultSerializer))
        { }

        /// <summary>
        /// Deserializes the arguments, awaits the handler and serializes its result, with camelCase
        /// JSON as the default in both directions.
        /// </summary>
        static Func<string, Task<string>> CreateAsyncHandler(Func<TArgs, Task<TResult>> asyncHandler, Func<string, TArgs> argsDeserializer = null, Func<TResult, string> resultSerializer = null)
        {
            argsDeserializer = argsDeserializer ?? JsonSerializer.Deserialize<TArgs>;
            resultSerializer = resultSerializer ?? JsonSerializer.Serialize;

            return async (string argsJson) => {
                var args = argsDeserializer(argsJson);
                var result = await asyncHandler(args);
                return resultSerializer(result);
            };
        }

        /// <summary>
        /// The synchronous handler runs on the calling thread; wrapping it with FromResult lets it
        /// share the asynchronous pipeline.
        /// </summary>
        static Func<TArgs,Task<TResult>> ToAsyncHandler(Func<TArgs, TResult> handler) => (TArgs args) => Task.FromResult(handler(args));
    }

    /// <summary>
    /// A method whose argument is handed over as the raw JSON text and whose result is serialised
    /// back to JSON.
    /// </summary>
    internal class GenericResBrowserApiHandler<TResult> : GenericArgsResBrowserApiHandler<string, TResult>
    {
        public GenericResBrowserApiHandler(Func<TResult> handler, Func<TResult, string> resultSerializer = null)
            : base(_ => handler(), RawArgs, resultSerializer) { }

        public GenericResBrowserApiHandler(Func<string, TResult> handler, Func<TResult, string> resultSerializer = null)
            : base(handler, RawArgs, resultSerializer) { }

        public GenericResBrowserApiHandler(Func<string, Task<TResult>> asyncHandler, Func<TResult, string> resultSerializer = null)
            : base(asyncHandler, RawArgs, resultSerializer) { }

        /// <summary>
        /// With this identity deserializer, arguments sent as [1,2] reach the handler as the text
        /// [1,2], unparsed.
        /// </summary>
        static string RawArgs(string argsJson) => argsJson;
    }
}
