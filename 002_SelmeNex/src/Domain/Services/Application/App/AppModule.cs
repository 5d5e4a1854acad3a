/*
 * Base for Autofac modules: Load lets the subclass register its services in Create, then registers
 * the module itself as a singleton under all its interfaces.
 */
using System;
using Autofac;
using SelmeNex.Domain.Interfaces;

namespace SelmeNex.Domain.Services.Application.App
{
    public abstract class AppModule : Module, IAppModule
    {
        public abstract string Name { get; }
        public abstract IDisposable Start(IContainer container, bool wasRestartedToCompleteOperation, bool shouldCleanCurrent, string[] args);


        public abstract void Create(ContainerBuilder cb);
        protected override void Load(ContainerBuilder builder)
        {
            try
            {
                Create(builder);
                // ExternallyOwned keeps the container from disposing the module. This runs only if
                // Create succeeded.
                builder.Register(_ => this).AsImplementedInterfaces().SingleInstance().ExternallyOwned();
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed, so one failing module doesn't stop the
                // container from building.
                Logger.LogError($"FATAL: FAILED TO LOAD {Name ?? "Unnamed"}", ex);
            }
            
        }
    }
}
