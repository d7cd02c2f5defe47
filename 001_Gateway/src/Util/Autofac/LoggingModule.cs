/*
 * Autofac module that gives logging to resolved components. After a component it is attached to is
 * activated, every public, writable, non-indexed ILog property on the instance is set to a log4net
 * logger named after the instance's concrete type.
 */
using Autofac;
using Autofac.Core;
using log4net;
using System;
using System.Linq;
using System.Reflection;

namespace Gateway.Util.Autofac
{
    public partial class LoggingModule : global::Autofac.Module
    {
        /// <summary>
		/// Attaches event handlers to automatically inject loggers into log4net that require one.
		/// </summary>
		/// <param name="componentRegistry">
		/// The component registry.
		/// </param>
		/// <param name="registration">
		/// The registration being attached to.
		/// </param>
		protected override void AttachToComponentRegistration(IComponentRegistry componentRegistry, IComponentRegistration registration)
        {
            registration.Preparing += OnComponentPreparing;
            // Activated fires for each newly built instance, so the reflection runs once per
            // instance, and any ILog value already set is overwritten.
            registration.Activated += (sender, e) => InjectLoggerProperties(e.Instance);
        }

        private static void InjectLoggerProperties(object instance)
        {
            Type instanceType = instance.GetType();

            // For example, a class Foo with a public ILog Log { get; set; } gets
            // LogManager.GetLogger(typeof(Foo)), while a get-only ILog property is left alone.
            var properties = instanceType.GetProperties(BindingFlags.Instance | BindingFlags.Public).Where(p => p.PropertyType == typeof(ILog) && p.CanWrite && p.GetIndexParameters().Length == 0);
            foreach (PropertyInfo propToSet in properties)
            {
                propToSet.SetValue(instance, LogManager.GetLogger(instanceType), null);
            }
        }
    }
}
