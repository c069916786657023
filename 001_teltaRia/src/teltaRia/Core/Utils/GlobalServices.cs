using System;
using System.Collections.Generic;
using Xamarin.Forms;

namespace teltaRia.Core.Utils
{
    // The app's own services; what is not registered here is asked from DependencyService.
    public class GlobalServices
    {
        public static GlobalServices Instance { get; } = new GlobalServices();

        private readonly Dictionary<Type, object> services = new Dictionary<Type, object>
        {
            { typeof(IPathService), new PathService() }
        };

        public T GetService<T>() where T : class
        {
            object service;
            if (services.TryGetValue(typeof(T), out service))
                return (T)service;
            return DependencyService.Get<T>();
        }
    }
}
