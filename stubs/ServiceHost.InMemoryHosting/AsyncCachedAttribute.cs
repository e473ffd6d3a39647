// Stand-in for the service host's AsyncCached marker: a contract method whose result the host
// caches, and whose generated client method returns ManagementMethodCallResult<T>.
using System;

namespace ServiceHost.InMemoryHosting.AsyncCachedExecution
{
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class AsyncCachedAttribute : Attribute
    {
    }
}
