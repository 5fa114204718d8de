// Stand-in for the maker's Rendario.Common.Cache.Reference<T>: a handle on a resource held elsewhere
// (a cache or its owner); disposing the handle releases it without disposing the resource.
using System;

namespace Rendario.Common.Cache
{
    public class Reference<T> : IDisposable where T : class
    {
        public Reference(T resource)
        {
            Resource = resource;
        }

        public T Resource { get; private set; }

        public void Dispose()
        {
            Resource = null;
        }
    }
}
