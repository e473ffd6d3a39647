// Stand-ins for the service host's contract attributes that the generator reads.
using System;

namespace Replay.ServiceHost.Contracts.Hosting
{
    /// <summary>Marks a management contract; UriPrefix is resolved against the client's uri.</summary>
    [AttributeUsage(AttributeTargets.Interface)]
    public sealed class ManagementServiceAttribute : Attribute
    {
        public string UriPrefix { get; set; }
    }

    /// <summary>Marks the Stream parameter that carries the request body.</summary>
    [AttributeUsage(AttributeTargets.Parameter)]
    public sealed class RequestStreamAttribute : Attribute
    {
    }

    /// <summary>Marks the Stream parameter that carries the response body.</summary>
    [AttributeUsage(AttributeTargets.Parameter)]
    public sealed class ResponseStreamAttribute : Attribute
    {
    }
}
