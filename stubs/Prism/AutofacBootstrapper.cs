/*
 * Stand-in for Prism.Autofac's bootstrapper (Prism is not served by the package registry here).
 * Run builds the Autofac container from ConfigureContainerBuilder, registers the container itself
 * and points the common service locator at it.
 */
using System;
using System.Collections.Generic;
using Autofac;
using Microsoft.Practices.ServiceLocation;

namespace Prism.Autofac
{
    public abstract class AutofacBootstrapper
    {
        public IContainer Container { get; protected set; }

        public void Run()
        {
            var builder = new ContainerBuilder();
            ConfigureContainerBuilder(builder);
            builder.Register(c => Container).As<IContainer>().ExternallyOwned();
            Container = builder.Build();
            var locator = new AutofacServiceLocator(Container);
            ServiceLocator.SetLocatorProvider(() => locator);
        }

        protected virtual void ConfigureContainerBuilder(ContainerBuilder builder)
        {
        }
    }

    /// <summary>The common service locator over an Autofac container.</summary>
    public class AutofacServiceLocator : ServiceLocatorImplBase
    {
        private readonly IComponentContext _context;

        public AutofacServiceLocator(IComponentContext context)
        {
            _context = context;
        }

        protected override object DoGetInstance(Type serviceType, string key)
        {
            return key == null ? _context.Resolve(serviceType) : _context.ResolveNamed(key, serviceType);
        }

        protected override IEnumerable<object> DoGetAllInstances(Type serviceType)
        {
            var all = (IEnumerable<object>)_context.Resolve(typeof(IEnumerable<>).MakeGenericType(serviceType));
            return all;
        }
    }
}
