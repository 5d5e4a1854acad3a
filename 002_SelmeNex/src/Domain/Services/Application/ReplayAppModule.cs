/*
 * Wires the core classes into the Autofac container, and every registration made here is a single
 * instance shared by everyone who resolves it. AsImplementedInterfaces exposes a class under the
 * interfaces it implements, so one object answers for all of them. AsSelf registrations can be
 * resolved only by their own class.
 */
using System.Net.Http;
using Autofac;
using SelmeNex.App;
using SelmeNex.App.App.Browser;
using SelmeNex.App.Helpers;
using SelmeNex.App.Interfaces;
using SelmeNex.App.Remote;
using SelmeNex.Common.Messaging;
using SelmeNex.Domain.Interfaces;
using SelmeNex.Domain.Services.Application.App;
using SelmeNex.Domain.Services.Application.Remote;
using SelmeNex.Domain.Services.Browser;
using SelmeNex.Domain.Services.CEF.BrowserApiHandlers;

namespace SelmeNex.Domain.Services.Application
{
    /// <summary>
    /// Registers the core's own classes. It is loaded first, so a platform module registering the
    /// same service afterwards replaces the core's default (the No... classes).
    /// </summary>
    public class ReplayAppModule : Module
    {
        protected override void Load(ContainerBuilder cb)
        {
            // The nested module adds its registrations to this same builder before any core class
            // is registered.
            cb.RegisterModule<AllowedServiceMessagesOnlyModule>();

            cb.RegisterType<ReplayApp>().AsImplementedInterfaces().SingleInstance();
            // Its UnloadOnBrowserClose resolves every IDisposeOnCloseBrowser from the container,
            // so any class registered here with that interface is disposed when the browser
            // closes.
            cb.RegisterType<ReplayAppModuleWorkflow>().AsImplementedInterfaces().SingleInstance();
            // A lambda is used instead of RegisterType so the constructor gets IReplayAppConsts
            // explicitly. As a single instance, all consumers share one Get and Modify state.
            cb.Register(c => new ReplayAppConfigManager(c.Resolve<IReplayAppConsts>())).AsImplementedInterfaces().SingleInstance();
            cb.RegisterType<LockedDownBrowserService>().AsImplementedInterfaces().SingleInstance();
            cb.RegisterType<DotNetStdOsServices>().AsImplementedInterfaces().SingleInstance();
            cb.RegisterType<HttpClientWithProxyFactory>().AsImplementedInterfaces().SingleInstance();
            // HttpClient is not built directly but by the proxy factory's Create, which runs once
            // on first resolve; every consumer then shares that client.
            cb.Register(c => c.Resolve<IHttpClientWithProxyFactory>().Create()).As<HttpClient>().SingleInstance();
            cb.RegisterType<UsesReplayAppIndexForUrlHandler>().AsImplementedInterfaces().SingleInstance();
            // Registered only as its own class, so it must be requested as JSFixZoomHack.
            cb.RegisterType<JSFixZoomHack>().AsSelf().SingleInstance();

            // browser, its page API and the admin keys
            cb.RegisterType<BrowserFormWorkflow>().AsSelf().SingleInstance();
            cb.RegisterType<ReplayBrowserApiHostFactory>().AsImplementedInterfaces().SingleInstance();
            cb.RegisterType<ReplayBrowserJsPageApi>().AsImplementedInterfaces().SingleInstance();
            cb.RegisterType<BrowserFormNotificationApi>().AsImplementedInterfaces().SingleInstance();
            cb.RegisterType<ExportDataManager>().AsImplementedInterfaces().SingleInstance();
            cb.RegisterType<BatteryService>().AsImplementedInterfaces().SingleInstance();
            cb.RegisterType<DotnetBekGenerator>().AsImplementedInterfaces().SingleInstance();
            cb.RegisterType<PasswordService>().AsImplementedInterfaces().SingleInstance();

            // startup checks and lockdowns
            cb.RegisterType<ConfigIntegrityCheckManager>().AsImplementedInterfaces().SingleInstance();
            cb.RegisterType<IndexhtmlIntegrityCheckManager>().AsImplementedInterfaces().SingleInstance();
            cb.RegisterType<CleanTheClipboardManager>().AsImplementedInterfaces().SingleInstance();
            cb.RegisterType<ProcessReaper>().AsImplementedInterfaces().SingleInstance();
            cb.RegisterType<ReplayLockdownIntegrityManager>().AsImplementedInterfaces().SingleInstance();
            cb.RegisterType<ReliableTransfersPageApi>().AsImplementedInterfaces().SingleInstance();

            // defaults for what a platform does not provide
            cb.RegisterType<NoSelmeNexServer>().AsImplementedInterfaces().SingleInstance();
            // A fallback like the other No classes. Autofac resolves a service to its last
            // registration, so a platform module that registers it later wins.
            cb.RegisterType<NoBatteryStatus>().AsImplementedInterfaces().SingleInstance();
            cb.RegisterType<NoKeyboardLayoutService>().AsImplementedInterfaces().SingleInstance();
            cb.RegisterType<NoUrlhandler>().AsImplementedInterfaces().SingleInstance();
            cb.RegisterType<NoAdminPasswordProvider>().AsImplementedInterfaces().SingleInstance();
            cb.RegisterType<NoKeyPressInterceptor>().AsImplementedInterfaces().SingleInstance();
        }
    }
}
