using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using Autofac;
using SelmeNex.App.Messaging;
using SelmeNex.Domain.Services.Application.App;
using RenbeNex.Contracts;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace SelmeNex.Common.Messaging
{
    /// <summary>
    /// Configures which ValidServiceMessages are allowed to be deserialised
    /// from the service
    /// </summary>
    [SuppressMessage("ReSharper", "UnusedMemberInSuper.Global")]
    public class AllowedServiceMessagesOnlyModule : AppModule
    {
        public override string Name => "Settings";

        public override IDisposable Start(IContainer container, bool wasRestartedToCompleteOperation, bool shouldCleanCurrent, string[] args)
        {
            return Disposable.Empty;
        }
        /// <summary>
        /// Every message type the service may send must be listed below; a type left out fails to
        /// bind during deserialisation.
        /// </summary>
        public override void Create(ContainerBuilder cb)
        {
            // register an impl for this interface as a singleton
            cb.Register(ctx => new StructureMapValidServiceMessageProviderFactory(ctx.Resolve<IComponentContext>()).Create()).AsImplementedInterfaces().SingleInstance();


            #region allowed messages

            // which messages will be allowed when sent from service?
            cb.AllowServiceMessage<RenbeNex.Contracts.DisableRegistryFeaturesClientRequest>();

            cb.AllowServiceMessage<RenbeNex.Contracts.HasRegisteredForRestart>();
            cb.AllowServiceMessage<RenbeNex.Contracts.RegisterForRestart>();
            cb.AllowServiceMessage<RenbeNex.Contracts.CheckForUpdateArgs>();
            cb.AllowServiceMessage<RenbeNex.Contracts.CheckForUpdate>();
            #endregion

            // components
            cb.RegisterType<SelmeNex.App.ReplayAppAutoUpdateManager>().AsImplementedInterfaces().SingleInstance();
        }
    }


    public static class ValidServiceMessageFeature
    {

        /// <summary>
        /// Stays null until StructureMapValidServiceMessageProviderFactory.Create runs; until then
        /// serialisation uses default settings with no type binder.
        /// </summary>
        public static JsonSerializerSettings Settings;

        /// <summary>
        /// Convert an object to json string
        /// </summary>
        public static string ToJsonServiceMessage<T>(this T obj) => JsonConvert.SerializeObject(obj, Settings);

        /// <summary>
        /// Convert JSON string back into obj
        /// </summary>
        public static T FromJsonServiceMessage<T>(this string jsonObj) => JsonConvert.DeserializeObject<T>(jsonObj,
            Settings);

        /// <summary>
        /// Register the given type as a valid service message that can be serialised
        /// and deserialised (both from and to json)
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="cfg"></param>
        public static void AllowServiceMessage<T>(this ContainerBuilder cfg)
            where T : IValidServiceMessage
        {
            // The registration name is the full type name without assembly, e.g.
            // "RenbeNex.Contracts.CheckForUpdate", which is the key the binder later looks up.
            cfg.RegisterType<T>().Named<IValidServiceMessage>(typeof(T).AssemblyQualifiedName.Split(',')[0]);
        }



        /// <summary>
        /// convert current container to an IValidServiceMessageProvider 
        /// </summary>
        public static IValidServiceMessageProvider ToServiceMessageProvider(this IComponentContext container) =>
             new JsonSerilisationBinderValidServiceMessageProvider(container, (c, msgType) => container.ResolveNamed<IValidServiceMessage>(msgType).GetType());
    }

    public class StructureMapValidServiceMessageProviderFactory : IValidServiceMessageProviderFactory
    {
        private readonly IComponentContext _context;

        public StructureMapValidServiceMessageProviderFactory(IComponentContext context)
        {
            _context = context;
        }
        public IValidServiceMessageProvider Create()
        {
            var provider = ValidServiceMessageFeature.ToServiceMessageProvider(_context);
            // TypeNameHandling.All writes and reads $type on every object, so the binder below
            // gates every type in a message, nested ones included.
            ValidServiceMessageFeature.Settings = new JsonSerializerSettings()
            {
                TypeNameHandling = TypeNameHandling.All,
                SerializationBinder = new ValidServiceMessagesOnlySerialisationBinder(provider)
            };
            return provider;
        }
    }

    public class JsonSerilisationBinderValidServiceMessageProvider : IValidServiceMessageProvider
    {
        private readonly IComponentContext _context;
        private readonly Func<IComponentContext, string, Type> _provider;

        public JsonSerilisationBinderValidServiceMessageProvider(IComponentContext context, Func<IComponentContext, string, Type> provider)
        {
            _context = context;
            _provider = provider;
        }

        public Type GetTypeIfValid(string messageType)
        {
            // The context passed in here is resolved again from the stored context each call, not
            // the one captured in the lambda.
            return _provider(_context.Resolve<IComponentContext>(), messageType);
        }

        public byte[] ToJson<T>(T obj)
        {
            var json = ValidServiceMessageFeature.ToJsonServiceMessage(obj);
            return System.Text.Encoding.UTF8.GetBytes(json);
        }

        public T FromJson<T>(byte[] json)
        {
            return ValidServiceMessageFeature.FromJsonServiceMessage<T>(System.Text.Encoding.UTF8.GetString(json));
        }
    }

    /// <summary>
    /// provides a binder that ensures that ONLY types allowed are ok
    /// </summary>
    public class ValidServiceMessagesOnlySerialisationBinder : ISerializationBinder
    {
        private readonly IValidServiceMessageProvider _provider;

        public ValidServiceMessagesOnlySerialisationBinder(IValidServiceMessageProvider provider)
        {
            _provider = provider;
        }
        /// <summary>
        /// The assembly name is ignored; only the namespace-qualified type name decides the match.
        /// </summary>
        public Type BindToType(string assemblyName, string typeName)
        {
            // only strip down to the exact type if the rootName is registered
            var messageType = typeName.Split(',')[0];
            return _provider.GetTypeIfValid(messageType);
        }

        public void BindToName(Type serializedType, out string assemblyName, out string typeName)
        {
            // Mirrors the registration key: the full type name before the first comma, with an
            // empty assembly, so output round-trips through BindToType.
            typeName = serializedType.AssemblyQualifiedName.Split(',')[0];
            assemblyName = string.Empty;

        }

    }
}
