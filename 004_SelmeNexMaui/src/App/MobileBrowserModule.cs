/*
 * Sets up the container for the mobile browser host: it registers the embedded web server module
 * and then a set of singleton services, each exposed through the interfaces it implements. Start
 * returns an empty disposable, so nothing runs when the module starts.
 */
using System;
using System.Reactive.Disposables;
using Autofac;
using SelmeNex.App.App.Browser;
using SelmeNex.App.Remote;
using SelmeNex.Domain.Interfaces;
using SelmeNex.Domain.Services.Application;
using SelmeNex.Domain.Services.Application.App;

namespace SelmeNex.Maui.App;

public class MobileBrowserModule : AppModule
{
    public override string Name { get; } = "WebBrowser";

    public override IDisposable Start(IContainer container, bool wasRestartedToCompleteOperation, bool shouldCleanCurrent, string[] args)
    {
        return Disposable.Empty;
    }

    public override void Create(ContainerBuilder cb)
    {
        // Brings in the web server factory, the /replayApi module and the support servers that
        // WebViewBrowserFactory relies on.
        cb.RegisterModule<EmbedIoWebServerModule>();
        cb.RegisterType<NoLogShareService>().AsImplementedInterfaces().SingleInstance();
        // Also registered as itself, so it can be resolved by its concrete type as well as its
        // interfaces.
        cb.RegisterType<NoFormFactory>()
            .AsImplementedInterfaces()
            .AsSelf()
            .SingleInstance();
        cb.RegisterType<WebViewBrowserFactory>()
            .AsImplementedInterfaces()
            .SingleInstance();
        cb.RegisterType<NoUIThread>()
            .AsImplementedInterfaces()
            .SingleInstance();
        cb.RegisterType<HeadlessSplashScreen>()
            .AsImplementedInterfaces()
            .SingleInstance();
        // Created by a lambda instead of by type, so Autofac does not pick a constructor for it.
        cb.Register(_ => new FilesToCrcCfg()).AsImplementedInterfaces().SingleInstance();
        cb.RegisterType<MauiClipboardManager>().AsImplementedInterfaces()
            .SingleInstance();
        cb.RegisterType<DynamicCleanCacheManager>().AsImplementedInterfaces()
            .SingleInstance();
        cb.RegisterType<MauiDialogFactory>().AsImplementedInterfaces()
            .SingleInstance();
        cb.RegisterType<MobileLogExport>().AsImplementedInterfaces()
            .SingleInstance();
    }
}
