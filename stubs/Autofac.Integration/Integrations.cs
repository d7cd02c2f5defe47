// Stand-in for Autofac's ASP.NET integrations (Autofac.WebApi2, Autofac.Mvc5, Autofac.Owin, Autofac.SignalR), which
// no registry serves. Web API and MVC resolve from a lifetime scope tagged "AutofacWebRequest" per request (what
// InstancePerRequest needs), with the request's OWIN context registered in it; SignalR asks the container first.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Web;
using Autofac.Core.Lifetime;
using Microsoft.Owin;

namespace Autofac.Integration
{
    internal static class RequestScope
    {
        public static ILifetimeScope Begin(ILifetimeScope container, HttpRequestMessage request) =>
            container.BeginLifetimeScope(MatchingScopeLifetimeTags.RequestLifetimeScopeTag, builder =>
            {
                IOwinContext owin = HttpContext.Current?.GetOwinContext();
                if (owin != null) builder.RegisterInstance(owin).As<IOwinContext>();
                if (request != null) builder.RegisterInstance(request).As<HttpRequestMessage>().ExternallyOwned();
            });

        public static IEnumerable<object> All(ILifetimeScope scope, Type serviceType)
        {
            var enumerable = typeof(IEnumerable<>).MakeGenericType(serviceType);
            return ((IEnumerable<object>)scope.Resolve(enumerable)).ToList();
        }
    }
}

namespace Autofac.Integration.WebApi
{
    using System.Web.Http;
    using System.Web.Http.Controllers;
    using System.Web.Http.Dependencies;

    public class AutofacWebApiDependencyResolver : IDependencyResolver
    {
        private readonly ILifetimeScope _container;

        public AutofacWebApiDependencyResolver(ILifetimeScope container)
        {
            _container = container;
        }

        public object GetService(Type serviceType) => _container.ResolveOptional(serviceType);

        public IEnumerable<object> GetServices(Type serviceType) => RequestScope.All(_container, serviceType);

        public IDependencyScope BeginScope() => new AutofacWebApiDependencyScope(RequestScope.Begin(_container, null));

        public void Dispose() { }
    }

    public class AutofacWebApiDependencyScope : IDependencyScope
    {
        public AutofacWebApiDependencyScope(ILifetimeScope scope)
        {
            LifetimeScope = scope;
        }

        public ILifetimeScope LifetimeScope { get; private set; }

        public object GetService(Type serviceType) => LifetimeScope.ResolveOptional(serviceType);

        public IEnumerable<object> GetServices(Type serviceType) => RequestScope.All(LifetimeScope, serviceType);

        public void Dispose() => LifetimeScope.Dispose();
    }

    public static class RegistrationExtensions
    {
        /// <summary>Registers every public non-abstract IHttpController of the assemblies, one instance per resolve.</summary>
        public static void RegisterApiControllers(this ContainerBuilder builder, params Assembly[] controllerAssemblies)
        {
            builder.RegisterAssemblyTypes(controllerAssemblies)
                .Where(t => typeof(IHttpController).IsAssignableFrom(t) && !t.IsAbstract && t.Name.EndsWith("Controller", StringComparison.Ordinal))
                .InstancePerRequest();
        }
    }
}

namespace Autofac.Integration.Mvc
{
    using System.Web.Mvc;

    /// <summary>Resolves MVC's services from a per-request scope kept in HttpContext.Items and ended by
    /// <see cref="RequestLifetimeHttpModule"/>.</summary>
    public class AutofacDependencyResolver : IDependencyResolver
    {
        private const string ScopeKey = "AutofacMvcRequestScope";
        private readonly ILifetimeScope _container;

        public AutofacDependencyResolver(ILifetimeScope container)
        {
            _container = container;
        }

        public ILifetimeScope RequestLifetimeScope
        {
            get
            {
                var items = HttpContext.Current?.Items;
                // With no current HTTP context this falls back on the root container. Autofac's
                // MVC resolver throws when no HttpContext is available.
                if (items == null) return _container;
                if (!(items[ScopeKey] is ILifetimeScope scope)) items[ScopeKey] = scope = RequestScope.Begin(_container, null);
                return scope;
            }
        }

        public object GetService(Type serviceType) => RequestLifetimeScope.ResolveOptional(serviceType);

        public IEnumerable<object> GetServices(Type serviceType) => RequestScope.All(RequestLifetimeScope, serviceType);

        internal static void EndRequestScope(HttpContext context)
        {
            (context.Items[ScopeKey] as ILifetimeScope)?.Dispose();
            context.Items.Remove(ScopeKey);
        }
    }

    /// <summary>Ends the MVC request scope; registered in Web.config.</summary>
    public class RequestLifetimeHttpModule : IHttpModule
    {
        public void Init(HttpApplication context)
        {
            context.EndRequest += (sender, e) => AutofacDependencyResolver.EndRequestScope(((HttpApplication)sender).Context);
        }

        public void Dispose() { }
    }

    public static class RegistrationExtensions
    {
        public static void RegisterControllers(this ContainerBuilder builder, params Assembly[] controllerAssemblies)
        {
            builder.RegisterAssemblyTypes(controllerAssemblies)
                .Where(t => typeof(IController).IsAssignableFrom(t) && !t.IsAbstract && t.Name.EndsWith("Controller", StringComparison.Ordinal))
                .InstancePerRequest();
        }
    }
}

namespace Autofac.Integration.SignalR
{
    using Microsoft.AspNet.SignalR;
    using Microsoft.AspNet.SignalR.Hubs;

    /// <summary>SignalR's resolver that asks the container first and falls back on SignalR's own services.</summary>
    public class AutofacDependencyResolver : DefaultDependencyResolver
    {
        private readonly ILifetimeScope _container;

        public AutofacDependencyResolver(ILifetimeScope container)
        {
            _container = container;
        }

        public override object GetService(Type serviceType) => _container.ResolveOptional(serviceType) ?? base.GetService(serviceType);

        public override IEnumerable<object> GetServices(Type serviceType)
        {
            var own = RequestScope.All(_container, serviceType);
            return own.Count() > 0 ? own.Concat(base.GetServices(serviceType) ?? Enumerable.Empty<object>()) : base.GetServices(serviceType);
        }
    }

    public static class RegistrationExtensions
    {
        public static void RegisterHubs(this ContainerBuilder builder, params Assembly[] assemblies)
        {
            builder.RegisterAssemblyTypes(assemblies).Where(t => typeof(IHub).IsAssignableFrom(t) && !t.IsAbstract).ExternallyOwned();
        }
    }
}
