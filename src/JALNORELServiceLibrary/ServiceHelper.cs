using System;
using JALNOREL.Common.Runtime.Dependency;

namespace JALNORELServiceLibrary
{
    /// <summary>
    /// Calls a service in process; its implementation is the class registered for it with [Dependency].
    /// </summary>
    public static class ServiceHelper<TService>
    {
        public static TResult Use<TResult>(Func<TService, TResult> call)
        {
            return call(ComponentRegistry.Resolve<TService>());
        }

        public static void Use(Action<TService> call)
        {
            call(ComponentRegistry.Resolve<TService>());
        }
    }
}
