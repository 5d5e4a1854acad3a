/*
 * Applies extra registrations to an already built container through a fresh ContainerBuilder's
 * Update, returning that container for chaining.
 */
using System;
using Autofac;
using SelmeNex.App;

namespace Autofac
{
    public static class AutofacExt
    {
        public static IContainer UpdateWith(
            this IContainer container,  
            Action<ContainerBuilder> registrations)
        {
            var cb = new ContainerBuilder();
            registrations(cb);
            cb.Update(container);
            return container;
        }
    }


}
