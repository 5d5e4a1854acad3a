/*
 * Registers the embedded web server's parts in Autofac as singletons: the server factory with the
 * bundled index zip path, the /replayApi Web API module, and two support servers. Start does
 * nothing, so all work happens when these are resolved.
 */
using System;
using System.IO;
using System.Reactive.Disposables;
using Autofac;
using EmbedIO;
using EmbedIO.WebApi;
using SelmeNex.App;
using SelmeNex.Domain.Interfaces;
using SelmeNex.Domain.Services.Application.App;
using SelmeNex.Domain.Services.Browser;
namespace SelmeNex.Maui.App;

public class EmbedIoWebServerModule : AppModule
{
    public override string Name { get; } = "WebBrowser";

    public override IDisposable Start(IContainer container, bool wasRestartedToCompleteOperation, bool shouldCleanCurrent, string[] args)
    {
        return Disposable.Empty;
    }

    public override void Create(ContainerBuilder cb)
    {
        // indexhtml.zip ships beside the program and holds the app's own pages.
        cb.RegisterType<EmbedIOWebServerFactory>()
            .WithParameter("indexHtmlPath", Path.Combine(AppContext.BaseDirectory, "indexhtml.zip"))
            .AsImplementedInterfaces()
            .SingleInstance();
        // The per-url config store, served at /replayApi (GET /?url=, POST /save?url=).
        cb.Register(c =>
            {
                // The client is resolved once, when the singleton module is built, and shared by
                // every controller the lambda creates.
                var client = c.Resolve<IReplaySupportServiceClient>();
                // Registered as IWebModule so it lands in the IWebModule[] that
                // EmbedIOWebServerFactory receives, which Autofac fills from all such
                // registrations.
                return new WebApiModule("/replayApi", EmbedIOWebServerFactory.UseReplaySerilisationInstead)
                    .WithController(() => new EmbedIOReplaySupportServiceController(client));
            })
            .As<IWebModule>()
            .SingleInstance();
        cb.RegisterType<ReplaySupportServer>()
            .AsImplementedInterfaces()
            .SingleInstance();
        // Built by hand so its root comes from the user working directory in IReplayAppConsts.
        cb.Register(c => new FileBasedReplaySupportServer(c.Resolve<IReplayAppConsts>().UserWorkingDirectory)).AsImplementedInterfaces()
            .SingleInstance();
    }
}
