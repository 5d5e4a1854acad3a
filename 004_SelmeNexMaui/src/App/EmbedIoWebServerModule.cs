using System;
using System.Reactive.Disposables;
using Autofac;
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
        cb.RegisterType<EmbedIOWebServerFactory>()
            .AsImplementedInterfaces()
            .SingleInstance();
        cb.RegisterType<ReplaySupportServer>()
            .AsImplementedInterfaces()
            .SingleInstance();
        cb.Register(a => new FileBasedReplaySupportServer(a.Resolve<IReplayAppConsts>().UserWorkingDirectory)).AsImplementedInterfaces()
            .SingleInstance();
    }
}
