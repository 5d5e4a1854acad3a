/*
 * An Autofac module that registers the Eto forms and their workflows for the dialog factory to
 * resolve; Start has no work to do and returns an empty disposable.
 */
namespace SelmeNex.AppForms.Eto
{
    using Autofac;

    using SelmeNex.Domain.Services.Application;
    using SelmeNex.Domain.Services.Application.App;


    using System;
    using System.Reactive.Disposables;

    public class EtoModule : AppModule
    {
        #region Properties

        public override string Name => "Forms";
        #endregion Properties

        public override IDisposable Start(
            IContainer container,
            bool wasRestartedToCompleteOperation,
            bool shouldCleanCurrent,
            string[] args)
        {
            return Disposable.Empty;
        }

        public override void Create(ContainerBuilder cb)
        {
            // Forms are registered per dependency, so every Resolve in the dialog factory builds a
            // new window. The workflows are singletons exposed under their interfaces, so every
            // resolution of IImportWorkflow returns the same object.
            cb.RegisterType<SelmeNex.AppEto.EtoImportForm>().AsSelf().InstancePerDependency();
            cb.RegisterType<ImportFormWorkflow>().AsImplementedInterfaces().SingleInstance();
            cb.RegisterType<EtoUnlockForm>().AsSelf().InstancePerDependency();
            cb.RegisterType<EtoDisconnectionBanner>().AsSelf().InstancePerDependency();
            cb.RegisterType<EtoHttpProxyForm>().AsSelf().InstancePerDependency();

            cb.RegisterType<EtoExtractStudentResponseForm>().AsSelf().InstancePerDependency();
            cb.RegisterType<ExtractFormWorkflow>().AsImplementedInterfaces().SingleInstance();
        }
    }
}
