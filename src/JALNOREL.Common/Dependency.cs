/*
 * Maps service types to the classes marked with DependencyAttribute and hands out one shared
 * instance per service type. The first Resolve scans the loaded assemblies once, so assemblies
 * loaded after that are never scanned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace JALNOREL.Common.Runtime.Dependency
{
    public enum ComponentLifeStyle
    {
        Singleton
    }

    /// <summary>
    /// Registers the class as the implementation of a service type.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class DependencyAttribute : Attribute
    {
        public DependencyAttribute(Type serviceType, ComponentLifeStyle lifeStyle)
        {
            ServiceType = serviceType;
        }

        /// <summary>
        /// AllowMultiple lets one class carry several attributes, which registers it under each
        /// ServiceType.
        /// </summary>
        public Type ServiceType { get; private set; }
        public string Key { get; set; }
    }

    /// <summary>
    /// Finds the class registered with [Dependency] for a service type, in the loaded assemblies.
    /// </summary>
    public static class ComponentRegistry
    {
        /// <summary>
        /// Guards both dictionaries, so the scan runs once and each service type gets at most one
        /// instance, even with concurrent callers.
        /// </summary>
        private static readonly object Lock = new object();
        private static readonly Dictionary<Type, object> Singletons = new Dictionary<Type, object>();
        private static Dictionary<Type, KeyValuePair<Type, DependencyAttribute>> registrations;

        public static T Resolve<T>()
        {
            lock (Lock)
            {
                if (registrations == null)
                    registrations = Scan();
                KeyValuePair<Type, DependencyAttribute> registration;
                // An unregistered type throws here; the keys are exact service types, so asking
                // for a base or derived type does not match.
                if (!registrations.TryGetValue(typeof(T), out registration))
                    throw new InvalidOperationException("No implementation is registered for " + typeof(T).FullName + ".");
                object instance;
                if (!Singletons.TryGetValue(typeof(T), out instance))
                    Singletons[typeof(T)] = instance = Activator.CreateInstance(registration.Key);
                return (T)instance;
            }
        }

        private static Dictionary<Type, KeyValuePair<Type, DependencyAttribute>> Scan()
        {
            var result = new Dictionary<Type, KeyValuePair<Type, DependencyAttribute>>();
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic && !a.GlobalAssemblyCache))
            {
                Type[] types;
                try
                {
                    types = assembly.GetTypes();
                }
                catch (ReflectionTypeLoadException ex)
                {
                    // A type that fails to load leaves a null in Types; every type that did load
                    // is kept.
                    types = ex.Types.Where(t => t != null).ToArray();
                }
                foreach (var type in types)
                    foreach (DependencyAttribute attribute in type.GetCustomAttributes(typeof(DependencyAttribute), false))
                        result[attribute.ServiceType] = new KeyValuePair<Type, DependencyAttribute>(type, attribute);
            }
            return result;
        }
    }
}
