/*
 * Registers the remote-pairing services in the container. On start, it sets up TLS, connects the
 * remote client and opens the browser once the remote reports Prepared. Create must run before
 * Start, since Start resolves what Create registered. Create also sets process-wide serialisation
 * hooks for Rxns. Start gathers its subscription and the client into one list. The disposable it
 * returns tears that list down, and it is also tracked so Dispose tears it down when the browser
 * closes.
 */
using Autofac;
using SelmeNex.Domain.Interfaces;
using SelmeNex.Domain.Interfaces.Remote;
using SelmeNex.Domain.Services.Application.App;
using SelmeNex.Domain.Services.Browser;
using SelmeNex.Resources.Scripts.Services.Application.Remote;
using Rxns;
using Rxns.Hosting;
using Rxns.NewtonsoftJson;
using Rxns.Playback;
using System;
using System.Collections.Generic;
using System.Net;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;

namespace SelmeNex.Domain.Services.Application.Remote;

public sealed class RemoteModule : AppModule, IDisposeOnCloseBrowser
{
    /// <summary>
    /// Holds the teardown returned by Start. Dispose sets it to null afterwards, so a second
    /// Dispose does nothing.
    /// </summary>
    private List<IDisposable> _onBrowserClose = new List<IDisposable>();

    public ReplayComponentType ShutdownSequence => ReplayComponentType.UsesBrowser;

    public override string Name => "Remote";

    public override void Create(ContainerBuilder cb)
    {
        cb.RegisterType<RemoteServiceClientFactory>().AsImplementedInterfaces().SingleInstance();
        cb.RegisterType<RssdpFactory>().AsImplementedInterfaces().SingleInstance();
        cb.RegisterType<SocketIOEventClient>();
        cb.RegisterType<SocketIORemoteServiceManager>().AsImplementedInterfaces().SingleInstance();
        cb.RegisterType<SocketIOClientFactory>().AsImplementedInterfaces().SingleInstance();
        cb.RegisterType<RemoteClientConfigManager>().AsImplementedInterfaces().SingleInstance();

        // Both config objects are single instances, so each Get runs once, at first resolution,
        // and that result is reused for the container's lifetime.
        cb.Register((ctx) => ctx.Resolve<IRemoteClientConfigManager>().Get())
            .AsImplementedInterfaces().SingleInstance();

        cb.Register((ctx) => ctx.Resolve<IReplayAppConfigManager>().Get())
            .AsImplementedInterfaces().SingleInstance();
        cb.RegisterType<RemoteClient>().AsImplementedInterfaces().SingleInstance();

        cb.RegisterType<WindowsIpAddress>().AsImplementedInterfaces().SingleInstance();

        cb.RegisterType<SocketIOAndHttpProxyAuthHandler>().AsImplementedInterfaces().SingleInstance();

        cb.RegisterType<RemoteUrlHandler>().AsImplementedInterfaces().SingleInstance();

        cb.RegisterType<RemoteClientCleaner>().AsImplementedInterfaces().SingleInstance();
        cb.RegisterType<UseDeserialiseCodec>().AsImplementedInterfaces().SingleInstance();
        // In debug mode, tapes go to a file-system repository with an AppStatusCfg whose AppRoot
        // is empty. Otherwise they are kept in memory.
        if (ReplayApp.DEBUG_EnableDEBUGMODE)
        {
            cb.RegisterType<DotNetFileSystemService>().AsImplementedInterfaces().SingleInstance();
            cb.RegisterType<FileSystemTapeRepository>().AsImplementedInterfaces().SingleInstance();
            cb.Register((_) => new AppStatusCfg
            {
                AppRoot = string.Empty
            })
            .AsImplementedInterfaces().SingleInstance();
        }
        else
        {
            cb.RegisterType<InMemoryTapeRepo>().AsImplementedInterfaces().SingleInstance();
        }

        // These are static hooks, so every Rxns serialise or deserialise call in the process goes
        // through the ToJson/FromJson extensions from this point on.
        RxnExtensions.DeserialiseImpl = (t, json) => json.FromJson(type: t);
        RxnExtensions.SerialiseImpl = (json) => json.ToJson();
    }

    public override IDisposable Start(IContainer container, bool wasRestartedToCompleteOperation, bool shouldCleanCurrent, string[] args)
    {
        Logger.LogInfo("Initialising remote module");

        var resources = new List<IDisposable>();

        // apply our certification pinning validation method
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

        //This turns off requiring SSL cert for debug by default, this means improper certs can be used for testing in non-production environments.
        if (ReplayApp.DEBUG_EnableDEBUGMODE)
        {
            System.Net.ServicePointManager.ServerCertificateValidationCallback = (sender, certificate, chain, errors) =>
            {
                Logger.LogDebug("Certificate pinning disabled", "SSL");
                return true;
            };
        }
        else
        {
            // Outside debug mode, the callback applies process-wide, so every ServicePointManager
            // connection is checked by RemoteCertificatePinning.IsValid.
            System.Net.ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificatePinning().IsValid;
        }

        var cfg = container.Resolve<IReplayAppConfigManager>().Get();
        Logger.LogInfo("Device Id: " + cfg.DeviceId);
        Logger.LogInfo("Device Name: " + cfg.DeviceName);
        var remoteApi = container.Resolve<IRemoteClient>();
        var replay = container.Resolve<IReplayApp>();
        // Ensures the browser is opened on the first Prepared status only. Later Prepared statuses
        // fail the condition.
        var once = false;

        remoteApi.Status.If((s) => !once && s == RemoteConnectionStatus.Prepared, (s) =>
        {
            once = true;
            // Status is re-read because it may have changed by the time this runs. The once flag
            // is already set, so a skipped run is not retried.
            if (remoteApi.Status.Value() != RemoteConnectionStatus.Prepared)
            {
                return;
            }
            var startUrl = replay.StartupUrl();
            Logger.LogDebug("Detected prepared " + startUrl);
            var browser = container.Resolve<Func<IReplayBrowser>>();
            // Navigation is chained after the browser host's Init, so the page loads only in a
            // warmed host. Failures in either step are logged.
            Logger.CatchAndLogErrors(container.Resolve<Func<IBrowserHost>>().Invoke().Init()
                .SelectMany((_) =>
                {
                    Logger.LogDebug("Host warmed, navigating to " + startUrl);
                    return browser().NavigateTo(startUrl);
                }));
        })
        .FinallyR(() =>
        {

            Logger.LogDebug("No longer detecting prepared");
        })
        .Subscribe((status) =>
        {
            Logger.LogInfo($"Status with Remote: {status}");
        },
        (e) =>
                                {
                                    Logger.LogError($"Unrecoverable error, remote pipeline failed {e}");
                                })
                        .DisposedBy(resources);
        remoteApi.Connect();

        // The client is disposed along with the status subscription.
        remoteApi.DisposedBy(resources);
        // Nulling resources after disposal makes repeat disposal harmless, whether the caller or
        // Dispose triggers it first.
        return Disposable.Create(() =>
        {
            resources?.DisposeAll();
            resources = null;
        })
        .DisposedBy(_onBrowserClose);
    }

    public void Dispose()
    {
        _onBrowserClose?.DisposeAll();
        _onBrowserClose = null;
    }
}
